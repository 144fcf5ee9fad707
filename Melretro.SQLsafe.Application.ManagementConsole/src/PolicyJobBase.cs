/*
 * Gives policy job objects a shared lifecycle. Each of Save, Update, Load and Delete first checks
 * that ConnectionInfo is set. It then opens a connection from that value through SqlServerHelper,
 * passes the connection to the matching abstract ...Data method, and disposes it when that method
 * returns. Subclasses supply the connection details and the actual work. A null ConnectionInfo
 * throws before any connection is opened. Failures during the work are written to the debug log
 * and are not rethrown, so callers cannot tell success from failure. Two static helpers read
 * nullable DataRow columns and cap string lengths.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Must stay serializable because PolicyJobInfo.Clone copies itself, together with the parts it
    /// holds, through ArgumentHelper.CloneSerializableObject.
    /// </summary>
    [Serializable]
    public abstract class PolicyJobBase
    {
        protected const string paramJobName = "job_name";
        protected const string paramJobId = "job_id";

        protected string spHelpCommand;
        protected string spDeleteCommand;
        protected string spAddCommand;    
        protected string spUpdateCommand;

        public abstract SqlServerConnectionInfo ConnectionInfo { get; set; }

        protected abstract void SaveData(SqlConnection connection);
        protected abstract void UpdateData(SqlConnection connection);
        protected abstract void LoadData(SqlConnection connection);
        protected abstract void DeleteData(SqlConnection connection);
        protected abstract PolicyJobExistenceType CheckExistenceData(SqlConnection connection);

        /// <summary>
        /// Generic and constrained to job types, separate from object.Equals, so each subclass
        /// decides which of its members count towards equality.
        /// </summary>
        public abstract bool Equals<T>(T info) where T : PolicyJobBase;

        /// <summary>
        /// The null check sits outside the try, so a missing connection throws an
        /// ApplicationException to the caller. Errors raised while opening the connection or inside
        /// SaveData are only logged.
        /// </summary>
        public void Save()
        {
            if (ConnectionInfo == null)
                throw new ApplicationException("PolicyJobInfo.Save(): connectionInfo cannot be null.");

            try
            {
                // The using block closes the connection even when SaveData throws.
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    SaveData(connection);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("PolicyJobInfo.Save: " + ex.Message);
            }
        }
        /// <summary>
        /// Follows the same check, open, call and log steps as Save, but calls UpdateData.
        /// </summary>
        public void Update()
        {
            if (ConnectionInfo == null)
                throw new ApplicationException("PolicyJobInfo.Update(): connectionInfo cannot be null.");

            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    UpdateData(connection);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("PolicyJobInfo.Update: " + ex.Message);
            }
        }
        /// <summary>
        /// Follows the same steps as Save, but calls LoadData. After a failed load, whatever state
        /// the subclass had already set is kept.
        /// </summary>
        public void Load()
        {
            if (ConnectionInfo == null)
                throw new ApplicationException("PolicyJobInfo.Load(): connectionInfo cannot be null.");

            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    LoadData(connection);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("PolicyJobInfo.Load: " + ex.Message);
            }
        }
        /// <summary>
        /// Follows the same steps as Save, but calls DeleteData.
        /// </summary>
        public void Delete()
        {
            if (ConnectionInfo == null)
                throw new ApplicationException("PolicyJobInfo.Delete(): connectionInfo cannot be null.");

            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    DeleteData(connection);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("PolicyJobInfo.Delete: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns default(T) when the row is null or the column holds null or DBNull. Otherwise
        /// the boxed value is cast straight to T, so T must match the stored type exactly: an int
        /// column read as long throws InvalidCastException. A column name that does not exist makes
        /// the DataRow indexer throw.
        /// </summary>
        protected static T ReadColumn<T>(string colName, DataRow row)
        {
            if (null == row || null == row[colName] || row[colName] is DBNull)
            {
                return default(T);
            }
            else
            {
                return (T)row[colName];
            }
        }

        /// <summary>
        /// Changes the caller's variable in place through ref. Null and empty values are left as
        /// they are. A value longer than length either throws, with the whole value in the message,
        /// or is cut to its first length characters. For example, "abcdef" with length 4 and
        /// throwOnError false becomes "abcd".
        /// </summary>
        protected static void EnforceLength(ref string property, int length, bool throwOnError)
        {
            if (string.IsNullOrEmpty(property))
                return;

            if (property.Length > length)
            {
                if (throwOnError)
                {
                    throw new ApplicationException(
                        string.Format("Property is too long.  '{0}' cannot exceed {1} characters in length.",
                                      property,
                                      length
                                      )
                        );
                }
                else
                {
                    property = property.Substring(0, length);
                }
            }
        }
    }
}
