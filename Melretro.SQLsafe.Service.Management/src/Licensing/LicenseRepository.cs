/*
 * Stores, reads and removes license keys per server instance in the repository database through
 * stored procedures. It is a remotable object, so callers in other processes run these methods
 * inside the service. The service configuration supplies both the repository connection and the
 * query timeout.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service.Management.Licensing;
using Melretro.SQLsafe.Service.Management;

namespace Licensing
{
    public sealed class LicenseRepository : MarshalByRefObject, ILicenseManager
    {
        /// <summary>
        /// A static lock shared by every instance. It serializes PutLicense and RemoveLicense
        /// across all callers, but GetLicense does not take it.
        /// </summary>
        private readonly static object SyncObject = new object();

        /// <summary>
        /// Returns the stored key only if one exists and LicenseHelper accepts it for this
        /// instance. It also returns null when no repository is configured or any step throws;
        /// those errors are only logged at debug level.
        /// </summary>
        public string GetLicense(string instanceName)
        {
            SqlConnection connection = null;
            try
            {
                if (ServiceCore.Service.Configuration.TryRepositoryConnection(out connection))
                using (connection)
                {
                    // An output parameter of the stored procedure; a DBNull value means no key is
                    // stored for the instance.
                    SqlParameter license_key = new SqlParameter("@license_key", SqlDbType.NVarChar, 50)
                    {
                        Direction = ParameterDirection.Output
                    };
                    SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                        ServiceCore.Service.Configuration.SqlQueryTimeout,
                        "ms_GetLicense",
                        SqlServerHelper.NewParameter("@server_instance", SqlDbType.NVarChar, 256, instanceName),
                        license_key);

                    if (license_key.Value != System.DBNull.Value)
                    {
                        string licenseKey = (string)license_key.Value;

                        // The check runs on every read, so a stored key that no longer validates
                        // is returned as null.
                        if (LicenseHelper.IsLicenseValid(instanceName, licenseKey))
                            return licenseKey;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("An error occured while retrieving a license for {0} from the repository.  {1}", instanceName, ex);
            }

            return null;
        }

        /// <summary>
        /// Validates the key and its expiry before opening any connection, so an invalid key never
        /// reaches the repository. Every exception is logged at debug level and rethrown to the
        /// caller.
        /// </summary>
        public void PutLicense(string instanceName, string licenseKey)
        {
            try
            {
            lock (SyncObject)
            {
                if (!LicenseHelper.IsLicenseValidAndNotExpired(instanceName, licenseKey))
                    throw new ArgumentException("License is invalid or expired.");
                if (!ServiceCore.Service.Configuration.TryRepositoryConnection(out SqlConnection connection))
                    throw new InvalidOperationException(ManagementMessages.exception_RepositoryNotConfigured());
                using (connection)
                {
                    SqlServerHelper.ExecuteNonQueryStoredProc(
                            connection,
                            ServiceCore.Service.Configuration.SqlQueryTimeout,
                            "ms_AddLicense",
                            SqlServerHelper.NewParameter("@server_instance", SqlDbType.NVarChar, 256, instanceName),
                            SqlServerHelper.NewParameter("@license_key", SqlDbType.NVarChar, 50, licenseKey)
                            );
                   
                }
            }
        }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                throw;
            }

    }

        /// <summary>
        /// Deletes the instance's key under the same lock as PutLicense. Any failure, including an
        /// unconfigured repository, is logged and rethrown.
        /// </summary>
        public void RemoveLicense(string instanceName)
        {
            try
            {
                lock (SyncObject)
                {
                    if (!ServiceCore.Service.Configuration.TryRepositoryConnection(out SqlConnection connection))
                        throw new InvalidOperationException(ManagementMessages.exception_RepositoryNotConfigured());
                    using (connection)
                    {
    
                        SqlServerHelper.ExecuteNonQueryStoredProc(
                            connection,
                            ServiceCore.Service.Configuration.SqlQueryTimeout,
                            "ms_RemoveLicense",
                            SqlServerHelper.NewParameter("@server_instance", SqlDbType.NVarChar, 256, instanceName));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                throw;
            }
        }
    }
}
