using System;
using Garverex.Data.GarverexClient;
using Xunit;

namespace Garverex.Data.Tests
{
	public class ConnectionStringTests
	{
		[Fact]
		public void ProviderKeysStayAndTheRestGoesToTheDriver()
		{
			GarverexConnectionString settings = new GarverexConnectionString(
				"DSN=db; Trace=yes;Driver={A;B};UID=me;PWD=secret;Pooling=false;Min Pool Size=2;Max Pool Size=5;" +
				"Connection Lifetime=9;connection timeout=3");
			Assert.Equal("db", settings.DataSourceName);
			Assert.Equal("me", settings.UserId);
			Assert.Equal("secret", settings.Password);
			Assert.True(settings.Trace);
			Assert.False(settings.Pooling);
			Assert.Equal(2, settings.MinPoolSize);
			Assert.Equal(5, settings.MaxPoolSize);
			Assert.Equal(9, settings.ConnectionLifetime);
			Assert.Equal(3, settings.ConnectionTimeout);
			// Trace, pooling and timeout keys are removed; the other keys pass on in order, with
			// spaces trimmed. The braces keep the semicolon inside Driver. PWD appears only when
			// true is passed.
			Assert.Equal("DSN=db;Driver={A;B};UID=me;PWD=secret;", settings.GetConnectionString(true));
			Assert.Equal("DSN=db;Driver={A;B};UID=me;", settings.GetConnectionString(false));
		}

		[Fact]
		public void AbsentKeysTakeTheirDefaults()
		{
			GarverexConnectionString settings = new GarverexConnectionString("Trace=0");
			Assert.Equal("", settings.DataSourceName);
			Assert.Equal("", settings.UserId);
			Assert.Equal("", settings.Password);
			Assert.False(settings.Trace);
			Assert.True(settings.Pooling);
			Assert.Equal(0, settings.MinPoolSize);
			Assert.Equal(100, settings.MaxPoolSize);
			Assert.Equal(15, settings.ConnectionTimeout);
			Assert.Equal("", settings.GetConnectionString(true));
			// Pooling must parse as a boolean: yes and 0 are accepted, and maybe is rejected.
			Assert.Throws<ArgumentException>(() => new GarverexConnectionString("Pooling=maybe"));
		}
	}
}
