using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Defines a set of %macro% and {macro} macros for filename and path names.
    /// </summary>
    /// <remarks>
    /// <para>This class defines macros that can be used in backup destination paths
    /// and filenames and restore policy file paths and source locations.  Upon execution,
    /// the macros are replaced with the appropriate value for the path or filename.
    /// The paths that are generated are not checked for validity - you need to ensure that
    /// your macro would produce a valid path upon final generation.  </para>
    /// <para>Different macros are available for
    /// different purposes.</para>
    /// </remarks>
    public static class FilenameMacro
    {
        #region general macros
        /// <summary>
        /// Evaluates to the time passed to the replacement method.
        /// The format is yyyyMMddHHmm
        /// Can be used in %%'s and {}'s
        /// </summary>
        public const string TimeStamp = "%timestamp%";

        /// <summary>
        /// Evaluates to the time passed to the replacement method, in UTC.
        /// The format is yyyyMMddHHmm
        /// Can be used in %%'s and {}'s
        /// </summary>
        public const string UtcTimeStamp = "%utctimestamp%";

        /// <summary>
        ///  Evaluates to the server name passed to the
        /// replacement method.  Can be used in %% and {}.
        /// </summary>
        public const string Instance = "%instance%";  //& server

        
        /// <summary>
        /// Evaluates to the database name passed to the
        /// replacement method.  Can be used in %% and {}.
        /// </summary>
        public const string Database = "%database%";

        /// <summary>
        /// Evaluates to the ordinal value passed to the replacement method.
        /// </summary>
        public const string Ordinal = "%ordinal%";

        /// <summary>
        /// Evaluates to the total value passed to the replacement method.
        /// </summary>
        public const string Total = "%total%";

        /// <summary>
        /// Evaluates to the backup type passed to the replacement method.
        /// </summary>
        public const string BackupType = "%backuptype%";

        /// <summary>
        /// Evaluates to the policy GUID passed to the replacement method.
        /// </summary>
        public const string PolicyGuid = "%policyguid%";


        /// <summary>
        /// Evaluates to the time passed to the replacement method.
        /// The format is yyyyMMddHHmm
        /// Can be used in %%'s and {}'s
        /// </summary>
        public const string TimeStamp2 = "{timestamp}";

        /// <summary>
        /// Evaluates to the time passed to the replacement method, in UTC.
        /// The format is yyyyMMddHHmm
        /// Can be used in %%'s and {}'s
        /// </summary>
        public const string UtcTimeStamp2 = "{utctimestamp}";

        /// <summary>
        ///  Evaluates to the server name passed to the
        /// replacement method.  Can be used in %% and {}.
        /// </summary>
        public const string Instance2 = "{instance}";

        /// <summary>
        /// Evaluates to the database name passed to the
        /// replacement method.  Can be used in %% and {}.
        /// </summary>
        public const string Database2 = "{database}";

        /// <summary>
        /// Evaluates to the ordinal value passed to the replacement method.
        /// </summary>
        public const string Ordinal2 = "{ordinal}";

        /// <summary>
        /// Evaluates to the total value passed to the replacement method.
        /// </summary>
        public const string Total2 = "{total}";

        /// <summary>
        /// Evaluates to the backup type passed to the replacement method.
        /// </summary>
        public const string BackupType2 = "{backuptype}";

        /// <summary>
        /// Evaluates to the policy GUID passed to the replacement method.
        /// </summary>
        public const string PolicyGuid2 = "{policyguid}";
        #endregion general macros

        public const string DefaultAdhocBackupFilename = Instance + "_" + Database + "_" + BackupType + "_" + TimeStamp + " (" + Ordinal + " of " + Total + ").safe";

        public const string DefaultUndoFilename = Instance + "_" + Database + "_" + TimeStamp + ".undo";

        public const string DeleteArchiveFilename = Instance + "_" + Database + "_" + BackupType + "_" + TimeStamp + ".safe";

        public const string LogShipArchiveFilename = Instance + "_" + Database + "_LS_" + BackupType + "_" + UtcTimeStamp + "_" + PolicyGuid + ".safe";

        public const string LogShipInitArchiveFilename = Instance + "_" + Database + "_LS_Init_" + PolicyGuid + ".safe";

        public const string LogShipSyncFilename = Instance + "_" + Database + "_LS_mark_" + PolicyGuid + ".sync";

        public const string RPSyncFilename = Instance + "_" + Database + "_RP_mark_" + PolicyGuid + ".sync";

        

        private static readonly string[] sm_validMacros = new string[] {

                                              TimeStamp,
                                              TimeStamp2,

                                              UtcTimeStamp,
                                              UtcTimeStamp2,
                                              
                                              Instance,
                                              Instance2,

                                              Database,
                                              Database2,

                                              Ordinal,
                                              Ordinal2,

                                              Total,
                                              Total2,

                                              BackupType,
                                              BackupType2,
                                              
                                              PolicyGuid,
                                              PolicyGuid2,

                                          };

    #region replacement methods
        public static string Apply( string filename, string databaseName, string instanceName, Service.Backup.BackupType backupType )
        {
            return Apply( filename, DateTime.Now, 1, 1, databaseName, instanceName, backupType, Guid.Empty );
        }

        public static string Apply( string filename, DateTime time, int ordinal, int total, string databaseName, string instanceName, Service.Backup.BackupType backupType )
        {
            return Apply( filename, time, ordinal, total, databaseName, instanceName, backupType, Guid.Empty );
        }

        public static string Apply( string filename, DateTime time, int ordinal, int total, string databaseName, string instanceName, Service.Backup.BackupType backupType, Guid policyGuid )
        {
            if ( filename == null )
                return null;

            string s = filename;


            string database = ( String.IsNullOrEmpty( databaseName ) ? String.Empty : ReplaceInvalidCharacters( databaseName ) );
            string instance = ( String.IsNullOrEmpty( instanceName ) ? String.Empty : ReplaceInvalidCharacters( instanceName ) );
            string ord = ( ordinal > 0 ? ordinal.ToString() : "1" );
            string tot = ( total > 0 ? total.ToString() : "1" );

            //%%

            s = Regex.Replace( s, Database, database, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, Instance, instance, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, Ordinal, ord, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, Total, tot, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, BackupType, GetBackupTypeString( backupType ), RegexOptions.IgnoreCase );

            s = Regex.Replace( s, TimeStamp, time.ToString( "yyyyMMddHHmm" ), RegexOptions.IgnoreCase );

            s = Regex.Replace( s, UtcTimeStamp, time.ToUniversalTime().ToString( "yyyyMMddHHmm" ), RegexOptions.IgnoreCase );

            s = Regex.Replace( s, PolicyGuid, policyGuid.ToString( "N" ), RegexOptions.IgnoreCase );

            //{}
            s = Regex.Replace( s, Database2, database, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, Instance2, instance, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, Ordinal2, ord, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, Total2, tot, RegexOptions.IgnoreCase );

            s = Regex.Replace( s, BackupType2, GetBackupTypeString( backupType ), RegexOptions.IgnoreCase );

            s = Regex.Replace( s, TimeStamp2, time.ToString( "yyyyMMddHHmm" ), RegexOptions.IgnoreCase );

            s = Regex.Replace( s, UtcTimeStamp2, time.ToUniversalTime().ToString( "yyyyMMddHHmm" ), RegexOptions.IgnoreCase );

            s = Regex.Replace( s, PolicyGuid2, policyGuid.ToString( "N" ), RegexOptions.IgnoreCase );

            return s;
        }

        public static string ApplyForRestorePolicy( string filename, int ordinal, int total, string databaseName, string instanceName, Service.Backup.BackupType backupType, Guid policyGuid )
        {
            DateTime utcNow = DateTime.UtcNow;
            StringBuilder sb = new StringBuilder( Apply( filename, utcNow, ordinal, total, databaseName, instanceName, backupType, policyGuid ) );
            string replaceDateTime = utcNow.ToString( "yyyyMMddHHmm" );
            sb.Replace( replaceDateTime, TimeStamp2 );

            return sb.ToString();
        }
    #endregion replacement methods

    #region extraction methods
        /// <summary>
        /// Returns the first macro found in the given path or null if no macro is defined in the path. 
        /// </summary>
        /// <param name="path">The path to find the macro in.</param>
        /// <returns>Returns the first macro found in the given path or null if no macro is defined in the path.</returns>
        public static String FindFirstMacro( String path )
        {
            ArgumentHelper.AssertNotNull( path, "path" );

            // Find the first macro in the path and return it to the caller.
            foreach ( String macro in sm_validMacros )
            {
                // Check to see if this macro exists in path.
                if ( path.IndexOf( macro, StringComparison.CurrentCultureIgnoreCase ) > -1 )
                    return macro;
            }
            return null;
        }

        /// <summary>
        /// Returns the index of the first macro in the path otherwise returns -1.
        /// </summary>
        /// <param name="path">The path to find the index of the first macro in.</param>
        /// <returns>Returns the index of the first macro in the filename otherwise returns -1.</returns>
        public static int IndexOfFirstMacro( String path )
        {
            ArgumentHelper.AssertNotNull( path, "path" );

            int firstMacroIndex = -1;
            int index = -1;

            // Find the first macro in the path and return its index to the caller.
            foreach ( String macro in sm_validMacros )
            {
                // Check to see if this macro exists in path.
                index = path.IndexOf( macro, StringComparison.CurrentCultureIgnoreCase );
                if ( index > -1 )
                {
                    if ( firstMacroIndex == -1 )
                        firstMacroIndex = index;
                    else
                    {
                        if ( index < firstMacroIndex )
                            firstMacroIndex = index;
                    }
                }
            }

            return firstMacroIndex;
        }

        /// <summary>
        /// Given a filename with macros, it will search for the first macro and return the
        /// base part of the filename that contains no macros.
        /// </summary>
        public static string GetBasePath( string filename )
        {
            string basepath = filename;
            int index = IndexOfFirstMacro( basepath );
            while ( index > -1 )
            {
                int lastIndex = basepath.Substring( 0, index ).LastIndexOf( '\\' );
                basepath = basepath.Substring( 0, lastIndex + 1 ) + Guid.NewGuid().ToString();
                break;
            }

            return basepath;
        }

        public static string ReplaceInvalidCharacters( string s )
        {
            StringBuilder sb = new StringBuilder( s );
            // The names are Windows file names on every platform; Mono on Linux reports only '\0' and '/' as invalid.
            foreach ( char c in ListHelper.Union( ListHelper.Union( Path.GetInvalidFileNameChars(), Path.GetInvalidPathChars() ), "\"<>|:*?\\/" ) )
            {
                sb.Replace( c, '_' );
            }
            return sb.ToString();
        }
        #endregion extraction methods

        #region helpers
        static string GetBackupTypeString( Service.Backup.BackupType backupType )
        {
            switch (backupType )
            {
                case Melretro.SQLsafe.Shared.Service.Backup.BackupType.Differential:
                    return "Diff";
                default:
                    return backupType.ToString();
            }
        }
        #endregion helpers
    }// class
}
