/*
 * Hands out drivers for one connection string, keeping idle ones in a FIFO queue and checked-out
 * ones in a list whose combined size never passes MaxPoolSize. The constructor pre-creates
 * MinPoolSize idle drivers. GetConnection retries GetPooledConnection until ConnectionTimeout
 * elapses; each attempt checks out an idle driver, returns null when the pool is full, or creates
 * a driver and loops. ReleaseConnection moves a driver back to the queue or closes it once its
 * lifetime has expired. Every nested lock takes the idle queue first, then the in-use list.
 */
namespace Garverex.Data.GarverexClient
{
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
#pragma warning disable 675
/// <summary>
/// Pool of database connections.
/// </summary>
internal sealed class GarverexPool
{
	ArrayList inUsePool;
	Queue idlePool;
	GarverexConnectionString settings;
	int minSize;
	int maxSize;
	
	public GarverexPool(GarverexConnectionString settings) 
	{
		minSize  = settings.MinPoolSize;
		maxSize  = settings.MaxPoolSize;
		this.settings = settings;

		inUsePool = new ArrayList(maxSize);
		idlePool  = new Queue(maxSize);

		for (int i = 0; i < minSize; ++i) 
			CreateNewPooledConnection();
	}

	public GarverexConnectionString Settings
	{
		get { return settings; }
		set { settings = value; }
	}
	
	private Driver CheckoutConnection() 
	{
		lock (idlePool.SyncRoot) 
		{
			// Re-checked under the lock because GetPooledConnection reads Count unlocked; if
			// another thread emptied the queue, null sends GetConnection round again.
			if (idlePool.Count == 0)
				return null;

			Driver driver = (Driver) idlePool.Dequeue();

			lock (inUsePool.SyncRoot) 
			{
				inUsePool.Add(driver);
			}

			return driver;
		}
	}
	
	private Driver GetPooledConnection() {
		while (true) {
			if (idlePool.Count > 0) 
				return CheckoutConnection();
			else if (inUsePool.Count == maxSize) 
				return null;
			else
				CreateNewPooledConnection();
		}
	}

	private void CreateNewPooledConnection() 
	{
		lock (idlePool.SyncRoot) 
		{
			Driver driver;

			lock (inUsePool.SyncRoot) 
			{
				// Caps the total: with maxSize 10, 7 in use and 3 idle, nothing new is created.
				if (inUsePool.Count + idlePool.Count == maxSize) 
					return;

				driver = Garverex.Data.GarverexClient.Driver.Create(settings, null);

				idlePool.Enqueue(driver);
			}
		}
	}

	public void ReleaseConnection(Driver driver) 
	{
		WriteTraceln("GarverexPool::ReleaseConnection(" + driver.szId + ")");

		lock (idlePool.SyncRoot) 
		{
			lock (inUsePool.SyncRoot) 
			{
				inUsePool.Remove(driver);
				
				// A lifetime of 0 disables the age check, so the driver always returns to the
				// queue.
				if (driver.Settings.ConnectionLifetime != 0 && driver.IsTooOld())
				{
					driver.Close();
					WriteTraceln("GarverexPool::ReleaseConnection - driver released.");
				}
				else
				{
					idlePool.Enqueue(driver);
					WriteTraceln("GarverexPool::ReleaseConnection - driver is in pool now.");
				}
			}
		}
	}

	public Driver GetConnection() 
	{
		int dwStart = Environment.TickCount;
		// Seconds to milliseconds, e.g. 15 becomes 15000; a timeout of 0 skips the loop and throws
		// at once.
		int dwTimeOut = settings.ConnectionTimeout * 1000;
		Driver driver=null;
		
		// Retries without waiting between attempts until a driver appears or the time runs out.
		while(driver == null && (Environment.TickCount - dwStart) < dwTimeOut)
		{
			driver = GetPooledConnection();
		}
		

		if(driver == null)
		{
			WriteTraceln("GarverexPool::GetConnection - Timeout occured while connecting..");
			throw new GarverexException("Timeout occured while connecting.");
		}			
		
		WriteTraceln("GarverexPool::GetConnection - returns driver " + driver.szId + ".");
		return driver;
	}

	public void WriteTraceln(string szMsg)
	{
		if (settings.Trace == true)
		{
			DateTime now = DateTime.Now;
			// Produces a stamp like 09:05:03:007 (hours, minutes, seconds, milliseconds).
			string szTime = string.Format("{0:00}:{1:00}:{2:00}:{3:000}", now.Hour, now.Minute, now.Second, now.Millisecond);
			Trace.WriteLine(string.Format("{0} {1}", szTime, szMsg));
			Trace.Flush();
		}
	}
}


}
