/*
 * Supplies fixed English texts for the management service's exceptions and for its SMTP test
 * message. Each method returns a constant string, and only the SQL Server version text is a format
 * string that expects one argument.
 */
namespace Melretro.SQLsafe.Service.Management
{
    /// <summary>
    /// Messages of the management service shown to its remote callers and in alerts.
    /// </summary>
    internal static class ManagementMessages
    {
        internal static string exception_InvalidManagementServiceConfig()
        {
            return "The repository connection settings are incomplete: a SQL Server instance, a database and, for SQL Server authentication, a login are required.";
        }

        /// <summary>Format with the SQL Server version name ({0}).</summary>
        internal static string exception_UnsupportedSqlVersion_Formatter()
        {
            // String.Format puts the version name at {0}, so any other brace added to this text
            // must be doubled.
            return "The repository cannot be hosted on {0}.";
        }

        internal static string exception_RepositoryVersionCheckFailed()
        {
            return "The version of the repository database could not be read.";
        }

        internal static string exception_FailedToCreateSmtpClient()
        {
            return "An SMTP client could not be created from the notification settings.";
        }

        internal static string exception_RepositoryNotConfigured()
        {
            return "The Management Service has no repository database configured, or the repository cannot be reached.";
        }

        internal static string SmtpTestMessageSubject()
        {
            // This subject and the body below form the test e-mail used to check the notification
            // settings.
            return "SQLsafe Management Service test message";
        }

        internal static string SmtpTestMessageBody()
        {
            return "This is a test message from the SQLsafe Management Service.  Its e-mail notification settings work.";
        }
    }
}
