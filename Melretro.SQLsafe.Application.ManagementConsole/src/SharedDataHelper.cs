/*
 * Stores and reads named string values in the repository database through stored procedures, with
 * typed getters layered over GetData. SetData and GetData wrap any failure in
 * InvalidOperationException; DeleteData does not. A missing row or a null first column reads as
 * empty, so GetBoolean gives false and GetInt and GetDecimal give -1.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Helper class for getting and seting share data
    /// </summary>
    public static class SharedDataHelper
    {
        public static void SetData(string name, string value)
        {
            try
            {
                RepositoryConnectionManager.ExecNonQuerySP("ss_SetSharedData",
                                                       SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 128, name),
                                                       SqlServerHelper.NewParameter("@value", SqlDbType.NText, value));
            }
            catch(Exception e)
            {
                throw new InvalidOperationException("An error was encountered while saving data to SQLsafe repository database.", e);
            }
        }

        public static bool GetBoolean(string name)
        {
            string value = GetData(name);

            if (String.IsNullOrEmpty(value))
            {
                return false;
            }

            // Any text other than "true" or "false" (case-insensitive) throws FormatException
            // here, outside GetData's try, so it is not wrapped.
            return bool.Parse(value);
        }

        public static int GetInt(string name)
        {
            string value = GetData(name);

            if (String.IsNullOrEmpty(value))
            {
                // A stored "-1" returns the same value, so callers cannot tell it apart from a
                // missing entry.
                return -1;
            }

            return int.Parse(value);
        }

        public static decimal GetDecimal(string name)
        {
            string value = GetData(name);

            if (String.IsNullOrEmpty(value))
            {
                return -1;
            }

            return decimal.Parse(value);
        }

        public static string GetData(string name)
        {
            // This initial value is discarded, because the out parameter is always assigned by the
            // overload.
            DateTime timestamp = DateTime.Now;
            return GetData(name, out timestamp);
        }

        public static string GetData(string name, out DateTime timestamp)
        {
            try
            {
                // Assigned before the query so that the early returns still satisfy the out rule.
                timestamp = DateTime.MinValue;
                using (DataTable results = RepositoryConnectionManager.ExecQuerySP("ss_GetSharedData",
                    SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 128, name)))
                {
                    // If no results
                    if (results == null || results.Rows.Count == 0)
                    {
                        return string.Empty;
                    }

                    // If null or DBNull
                    if (results.Rows[0][0] is DBNull)
                    {
                        return string.Empty;
                    }

                    // The timestamp is parsed from its string form; a parse failure lands in the
                    // catch and is wrapped.
                    timestamp = DateTime.Parse(results.Rows[0]["datetime"].ToString());
                    return results.Rows[0]["value"].ToString();
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("An error was encountered while retrieving data from SQLsafe repository database.", e);
            }
        }

        public static void DeleteData(string name)
        {
            // There is no try here, so errors propagate unwrapped.
            RepositoryConnectionManager.ExecNonQuerySP(
                        "ss_DeleteSharedData",
                        SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 128, name));
        }

    }
}
