/*
 * Stores named string values in SQL Server through three stored procedures: ss_get_shared_data,
 * ss_set_shared_data and ss_delete_shared_data. Any process with a connection to that database
 * sees the same values. The typed overloads convert to and from text: int and bool through
 * ToString and TryParse, DateTime through the round-trip "o" format, and string arrays joined by
 * '\0'. Every typed read goes through the static string TryGetValue, and every write goes through
 * the static string SetValue. The instance methods pass on the connection held by the object.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Repository for shared values that any process can access.
    /// </summary>
    /// <example>
    /// This sample show hot to set a value.
    /// <code>
    /// var dict = new RepositoryRegistry(connection);
    /// dict.SetValue("key", "value");
    /// </code>
    /// </example>
    public sealed class RepositoryRegistry
    {
        /// <summary>
        /// Used by every instance method. The constructor and the setter both reject null.
        /// </summary>
        private SqlConnection registryCon;

        public RepositoryRegistry(SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            registryCon = connection;
        }

        public SqlConnection Connection
        {
            get { return registryCon; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "Connection");
                registryCon = value;
            }
        }

        #region Instance Methods

        public bool TryGetValue(string name, out string value)
        {
            DateTime timestamp;
            return TryGetValue(name, out value, out timestamp);
        }

        /// <summary>
        /// Also returns the row's "datetime" column, the time stored with the value.
        /// </summary>
        public bool TryGetValue(string name, out string value, out DateTime timestamp)
        {
            return TryGetValue(registryCon, name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out string[] value)
        {
            DateTime timestamp;
            return TryGetValue(name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out string[] value, out DateTime timestamp)
        {
            return TryGetValue(registryCon, name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out int value)
        {
            DateTime timestamp;
            return TryGetValue(name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out int value, out DateTime timestamp)
        {
            return TryGetValue(registryCon, name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out bool value)
        {
            DateTime timestamp;
            return TryGetValue(name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out bool value, out DateTime timestamp)
        {
            return TryGetValue(registryCon, name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out DateTime value)
        {
            DateTime timestamp;
            return TryGetValue(name, out value, out timestamp);
        }

        public bool TryGetValue(string name, out DateTime value, out DateTime timestamp)
        {
            return TryGetValue(registryCon, name, out value, out timestamp);
        }

        public void SetValue(string name, string value)
        {
            SetValue(registryCon, name, value);
        }

        public void SetValue(string name, string[] value)
        {
            // A '\0' separator can't appear in ordinary text, so {"a","b"} is stored as "a\0b" and
            // split back on read.
            SetValue(registryCon, name, string.Join("\0", value));
        }

        public void SetValue(string name, int value)
        {
            SetValue(registryCon, name, value.ToString());
        }

        public void SetValue(string name, bool value)
        {
            SetValue(registryCon, name, value.ToString());
        }

        public void SetValue(string name, DateTime value)
        {
            // The "o" format keeps the full precision and the Kind marker, so DateTime.TryParse
            // reads it back.
            SetValue(registryCon, name, value.ToString("o"));
        }

        public void DeleteValue(string name)
        {
            DeleteValue(registryCon, name);
        }

        #endregion

        #region Static Methods

        public static bool TryGetValue(SqlConnection connection, string name, out string value)
        {
            DateTime timestamp;
            return TryGetValue(connection, name, out value, out timestamp);
        }

        /// <summary>
        /// Sends the name as NVarChar(128) and reads only the first row returned. The value and the
        /// timestamp come from its "value" and "datetime" columns.
        /// </summary>
        public static bool TryGetValue(SqlConnection connection, string name, out string value, out DateTime timestamp)
        {
            using (
                DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "ss_get_shared_data",
                                                                              
                                                                              SqlServerHelper.NewParameter("@name",
                                                                                                           SqlDbType
                                                                                                               .NVarChar,
                                                                                                           128
                                                                                                           , name)

                                  ))
            {
                // A null table or an empty result both mean the name is absent. They are reported
                // as false with value null and a default timestamp.
                if (table != null && table.Rows.Count > 0)
                {
                    value = SqlServerHelper.GetColumnValue<string>("value", table.Rows[0]);
                    timestamp = SqlServerHelper.GetColumnValue<DateTime>("datetime", table.Rows[0]);
                    return true;
                }

                value = null;
                timestamp = default(DateTime);
                return false;
            }
        }

        public static bool TryGetValue(SqlConnection connection, string name, out string[] value)
        {
            DateTime timestamp;
            return TryGetValue(connection, name, out value, out timestamp);
        }

        public static bool TryGetValue(SqlConnection connection, string name, out string[] value, out DateTime timestamp)
        {
            string tmpvalue;
            if (TryGetValue(connection, name, out tmpvalue, out timestamp))
            {
                // An empty or null stored string reads back as an empty array. Because of that, an
                // array holding only "" is stored as "" and comes back with no elements.
                value = string.IsNullOrEmpty(tmpvalue) ? new string[] {} : tmpvalue.Split(new[] {'\0'});
                return true;
            }
            value = null;
            return false;
        }

        public static bool TryGetValue(SqlConnection connection, string name, out int value)
        {
            DateTime timestamp;
            return TryGetValue(connection, name, out value, out timestamp);
        }

        public static bool TryGetValue(SqlConnection connection, string name, out int value, out DateTime timestamp)
        {
            value = 0;
            string strValue;
            // Returns false with value 0 when the name is absent or the text isn't an integer. The
            // timestamp from the string read is still set.
            return TryGetValue(connection, name, out strValue, out timestamp) && int.TryParse(strValue, out value);
        }

        public static bool TryGetValue(SqlConnection connection, string name, out bool value)
        {
            DateTime timestamp;
            return TryGetValue(connection, name, out value, out timestamp);
        }

        public static bool TryGetValue(SqlConnection connection, string name, out bool value, out DateTime timestamp)
        {
            value = false;
            string strValue;
            // bool.ToString writes "True" or "False". bool.TryParse ignores case, so either reads
            // back, and any other text gives false.
            return TryGetValue(connection, name, out strValue, out timestamp) && bool.TryParse(strValue, out value);
        }

        public static bool TryGetValue(SqlConnection connection, string name, out DateTime value)
        {
            DateTime timestamp;
            return TryGetValue(connection, name, out value, out timestamp);
        }

        public static bool TryGetValue(SqlConnection connection, string name, out DateTime value, out DateTime timestamp)
        {
            value = default(DateTime);
            string strValue;
            // A stored value that doesn't parse as a date returns false with the default DateTime,
            // but the timestamp from the read is kept.
            if (TryGetValue(connection, name, out strValue, out timestamp) &&
                DateTime.TryParse(strValue, out value))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The value is sent as NText, so its length is not capped like the 128-character name.
        /// </summary>
        public static void SetValue(SqlConnection connection, string name, string value)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "ss_set_shared_data",
                                                      
                                                      SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar,
                                                                                   128,
                                                                                   name),
                                                      SqlServerHelper.NewParameter("@value", SqlDbType.NText, value)
                                                      );
        }

        public static void SetValue(SqlConnection connection, string name, string[] value)
        {
            SetValue(connection, name, string.Join("\0", value));
        }

        public static void SetValue(SqlConnection connection, string name, int value)
        {
            SetValue(connection, name, value.ToString());
        }

        public static void SetValue(SqlConnection connection, string name, bool value)
        {
            SetValue(connection, name, value.ToString());
        }

        public static void SetValue(SqlConnection connection, string name, DateTime value)
        {
            SetValue(connection, name, value.ToString("o"));
        }

        /// <summary>
        /// Removes the named entry through the delete procedure. Nothing here checks whether the
        /// entry existed.
        /// </summary>
        public static void DeleteValue(SqlConnection connection, string name)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "ss_delete_shared_data",
                                                      
                                                      SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar,
                                                                                   128,
                                                                                   name)
                                                      
                                                      )
                ;
        }

        #endregion
    }
}
