/*
 * Fetches operation status rows from the repository database and turns each row into a
 * ServerStatusItem. GetStatus runs one of four stored procedures, chosen by the first letter in
 * the filter's IdClass. The 'T' branch, which also catches any unknown letter, sends only a row
 * limit and the local UTC offset in hours. The 'D', 'I' and 'P' branches first add the shared
 * status, action-kind, backup-kind and date-range parameters through PopulateParameters, then add
 * their own selector. If no repository connection is obtained, no query runs and the list comes
 * back empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class OperationStatusModel : RepositoryCommandModel
    {
        public OperationStatusModel()
        {
        }

        public OperationStatusModel(IRepositoryConnectionProvider repository) : base(repository)
        {
        }

        /// <summary>
        /// Returns rows in the order the procedure's reader yields them. The connection, command
        /// and reader are all disposed before the method returns.
        /// </summary>
        public IList<ServerStatusItem> GetStatus(ServerStatusFilter filter)
        {
            var items = new List<ServerStatusItem>();
            SqlConnection repo;
            // When TryGetRepositoryConnection reports failure, the method skips the query and
            // returns the empty list built above.
            if (TryGetRepositoryConnection(out repo))
            {
                // Taking ownership of the connection here closes it even if the switch or the
                // reader throws.
                using (repo)
                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = repo;
                    cmd.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Upper-casing makes the letter case-insensitive, so 'd' and 'D' both select
                    // the database procedure.
                    switch (Char.ToUpper(filter.IdClass))
                    {
                        case 'T':
                        // Because default shares this branch, an unrecognised letter such as 'X'
                        // runs the today query and ignores every filter flag and date.
                        default:
                            cmd.CommandText = "mc_GetServerStatusToday";
                            cmd.Parameters.Add(SqlServerHelper.NewParameter("@maxCount", SqlDbType.Int, filter.MaxItemsReturned));
                            cmd.Parameters.Add(SqlServerHelper.NewParameter("@utcOffset", SqlDbType.Int, TimeHelper.GetUtcOffsetHours()));
                            break;

                        // The database, instance and policy branches send the same 20 common
                        // parameters plus one selector of their own.
                        case 'D':
                            PopulateParameters(filter, cmd.Parameters);
                            cmd.CommandText = "mc_GetServerStatusDatabase";
                            // The ids travel as one NText string taken from IdsString, and the
                            // procedure is left to split it.
                            cmd.Parameters.Add(SqlServerHelper.NewParameter("@ids", SqlDbType.NText, filter.IdsString));
                            break;

                        case 'I':
                            PopulateParameters(filter, cmd.Parameters);
                            cmd.CommandText = "mc_GetServerStatusInstance";
                            cmd.Parameters.Add(SqlServerHelper.NewParameter("@ids", SqlDbType.NText, filter.IdsString));
                            break;

                        case 'P':
                            PopulateParameters(filter, cmd.Parameters);
                            cmd.CommandText = "mc_GetServerStatusPolicy";
                            // The policy branch selects by PolicyUID and has no @ids parameter.
                            cmd.Parameters.Add(SqlServerHelper.NewParameter("@policy_uid", SqlDbType.Int, filter.PolicyUID));
                            break;
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row is mapped by ServerStatusItem.FromRepository, so the column
                            // layout must match what that method reads.
                            var item = ServerStatusItem.FromRepository(reader);
                            items.Add(item);
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Adds the row limit, five operation-status bits, eight action-kind bits, four backup-kind
        /// bits and the from/to range, in that order.
        /// </summary>
        private static void PopulateParameters(ServerStatusFilter filter, SqlParameterCollection paramList)
        {
            paramList.Add(SqlServerHelper.NewParameter("@maxCount", SqlDbType.Int, filter.MaxItemsReturned));

            paramList.Add(SqlServerHelper.NewParameter("@showQueued", SqlDbType.Bit, filter.ShowQueued));
            paramList.Add(SqlServerHelper.NewParameter("@showProcessing", SqlDbType.Bit, filter.ShowProcessing));
            paramList.Add(SqlServerHelper.NewParameter("@showCompleted", SqlDbType.Bit, filter.ShowCompleted));
            paramList.Add(SqlServerHelper.NewParameter("@showError", SqlDbType.Bit, filter.ShowError));
            paramList.Add(SqlServerHelper.NewParameter("@showCanceled", SqlDbType.Bit, filter.ShowCanceled));

            paramList.Add(SqlServerHelper.NewParameter("@showBackup", SqlDbType.Bit, filter.ShowBackup));
            paramList.Add(SqlServerHelper.NewParameter("@showRestore", SqlDbType.Bit, filter.ShowRestore));
            paramList.Add(SqlServerHelper.NewParameter("@showVerify", SqlDbType.Bit, filter.ShowVerify));
            paramList.Add(SqlServerHelper.NewParameter("@showInstantRestore", SqlDbType.Bit, filter.ShowInstantRestore));
            paramList.Add(SqlServerHelper.NewParameter("@showHydrate", SqlDbType.Bit, filter.ShowHydrate));
            paramList.Add(SqlServerHelper.NewParameter("@showSkipped", SqlDbType.Bit, filter.ShowSkipped));
            // The procedure parameter is @showSuccessWarning, but its value comes from
            // ShowCompletedWarning.
            paramList.Add(SqlServerHelper.NewParameter("@showSuccessWarning", SqlDbType.Bit, filter.ShowCompletedWarning));
            paramList.Add(SqlServerHelper.NewParameter("@showDeleted", SqlDbType.Bit, filter.ShowDeleted));

            paramList.Add(SqlServerHelper.NewParameter("@showFullBackup", SqlDbType.Bit, filter.ShowFullBackup));
            paramList.Add(SqlServerHelper.NewParameter("@showDiffBackup", SqlDbType.Bit, filter.ShowDiffBackup));
            paramList.Add(SqlServerHelper.NewParameter("@showLogBackup", SqlDbType.Bit, filter.ShowLogBackup));
            paramList.Add(SqlServerHelper.NewParameter("@showFileBackup", SqlDbType.Bit, filter.ShowFileBackup));
            // ToUniversalTime shifts Local values and treats Unspecified ones as local, so the
            // repository gets the range in UTC. For example, 10:00 at UTC+2 is sent as 08:00.
            paramList.Add(SqlServerHelper.NewParameter("@from", SqlDbType.DateTime, filter.FromDate.ToUniversalTime()));
            paramList.Add(SqlServerHelper.NewParameter("@to", SqlDbType.DateTime, filter.ToDate.ToUniversalTime()));
        }
    }
}
