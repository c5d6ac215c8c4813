using System.Data.Odbc;

namespace Marshal.Tests
{
	/// <summary>
	/// The test PostgreSQL database that .ci/run starts, reached through unixODBC.
	/// </summary>
	public static class TestDatabase
	{
		public const string ConnectionString = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=marshal;Uid=marshal;Pwd=marshal;";

		/// <summary>
		/// Runs each statement in turn, e.g. to drop, create and fill a test's own tables.
		/// </summary>
		public static void Execute(params string[] statements)
		{
			using (OdbcConnection connection = new OdbcConnection(ConnectionString))
			{
				connection.Open();
				foreach (string sql in statements)
				{
					using (OdbcCommand command = new OdbcCommand(sql, connection)) command.ExecuteNonQuery();
				}
			}
		}

		public static object Scalar(string sql)
		{
			using (OdbcConnection connection = new OdbcConnection(ConnectionString))
			{
				connection.Open();
				using (OdbcCommand command = new OdbcCommand(sql, connection)) return command.ExecuteScalar();
			}
		}
	}
}
