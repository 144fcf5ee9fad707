using System;
using System.Data.SqlClient;
using Xunit;

// The tests start services on fixed names and drive Windows Forms: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melretro.SQLsafe.Tests
{
	/// <summary>
	/// The SQL Server stand-in that tests/run starts, and the repository database it loads there.
	/// </summary>
	internal static class TestDatabase
	{
		public static readonly string Server = "127.0.0.1," + Setting("SQLSAFE_SQL_PORT", "1433");
		public static readonly string User = Setting("SQLSAFE_SQL_USER", "sqlsafe");
		public static readonly string Password = Setting("SQLSAFE_SQL_PASSWORD", "sqlsafe");
		public static readonly string Repository = Setting("SQLSAFE_TEST_REPOSITORY", "SQLsafeTestRepository");

		public static string ConnectionString(string database)
		{
			return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};Pooling=false", Server, database, User, Password);
		}

		public static SqlConnection OpenRepository()
		{
			SqlConnection connection = new SqlConnection(ConnectionString(Repository));
			connection.Open();
			return connection;
		}

		private static string Setting(string name, string defaultValue)
		{
			return Environment.GetEnvironmentVariable(name) ?? defaultValue;
		}
	}
}
