using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
	/// <summary>
	/// Collects named parameters and runs stored procedures with them on one open connection.
	/// </summary>
	public class SqlCommandBuilder
	{
		private readonly SqlConnection connection;
		private readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

		public SqlCommandBuilder(SqlConnection connection)
		{
			ArgumentHelper.AssertNotNull(connection, "connection");
			this.connection = connection;
		}

		/// <summary>
		/// Adds a parameter; the name may be given with or without its leading '@'. A null value
		/// is sent as NULL.
		/// </summary>
		public void AddParam(object value, string name)
		{
			ArgumentHelper.AssertNotNullOrEmpty(name, "name");
			parameters.Add(new KeyValuePair<string, object>(name.StartsWith("@") ? name : "@" + name, value ?? DBNull.Value));
		}

		/// <summary>
		/// Removes all parameters.
		/// </summary>
		public void Clear()
		{
			parameters.Clear();
		}

		/// <summary>
		/// Runs the stored procedure with the parameters added so far and returns its first result set.
		/// </summary>
		public DataTable ExecuteStoredProc(string procedure)
		{
			// New parameter objects each time: a SqlParameter can belong to one command only.
			List<SqlParameter> sqlParameters = new List<SqlParameter>();
			foreach (KeyValuePair<string, object> parameter in parameters)
				sqlParameters.Add(new SqlParameter(parameter.Key, parameter.Value));
			return SqlServerHelper.ExecuteStoredProcedureQuery(connection, procedure, sqlParameters.ToArray());
		}
	}
}
