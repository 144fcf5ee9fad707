/*
 * Static helpers for clients of the backup service. They register the client remoting channel and
 * obtain proxies to the service's two remote interfaces, with the port defaulting to
 * ServicePorts.Instance.BackupServerTcpPort. IsReady probes a server and swallows failures. The
 * remaining helpers pad binary-serialized objects to sector boundaries and read them back, map SQL
 * Server major versions to product names, and take the directory of a UNC path whose prefix has an
 * extra backslash.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    public static class BackupServiceHelper
    {
        /// <summary>
        /// Registers the client channel under the same name that UnregisterClientRemotingChannel
        /// removes, so the two calls work as a pair.
        /// </summary>
        public static void RegisterClientRemotingChannel ()
        {
            RemotingHelper.RegisterClientChannel ("SQLsafeBackupClient");
        }

        public static void UnregisterClientRemotingChannel ()
        {
            RemotingHelper.UnregisterClientChannel ("SQLsafeBackupClient");
        }

        public static IBackupRemotable GetBackupRemotableObject (string remoteServer)
        {
            return GetBackupRemotableObject (remoteServer, ServicePorts.Instance.BackupServerTcpPort);
        }

        /// <summary>
        /// A null or empty server name throws before any proxy is requested.
        /// </summary>
        public static IBackupRemotable GetBackupRemotableObject (string remoteServer, int backupServerTcpPort)
        {
            if (String.IsNullOrEmpty (remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }

            // Both interfaces are reached through the same service name and port. They differ only
            // in the interface type name passed here.
            return RemotingHelper.GetRemotingObject<IBackupRemotable> ("SQLsafeBackupServer", remoteServer,
                                                                       backupServerTcpPort, "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable", true);
        }

        public static IBackupServiceManager GetBackupServiceManagerObject (string remoteServer)
        {
            return GetBackupServiceManagerObject (remoteServer, ServicePorts.Instance.BackupServerTcpPort);
        }

        public static IBackupServiceManager GetBackupServiceManagerObject (string remoteServer, int backupServerTcpPort)
        {
            if (String.IsNullOrEmpty (remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }

            return RemotingHelper.GetRemotingObject<IBackupServiceManager> ("SQLsafeBackupServer", remoteServer,
                                                                            backupServerTcpPort, "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager", true);
        }

        /// <summary>
        /// A convenience overload that uses the default backup port and discards the reported
        /// version.
        /// </summary>
        public static bool IsReady(string serverName)
        {
            Version version;
            return IsReady(serverName, ServicePorts.Instance.BackupServerTcpPort, out version);
        }

        public static bool IsReady (string serverName, int port, out Version version)
        {
            BackupServiceConfig config;
            BackupServiceSystemMetrics metrics;
            return IsReady(serverName, port, out version, out config, out metrics);
        }

        /// <summary>
        /// Returns true only when a manager proxy was obtained and the version and config calls
        /// succeeded. Any exception yields false, and all three out values are set to null.
        /// </summary>
        public static bool IsReady (string serverName, int port, out Version version, out BackupServiceConfig config, out BackupServiceSystemMetrics metrics)
        {
            try
            {
                IBackupServiceManager bm = BackupServiceHelper.GetBackupServiceManagerObject (serverName, port);
                if (null != bm)
                {
                    version = bm.GetVersion ();
                    config = bm.GetBackupServiceConfig ();
                    // Metrics are requested only from a service whose version supports them.
                    // Otherwise metrics is null, even though the method returns true.
                    metrics = SQLsafeVersion.IsFeatureSupported (ProductFeature.ServiceSystemMetrics, version) ? bm.GetSystemMetrics () : null;
                    return true;
                }
                version = null;
                config = null;
                metrics = null;
                return false;
            }
            catch (Exception)
            {
                // Any failure, whether while connecting or during a remote call, is reported as
                // "not ready" rather than thrown.
                version = null;
                config = null;
                metrics = null;
                return false;
            }
        }

        /// <summary>
        /// Returns whether the remotelygiven object is up and responsive
        /// </summary>
        /// <param name="backup"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static bool IsReady (IBackupRemotable backup, out String error)
        {
            // Compares the remote major version with this assembly's major version. Any exception
            // is caught, its message is returned through error, and the result is false.
            try
            {
                Version remoteVersion = backup.GetVersion ();
                // The local version is the version of the assembly that contains this helper.
                Version myVersion = typeof (BackupServiceHelper).Assembly.GetName ().Version;

                int diff = Math.Abs (myVersion.Major - remoteVersion.Major);

                error = String.Empty;

                bool retVal = ((diff >= 0) || (diff == myVersion.Major) || (diff == remoteVersion.Major));

                return retVal;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns whether the remotelygiven object is up and responsive
        /// </summary>
        /// <param name="backupManager"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static bool IsReady (IBackupServiceManager backupManager, out String error)
        {
            try
            {
                Version remoteVersion = backupManager.GetVersion ();
                Version myVersion = typeof (BackupServiceHelper).Assembly.GetName ().Version;

                int diff = Math.Abs (myVersion.Major - remoteVersion.Major);

                error = String.Empty;

                bool retVal = ((diff >= 0) || (diff == myVersion.Major) || (diff == remoteVersion.Major));

                return retVal;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes the serialized object and then zero bytes, so the total length is a multiple of
        /// bytesPerSector. The return value is that padded length. A null targetStream only
        /// measures the length.
        /// </summary>
        public static long SerializeToSectorBoundary (BinaryFormatter bf, Stream targetStream, object obj, int bytesPerSector)
        {
            ArgumentHelper.AssertNotNull (bf, "bf");
            // NOTE: targetStream can be null; useful in what-if mode when we want to know how long the serialized data is

            using (MemoryStream memStream = new MemoryStream (bytesPerSector))
            {
                bf.Serialize (memStream, obj);
                // With 512-byte sectors, 1,000 bytes get 24 fill bytes, for 1,024 in total. An
                // exact 1,024 bytes gets a whole extra sector of 512, for 1,536, and the
                // deserializer skips the same amount.
                int fillBytes = bytesPerSector - (int) memStream.Length % bytesPerSector;
                byte[] bytes = new byte[fillBytes];
                memStream.Write (bytes, 0, fillBytes);

                if (targetStream != null)
                {
                    // The whole padded buffer is written in one call, starting at the target's
                    // current position.
                    targetStream.Write (memStream.ToArray (), 0, (int) memStream.Length);
                }

                return memStream.Length;
            }
        }

        /// <summary>
        /// Reads one object and then moves past its padding, so the stream ends up at the next
        /// sector boundary and the next record can be read. The stream must support Position and
        /// Seek.
        /// </summary>
        public static object DeserializeToSectorBoundary (BinaryFormatter bf, Stream targetStream, int bytesPerSector)
        {
            ArgumentHelper.AssertNotNull (bf, "bf");
            ArgumentHelper.AssertNotNull (targetStream, "targetStream");

            long startPos = targetStream.Position;
            object obj = bf.Deserialize (targetStream);
            long endPos = targetStream.Position;

            int bytesRead = (int) (endPos - startPos);
            int fillBytes = 0;
            // When bytesPerSector is zero or negative, no padding is skipped.
            if (bytesPerSector > 0)
            {
                fillBytes = bytesPerSector - bytesRead % bytesPerSector;
            }

            // The same formula as SerializeToSectorBoundary, so an object whose length is an exact
            // multiple also skips one full sector.
            targetStream.Seek (fillBytes, SeekOrigin.Current);

            return obj;
        }

        /// <summary>
        /// Only the four listed versions have names. Any other value is shown as its integer value
        /// followed by "(UNSUPPORTED)".
        /// </summary>
        public static string GetSQLServerProductName (SqlServerVersionMajor v)
        {
            switch (v)
            {
                case SqlServerVersionMajor.Sql7:
                    return "SQL Server 7.0";

                case SqlServerVersionMajor.Sql2000:
                    return "SQL Server 2000";

                case SqlServerVersionMajor.Sql2005:
                    return "SQL Server 2005";

                case SqlServerVersionMajor.Sql2008:
                    return "SQL Server 2008";

                default:
                    return string.Format ("SQL Server {0} (UNSUPPORTED)", (int) v);
            }
        }

        /// <summary>
        /// Works like Path.GetDirectoryName, except when that returns null for a rooted path
        /// starting with three backslashes. In that case the leading backslashes are reduced to two
        /// and the lookup is retried.
        /// </summary>
        public static string GetDirectoryName (string fileName)
        {
            string directory = Path.GetDirectoryName (fileName);
            // For example, @"\\\srv\share\a.bak" becomes @"\\srv\share\a.bak", which gives
            // @"\\srv\share".
            if (Path.IsPathRooted (fileName) && directory == null && !String.IsNullOrEmpty (fileName) && fileName.StartsWith (@"\\\"))
            {
                // file names that are UNC paths may include three leading
                // slashes (backup server inconsistency); reduce them to two
                fileName = @"\\" + fileName.TrimStart (new char[] {'\\'});

                directory = Path.GetDirectoryName (fileName);
            }

            return directory;
        }
    }
}
