/*
 * Reads the restorable instances from the repository through a stored procedure and maps each
 * row's server_name, name and instance_id into a RestorableInstanceInfo. Errors are logged and
 * swallowed rather than rethrown, so the method can return an array, an empty array, or null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class RestorableInstancesModel : RepositoryCommandModel
    {
        public RestorableInstancesModel()
        { }

        public RestorableInstancesModel(IRepositoryConnectionProvider repository)
            : base(repository)
        { }

        public RestorableInstanceInfo[] GetRestorableInstances()
        {
            SqlConnection repository;
            // If no connection can be obtained, nothing is queried and null is returned.
            if (TryGetRepositoryConnection(out repository))
            {
                try
                {
                    List<RestorableInstanceInfo> instances = new List<RestorableInstanceInfo>();
                    // The using block disposes the connection on every exit, including the early
                    // return for a null table.
                    using (repository)
                    {
                        using (DataTable instTable = Shared.SqlServerHelper.ExecuteStoredProcedureQuery(
                            repository, ModelConstants.SpGetRestorableInstances))
                        {
                            // A null table gives an empty array, which callers can tell apart from
                            // the null returned on failure.
                            if (instTable == null)
                            {
                                return new RestorableInstanceInfo[0];
                            }

                            RestorableInstanceInfo info;
                            foreach (DataRow row in instTable.Rows)
                            {
                                info = new RestorableInstanceInfo();
                                info.ServerName = row["server_name"].ToString();
                                info.InstanceName = row["name"].ToString();
                                info.InstanceId = Convert.ToInt32(row["instance_id"].ToString());
                                instances.Add(info);
                            }
                        }
                        return instances.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown; control falls through to return null, so
                    // callers must handle null as well as an empty array.
                    CommandModel.LogError(String.Format(ManagementCommands.Strings.ObtainRestorableInstancesFailedWithReason,
                        ExceptionHelper.GetAllMessages(ex)));
                }
            }
            return null;
        }
    }
}
