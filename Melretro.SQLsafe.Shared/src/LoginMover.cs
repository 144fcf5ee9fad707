using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Quoting for names written into T-SQL statements built as text (RESTORE ... MOVE).
    /// </summary>
    public static class LoginMover
    {
        /// <summary>
        /// The value as a T-SQL Unicode literal: N'...' with embedded quotes doubled. Null gives
        /// NULL.
        /// </summary>
        public static string CreateSafeString(string value)
        {
            if (value == null)
            {
                return "NULL";
            }
            return "N'" + value.Replace("'", "''") + "'";
        }
    }
}
