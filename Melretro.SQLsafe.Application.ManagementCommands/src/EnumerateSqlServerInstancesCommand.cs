/*
 * Lists the SQL Server instances visible on the network through SqlDataSourceEnumerator and turns
 * each result row into one name string. Execute(out) does this on the caller's thread and returns
 * the names. ExecuteAsync runs it on a background thread and leaves the result in Instances once
 * the state reaches Completed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Threading;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Encapsulates enumeration of all sql server instances on the local network and returns
    /// an array of sql server instance Ids.
    /// </summary>
    public class EnumerateSqlServerInstancesCommand : Command<CommandModel>, ICommand<string[]>
    {
        private string[] instances;

        #region Properties
        public string[] Instances
        {
            get { return instances; }
        }

        #endregion

        public EnumerateSqlServerInstancesCommand()
        {
            // Starts empty, so Instances is never null before a run.
            instances = new string[0];
        }

        #region ICommand<string[]> Members

        public void Execute(out string[] instances)
        {
            UpdateState(CommandStateCategory.Executing);

            var sqlServerList = new List<string>();
            // Exceptions from the enumeration pass straight to the caller here, with no Failed
            // state set.
            sqlServerList.AddRange(EnumerateSqlServers());
            instances = sqlServerList.ToArray();
            this.instances = sqlServerList.ToArray();
            UpdateState(CommandStateCategory.Completed);
        }

        #endregion

        #region ICommand Members

        public void Execute()
        {
        }

        public void ExecuteAsync()
        {
            var worker = new Thread(EnumerateSqlServerInstancesWorker)
                             {
                                 IsBackground = true
                             };
            // As a background thread it does not keep the process alive.
            worker.Start();
        }

        #endregion

        private static string[] EnumerateSqlServers()
        {
            var sqlServerList = new List<string>();
            using (var table = SqlDataSourceEnumerator.Instance.GetDataSources())
            {
                foreach (DataRow row in table.Rows)
                {
                    // An InstanceName of DBNull becomes an empty string through ToString, and both
                    // parts go to SqlServerHelper.GetSqlServerName.
                    sqlServerList.Add(SqlServerHelper.GetSqlServerName(row["ServerName"].ToString(),
                                                            row["InstanceName"].ToString()));
                }
            }
            return sqlServerList.ToArray();
        }

        private void EnumerateSqlServerInstancesWorker()
        {
            UpdateState(CommandStateCategory.Executing);
            try
            {
                // Instances is replaced only on success; after a failure it keeps the previous
                // result.
                instances = EnumerateSqlServers();
            }
            catch (Exception e)
            {
                UpdateState(new CommandState(CommandStateCategory.Failed, ExceptionHelper.GetAllMessages(e)));
                return;
            }

            UpdateState(CommandStateCategory.Completed);
        }

    }
}
