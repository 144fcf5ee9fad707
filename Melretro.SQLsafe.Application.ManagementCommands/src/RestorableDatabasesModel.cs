/*
 * Loads from the repository the databases that can be restored on one instance.
 * GetRestorableDatabases runs one of two stored procedures, chosen by restore type, passing the
 * instance id as an Int32 parameter. The rows become one RestorableDatabaseInfo per distinct
 * database name, with only name, restore-as name and id filled; the backup set lists stay empty.
 * Failures are logged with every exception message and then rethrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class RestorableDatabasesModel : RepositoryCommandModel
    {
        public RestorableDatabasesModel()
        { }

        public RestorableDatabasesModel(IRepositoryConnectionProvider repository)
            : base(repository)
        { }

        public RestorableDatabaseInfo[] GetRestorableDatabases(int instanceId, RestoreType restoreType)
        {
            Dictionary<string, RestorableDatabaseInfo> htDatabases = new Dictionary<string, RestorableDatabaseInfo>();

            SqlParameter pInstanceId = new SqlParameter("@instance_id", instanceId);
            pInstanceId.DbType = DbType.Int32;

            // RestoreType.Backup uses the restorable-databases procedure; every other type uses
            // the restorable-files procedure.
            string strStoredProc = restoreType == RestoreType.Backup ? ModelConstants.SpGetRestorableDatabases : ModelConstants.SpGetRestorableFiles;

            try
            {
                using (SqlConnection repository = GetRepositoryConnection())
                {
                    using (DataTable dbTable = Shared.SqlServerHelper.ExecuteStoredProcedureQuery(
                            repository, strStoredProc, new SqlParameter[] { pInstanceId }))
                    {
                        // A null result table gives an empty array rather than null.
                        if (dbTable == null)
                        {
                            return new RestorableDatabaseInfo[0];
                        }

                        RestorableDatabaseInfo dbInfo = null;
                        string strDatabaseName;
                        foreach (DataRow row in dbTable.Rows)
                        {
                            strDatabaseName = row["name"].ToString();

                            // A name can appear in several rows. Only the first row for a name
                            // creates an info and supplies its database_id; later rows change
                            // nothing. Names are matched case-sensitively by the dictionary's
                            // default comparer.
                            if (htDatabases.ContainsKey(strDatabaseName))
                            {
                                dbInfo = htDatabases[strDatabaseName];
                            }
                            else
                            {
                                dbInfo = new RestorableDatabaseInfo();
                                dbInfo.Name = strDatabaseName;
                                dbInfo.RestoreAsName = strDatabaseName;
                                // A DBNull database_id becomes an empty string, which
                                // Convert.ToInt32 rejects with a FormatException; the catch below
                                // then logs and rethrows it.
                                dbInfo.DatabaseId = Convert.ToInt32(row["database_id"].ToString());
                                htDatabases.Add(strDatabaseName, dbInfo);
                            }
                        }
                    }
                }

                // The array follows the dictionary's enumeration order, not the row order, and
                // that order is not guaranteed.
                Dictionary<string, RestorableDatabaseInfo>.ValueCollection valueCol = htDatabases.Values;
                RestorableDatabaseInfo[] databases = new RestorableDatabaseInfo[htDatabases.Count];
                int i = 0;
                foreach (RestorableDatabaseInfo db in valueCol)
                {
                    databases[i++] = db;
                }
                return databases;
            }
            catch (Exception ex)
            {
                CommandModel.LogError(String.Format(ManagementCommands.Strings.ObtainRestorableDatabasesFailedWithReason,
                    ExceptionHelper.GetAllMessages(ex)));

                // throw; keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
