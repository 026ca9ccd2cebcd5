namespace Garverex.Data.GarverexClient
{
using System;
using System.Collections;

#pragma warning disable 675

/// <summary>
/// Keeps one connection pool per connection string.
/// </summary>
internal sealed class GarverexPoolManager 
{
	static Hashtable pools;

	public GarverexPoolManager() 
	{
	}

	static private void Initialize() 
	{
		// Only the first of several calls running at once sets the table; the others keep it.
		System.Threading.Interlocked.CompareExchange(ref pools, new Hashtable(), null);
	}
	
	public static Driver GetConnection(GarverexConnectionString settings) 
	{
		// Lazy setup outside any lock; Initialize keeps the table that the first call sets.
		if (pools == null) 
			Initialize();

		// Pools are keyed by the connection string from GetConnectionString(true), so equal
		// strings share one pool.
		string szConnectString = settings.GetConnectionString(true);

		lock(pools.SyncRoot)
		{
			GarverexPool pool;
			if (!pools.Contains(szConnectString)) 
			{
				pool = new GarverexPool(settings);
				pools.Add(szConnectString, pool);
			}
			else 
			{
				pool = pools[szConnectString] as GarverexPool;
				// A reused pool takes the newest settings object, which later drivers and tracing
				// then use.
				pool.Settings = settings;
			}

			// Waiting for a free driver happens while pools.SyncRoot is held, so every other pool
			// request blocks until this one finishes.
			return pool.GetConnection();
		}
	}

	public static void ReleaseConnection(Driver driver) 
	{
		// Get the pool the connection belongs to
		lock(pools.SyncRoot)
		{
			string szConnectString = driver.Settings.GetConnectionString(true);
			GarverexPool pool = (GarverexPool) pools[szConnectString];

			if (pool == null)
				throw new GarverexException("Pooling exception: Unable to find original pool for connection");

			// Release it
			pool.ReleaseConnection(driver);
		}
	}
}

}
