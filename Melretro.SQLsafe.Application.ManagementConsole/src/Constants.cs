/*
 * Holds constant values shared by the console: application names and product identifiers, helper
 * executable names, registry key paths, a stored procedure name, length limits, SQL text that
 * lists database files, and policy status codes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed", Justification="Consts")]
    public static class Constants
    {
        public const string ApplicationName = "SQLsafe Management Console";
        public const string ApplicationProductId = "sqlsafe";
        public const string ApplicationProductVersion = "72001";

        public const string ManagementServiceConfigurationUtilityApplicationName = "SQLsafeManagementServiceConfig.exe";
        public const string MaintenancePlanConversionUtilityApplicationName = "SQLsafeMaintenancePlanWizard.exe";

        /// <summary>
        /// Ends in a backslash, so a subkey name such as RegistryKeySQLsafe can be appended to it
        /// directly.
        /// </summary>
        public const string RegistryKeyMelretroProducts = @"SOFTWARE\Melretro\RegisteredProducts\";

        public const string RegistryKeySQLsafe = @"SQLsafe";
        public const string RegistryKeySQLvdb = @"SQLvdb";

        public const string SpGetActionsCount = @"mc_GetActionsCount";

        /// <summary>
        /// Encryption passwords are accepted from 8 to 24 characters, both ends included.
        /// </summary>
        public const int MinEncryptionPasswordLength = 8;
        public const int MaxEncryptionPasswordLength = 24;

        public const int MaxCmdExecJobStepLength = 3200;

        /// <summary>
        /// Uses the older sysfiles and sysfilegroups catalogs; size is counted in 8 KB pages, so
        /// multiplying by 8 gives KB, and files in group 0 are labelled LOG.
        /// </summary>
        public const string GetFiles_70 = @"select b.groupid, a.name, a.filename, CAST(a.size AS DECIMAL)*8 as kbsize, CAST(CASE when a.groupid=0 THEN 'LOG' ELSE 'ROWS' END AS nvarchar(60)) AS [type_desc] from sysfiles a left outer join sysfilegroups b on a.groupid = b.groupid";

        public const string GetFiles_90 = @"SELECT g.data_space_id AS [groupid], s.name AS [name], s.physical_name AS [filename], CAST(s.size AS DECIMAL)*8 AS [kbsize], s.type_desc AS [type_desc] FROM sys.filegroups AS g RIGHT OUTER JOIN sys.database_files AS s ON (s.data_space_id=g.data_space_id)";

        /// <summary>
        /// Unlike GetFiles_90, reads sys.master_files, so it covers every database and adds
        /// database_id to tell their files apart.
        /// </summary>
        public const string GetFiles_90A = @"SELECT s.database_id, s.data_space_id AS [groupid], s.name AS [name], s.physical_name AS [filename], CAST(s.size AS DECIMAL)*8 AS [kbsize], s.type_desc AS [type_desc] FROM sys.filegroups AS g RIGHT OUTER JOIN sys.master_files AS s ON (s.data_space_id=g.data_space_id)";

        /// <summary>
        /// The values read as bits: 1 and 2 each mark one check as passed, and 3 has both set.
        /// </summary>
        public const int PolicyStatusAllChecksPassedValue = 3;
        public const int PolicyStatusOnlyCheck1PassedValue = 1;
        public const int PolicyStatusOnlyCheck2PassedValue = 2;
    }
}
