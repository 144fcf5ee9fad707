/*
 * Deploys the backup agent service to a remote Windows host through WMI and the ADMIN$ share, and
 * reports whether that agent is installed, upgradable or running. Each public operation builds a
 * fresh InstallContext and an array of task methods of one (context, out error) shape, hands them
 * to ExecuteTasks, and turns a failure into an exception naming the host. The tasks fill the
 * context step by step: CPU family and registry view, older products, agent version and folder,
 * platform prerequisites, source and remote temp folders, then copy, msiexec run, verification and
 * service start. Most tasks skip their query when the field they set is already filled, and later
 * tasks read what earlier ones stored, so the listed order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared.Application.Installers
{   
    /// <summary>
    /// Represents an installation object for remote deployment to SQLsafe Backup Agents.
    /// </summary>
    public sealed partial class BackupServiceInstaller : InstallerBase
    {       

        private sealed partial class InstallContext
        {
            /// <summary>
            /// CPU family reported by the target or substituted by an event handler; zero means not
            /// yet determined, which DetermineCpuFamily checks before querying, and
            /// DetermineMsiFile throws for any value other than x86, ia64 and x64.
            /// </summary>
            public WmiHelper.CpuFamily Cpu;

            // Agent Options
            public bool AgentExists;
            /// <summary>
            /// Parsed from the agent's registry version string; stays null when no agent service
            /// exists or no version value is found, which CopyMsi treats as needing the installer.
            /// </summary>
            public Version InstalledVersion;
            /// <summary>
            /// Set only when context.Is64Bit() holds and the version was found under Wow6432Node;
            /// DetermineMsiFile then picks the 32-bit package.
            /// </summary>
            public bool AgentFoundInWow6432;

            // System Options
            public Version WindowsInstallerVersion;
            /// <summary>
            /// Once true, DetermineFramework skips its registry scan.
            /// </summary>
            public bool FrameworkSupported;

            /// <summary>
            /// Set by DetectCluster; once true, the cluster query and prompt are skipped on a later
            /// run.
            /// </summary>
            public bool IsClusterNode;

            /// <summary>
            /// Folder on this machine holding the MSI packages, which CopyMsi copies from.
            /// </summary>
            public string LocalSourcePath;
            /// <summary>
            /// UNC path of the target's ADMIN$\TEMP, used from this machine to copy and later
            /// delete the package.
            /// </summary>
            public string AdminShareTempPath;
            /// <summary>
            /// The same temp folder as a local path on the target, used in the msiexec command line
            /// that runs there.
            /// </summary>
            public string RemoteTempPath;
            /// <summary>
            /// Set by CopyMsi; InstallSqlsafeBackupService runs msiexec only when it is true.
            /// </summary>
            public bool InstallerCopied;
            /// <summary>
            /// Filled from the existing agent's Install Path registry value; left null or empty
            /// when nothing is found, in which case no INSTALLDIR property is passed.
            /// </summary>
            public string InstallDirectory = null;
        }

        private sealed partial class MsiProduct
        {
            /// <summary>
            /// The product this installer deploys; VerifySqlsafeIsInstalled counts the install as
            /// done once any GUID under the Uninstall key is reported as belonging to it.
            /// </summary>
            public static readonly MsiProduct CurrentProduct = new MsiProduct("SQLsafe", "{7A0B82E5-3B78-4669-9E45-779FB5BEDD72}", "{61AAB01B-F12A-48ED-929B-A74D15F2AA17}", "{F1429800-929C-428C-98ED-2BDB39EE7530}");
            /// <summary>
            /// Earlier releases, each a display name plus one or more MSI product GUIDs; names
            /// repeat across entries, each entry holding its own GUIDs.
            /// </summary>
            private static readonly MsiProduct[] previousVersions = new MsiProduct[] {
                new MsiProduct("SQLsafe 1.5", "{C09CC4CA-0E45-41C9-9745-760248524E48}"),
                new MsiProduct("SQLsafe 1.5", "{69BBBABB-5238-480F-A47B-36F1893F3E6A}"),
                new MsiProduct("SQLsafe 2.0", "{7FBD6F15-0CB7-46AF-9968-65F9F22D827B}"),
                new MsiProduct("SQLsafe 2.0", "{13085DBF-347F-40A3-BDA1-7BA19BC377B1}"),
                new MsiProduct("SQLsafe 2.1", "{7FBD6F15-0CB7-46AF-9968-65F9F22D827B}"),
                new MsiProduct("SQLsafe 2.1", "{1B831521-058E-4155-A97F-1293EFD1F4D4}"),
                new MsiProduct("SQLsafe 2.1", "{7F2275E3-36A4-467B-94B8-3EBB5D0CBA84}"),
                new MsiProduct("SQLsafe 2.2", "{DF7EF61B-0F93-4607-88D9-5A80B23BE6A6}"),
                new MsiProduct("SQLsafe 3.0", "{4E39811C-5349-4F44-8EDA-1BE402228106}", "{BC1282E1-CBFA-4109-BCC6-7D29DFE2031B}", "{0734673E-81D0-42E9-BECE-4BADA59222C3}"),
                new MsiProduct("SQLsafe 3.1", "{B3654A64-2F44-4958-82BE-DDEA0C1CA3ED}", "{070FE484-BAE7-41D5-B348-2B94C2585B4B}", "{8761D6AE-81AA-45FB-9215-C4AC2F9A8805}"),
                new MsiProduct("SQLsafe 3.1", "{BDF7142F-B6B6-4732-822C-9307EC04E902}", "{F48499D5-DAA0-4207-903D-DA8CC044A343}", "{150F01AF-3F7F-4808-AFF6-C5D84283D916}"),
                new MsiProduct("SQLsafe 3.1", "{B67A5DA2-818C-48F1-B1D4-EF1EB07E8CCF}", "{CD87CAF5-01DA-4C67-935A-DC8348CB1F9D}", "{B8A467A2-D71D-4E29-AE0A-4C16748A3D41}"),
                new MsiProduct("SQLsafe 3.2", "{BB3C709B-C7A1-471B-8972-84D97D2E103A}", "{CF0D4AD2-B668-4AB9-9DE6-F84E5CCF8B75}", "{E4C37AAB-9EDD-4DFF-A19C-1DA908821556}"),
                new MsiProduct("SQLsafe 4.0", "{CF0D4AD2-B668-4AB9-9DE6-F84E5CCF8B75}", "{BE5AEA78-74D8-4D23-8DFD-AA41C2A7E3B1}", "{3F365CA6-0A93-441E-BDCE-2DC96C9C9CA1}"),
                new MsiProduct("SQLsafe 4.0", "{9D32F589-18E9-4D6A-9009-1ADF1375ECEF}", "{BE5AEA78-74D8-4D23-8DFD-AA41C2A7E3B1}", "{3F365CA6-0A93-441E-BDCE-2DC96C9C9CA1}"),
                new MsiProduct("SQLsafe 4.0", "{F904E162-4142-422B-853E-818237BF254F}", "{5CEB2FE3-C038-485F-BDF0-0C51E6251F77}", "{0AFDE14A-834E-4A91-873F-72AD441010D8}"),
                new MsiProduct("SQLsafe 4.5", "{D265E77A-8851-4372-A7D0-3C8FFBA62BED}", "{5F9D4C22-9A8E-44BF-8C7A-10914AB4BB7A}", "{E3CF5052-BE8A-44AA-9859-003F22A9C120}"),
                new MsiProduct("SQLsafe 4.6", "{7038D017-00B8-4700-8F75-F9482F983E49}", "{A7D3C0FF-C4A3-4D5B-BB5F-A90FDE83ECBC}", "{5B56F692-F441-4F88-8565-BA6CB5B4C7E3}"),
                new MsiProduct("SQLsafe 4.6", "{33A3B329-E52B-4C22-9501-BA2E95C66793}", "{10F2FFCC-5D3A-404F-9EE8-097A4DB38B87}", "{11A58154-AD46-4E49-8F12-E5BD4CA7AB79}"),
                new MsiProduct("SQLsafe 4.6", "{880971BB-2F33-476B-A837-8296274A38CC}", "{4185B88F-304E-4CF7-B027-818C2D443827}", "{69E42846-730E-4284-BB82-F1D9E90B7CAC}"),
                new MsiProduct("SQLsafe 4.7", "{38F6C52A-A0A7-44F7-AEBE-3466237BF5EE}", "{CAB21076-7315-4B7F-BB4A-40C83B072D19}", "{21979B64-92F7-4696-B5DE-953E8B029F0F}"),
                new MsiProduct("SQLsafe 4.8", "{D458247A-1BD0-4BD1-87F3-2B2ACB533B31}", "{84AC0548-EC32-48C0-BA6E-8E0F8924AC1D}", "{F2ABFB0A-A3A1-4AD2-BA5D-5AB8F40DC00A}"),
                new MsiProduct("SQLsafe 4.9", "{DA9267AD-0AB5-4470-87A3-C411189785C2}", "{09DB5E29-12E3-4612-801E-35CA9AB9FD32}", "{1A81EFAB-A8D6-480E-8810-BC6F17B6D3BF}"),
                new MsiProduct("SQLsafe 5.0", "{1253C0F0-D9A3-4dad-82BB-C37C12B018C2}", "{834FCBB9-FDD9-46AC-A67C-5E1E2867A6B9}", "{F5C3B9A3-2E3F-4dc4-BE24-B4B67152D653}"),
                new MsiProduct("SQLsafe 5.0", "{02F9BB36-31E8-4281-84B0-3873E73AB736}", "{A1CC04DB-13B8-4F7D-A6D7-5C12363E36FA}", "{3F217A3A-20D2-4483-AC5F-996B541D3017}"),
                new MsiProduct("SQLsafe 5.0", "{EAEB61DB-6AFB-430A-BCD6-06CB65644A84}", "{E8E3CB7E-1C5C-4595-97D7-BCBF07A3370F}", "{99ADF9FC-8542-447E-963E-6524E19BC2B8}"),
                new MsiProduct("SQLsafe 6.0 Beta", "{89DD6ECC-3181-4898-83FB-4AA97ED86797}", "{B91BE588-5FB4-4093-ACA1-6BB0CC6F551B}"),
                new MsiProduct("SQLsafe 6.0 Beta", "{24A97E3F-70A9-4CD2-9689-1416948BE143}", "{C0E80E13-A3DD-46D6-B9D7-8CFBD9E03DCE}"),
                new MsiProduct("SQLsafe 6.0", "{6506A5CE-C8E5-480F-A25D-6C1A6B9B4BF3}", "{30539285-5BE7-4291-81E5-C90BC97088AA}", "{B2D52366-E8EF-40F3-8727-9FE228CCD776}"),
                new MsiProduct("SQLsafe 6.0", "{E82891EA-A0CF-45D8-BAE2-6FEF03DBFB19}", "{F65C633B-2709-4CBA-BF83-EBBE759AD8E8}", "{B413CEBA-4EB2-4850-8B26-62ED5BD6BEB5}"),
                new MsiProduct("SQLsafe 6.1", "{9A34113F-31FD-4D62-9FF6-6154E34ED824}", "{A05E32CB-5287-4FB4-9570-CA91358EEF6E}", "{4CB8B03E-67F6-43E0-A077-24931AC86AA4}"),
                new MsiProduct("SQLsafe 6.2", "{86AADF86-2C1D-42B4-971B-6310A24D117D}", "{093297EA-7DD1-4994-BE0E-C8FB3CFE064C}", "{9BFD967A-8051-47DB-A9C3-2A154092F664}"),
                new MsiProduct("SQLsafe 6.3", "{31407BC1-45A3-4D61-943A-D97D5E75507F}", "{2A69660D-CACE-4DB1-ADE4-E2D7F86AB855}", "{67D90928-D6F3-4C67-A63E-20FC2739D668}"),
                new MsiProduct("SQLsafe 6.3 SP1", "{31D49F33-8545-42DD-B6E7-B03925A63B88}", "{F000F53F-3F9D-434A-A0C2-28A67CDA9C44}", "{1B504390-BBB0-4E62-A16B-251B6DFB5CA3}"),
                new MsiProduct("SQLsafe 6.4", "{3D6FBA6F-8FAD-49C8-BF08-B93B55474036}", "{19C26254-EB9D-4801-8F11-8056DB41ACCA}", "{69BF16BB-4EB3-4BF7-AE76-3AFDA21ECD87}"),
                new MsiProduct("SQLsafe 6.4 SP1", "{19BDA60B-225A-4B4B-90FF-71E38FE6097A}", "{3B782B2B-36B3-4AF1-B198-6A99E163BE2E}", "{6F255C5C-3EEC-43FC-9FE5-F683BFB2DB8F}")
            };


            /// <summary>
            /// Name shown in prompts and error messages, for example in FailIfCurrent's message
            /// when removal is declined.
            /// </summary>
            public readonly string ProductName;
            /// <summary>
            /// Parsed forms of the GUID strings passed to the constructor, in the same order.
            /// </summary>
            private readonly Guid[] productIds;


            /// <summary>
            /// Private, so the only instances are the static ones above; a malformed GUID string
            /// makes new Guid throw FormatException, which would fail the static initialisation of
            /// the class.
            /// </summary>
            private MsiProduct(string name, params string[] productIds)
            {
                this.ProductName = name;
                List<string> ids = new List<string>(productIds);
                // Converts each string to a Guid in the order given and stores the result as an
                // array.
                this.productIds = ids.ConvertAll(new Converter<string, Guid>(delegate(string id) { return new Guid(id); }))
                    .ToArray();
            }
        }


        private const string ServiceInstallCmd = @"{0} /q:a /c:""install /l /q""";
        /// <summary>
        /// Silent install of the package at {0} with REINSTALL=ALL and REINSTALLMODE=vomus, so an
        /// existing install is refreshed in place, re-caching the package and rewriting older
        /// files, registry data and shortcuts; {1} is the escaped management host placed inside
        /// quotes.
        /// </summary>
        private const string MsiCommand = @"msiexec /qn /i {0} " +
                                          @"REINSTALLMODE=vomus REINSTALL=ALL " +
                                          @"MANAGEMENT_SERVICE=""{1}""";

        /// <summary>
        /// Appended only when a service account with a user name is given; both values are hex
        /// strings from XorData and are passed together with ENCRYPTED=1.
        /// </summary>
        private const string BackupAccountOptions = @" " +
                                            @"BACKUPSERVICEUSERNAME=""{0}"" " +
                                            @"BACKUPSERVICEPASSWORD=""{1}"" " +
                                            @"ENCRYPTED=1";

        /// <summary>
        /// Appended when an existing install directory was found, with its quotes doubled by
        /// EscapeMsiValue.
        /// </summary>
        private const string BackupInstallLocation = @" " +
                                             @"INSTALLDIR=""{0}""";

        /// <summary>
        /// Package names chosen by DetermineMsiFile for 32-bit, x64 and IA-64 targets; the chosen
        /// one must sit in LocalSourcePath for CopyMsi to succeed.
        /// </summary>
        private const string V3Msi = "SQLsafeBackupService.msi";
        private const string V3Msi64 = "SQLsafeBackupService-X64.msi";
        private const string V3MsiIa = "SQLsafeBackupService-IA64.msi";

        /// <summary>
        /// Service name used both to detect an existing agent over WMI and to start it with
        /// ServiceController.
        /// </summary>
        private const string SqlsafeV3ServiceName = "SQLsafe Backup Service";

        /// <summary>
        /// Version that DetermineFramework compares NDP subkey names against; an exact match is
        /// further checked by its Increment value against the level below, and the name string is
        /// used only in messages.
        /// </summary>
        private static readonly Version MinSupportedFrameworkVersion = new Version(2, 0, 50727);
        private static readonly int MinFrameworkServicePackLevel = 1433;
        private static readonly string MinFrameworkServicePackName = "2.0 Service Pack 1";

        /// <summary>
        /// Lowest msi.dll file version DetermineInstalledWindowsInstallerVersion accepts.
        /// </summary>
        private static readonly Version MinSupportedWindowsInstallerVersion = new Version(3, 0);
        
        /// <summary>
        /// Version of the running assembly, taken as the version being deployed; the up-to-date
        /// check and CopyMsi compare all four parts, IsUpgradable only the first three.
        /// </summary>
        private static readonly Version NewVersion = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Product registry path read on the default view for Version and Install Path; the
        /// Wow6432Node lookups spell out their own path.
        /// </summary>
        private static readonly string SqlsafeRegKey;

        /// <summary>
        /// Repeating key for XorData; changing it changes every encoded account value passed to the
        /// MSI.
        /// </summary>
        private const string InstallerEncryptionKey = @"SQLsafeBackupService";

        /// <summary>
        /// Host the agent is told to connect to, passed as MANAGEMENT_SERVICE.
        /// </summary>
        private readonly string ManagementServiceHostname;

        /// <summary>
        /// Optional account for the agent service; null or an empty user name means no account
        /// properties are added to the command line.
        /// </summary>
        private readonly AuthToken ServiceAccount;

        static BackupServiceInstaller()
        {
            SqlsafeRegKey = "SOFTWARE\\Melretro\\SQLsafe";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupServiceInstaller"/> class
        /// for the specified machine name and set the name of the managment service
        /// that the backup agent should connect to.  This constructor is used 
        /// for software installation and uninstallation tasks.
        /// </summary>
        /// <param name="targetHostname">The name of the machine to install to.</param>
        /// <param name="managementServiceHostname">The name of the SQLsafe management service.</param>
        /// <param name="serviceAccount">The account information to be used by the Backup Agent service</param>
        public BackupServiceInstaller(string targetHostname, string managementServiceHostname, AuthToken serviceAccount) 
            : base(targetHostname) 
        {
            this.ManagementServiceHostname = managementServiceHostname;
            this.ServiceAccount = serviceAccount;
        }

        /// <summary>
        /// Install SQLsafe Backup Service to the Target Host
        /// </summary>
        public override void Install()
        {
            // A fresh context per call, so nothing detected by an earlier call is reused.
            InstallContext options = new InstallContext();
            // DetermineCpuFamily comes first because it switches the registry view; FailIfCurrent
            // removes or rejects older products before detection; the version check aborts when
            // the agent is current; CopyMsi and InstallSqlsafeBackupService need the source and
            // temp paths set just before them; VerifySqlsafeIsInstalled sets AgentExists so
            // WaitForServiceStartup starts the new service.
            InstallTask<InstallContext>[] tasks = new InstallTask<InstallContext>[] {
                DetermineCpuFamily,
                FailIfCurrent,
                DetermineAgentInstalled,
                DetermineAgentVersion,
                DetermineInstallLocation,
                FailIfWindowsInstallerVersionUnsuported,
                DetermineInstalledWindowsInstallerVersion,
                DetermineFramework,
                DetectCluster,
                DetermineMsiSourceDirectory,
                DetermineRemoteTempDirectory,
                CopyMsi,
                InstallSqlsafeBackupService,
                VerifySqlsafeIsInstalled,
                WaitForServiceStartup
            };

            Exception ex;

            if (!ExecuteTasks(options, tasks, out ex))
            {
                // An InstallerAbortedException, raised on user cancel or when the agent is already
                // current, is rethrown as is; any other error is wrapped with the host name and
                // kept as the inner exception.
                if (ex is InstallerAbortedException)
                    throw ex;

                throw new InvalidOperationException(
                    string.Format("Could not install to {0}.\n\n{1}", HostName, ex.Message), ex);
            }
        }

        /// <summary>
        /// Query SQLsafe Backup Service Status from the Target Host
        /// </summary>
        /// <returns>True if Installed else False.</returns>
        public bool IsInstalled()
        {
            InstallContext options = new InstallContext();
            // Runs only the service lookup; AgentExists is false when the service is absent.
            InstallTask<InstallContext>[] tasks = new InstallTask<InstallContext>[] {
                DetermineAgentInstalled
            };

            Exception ex;
            if (!ExecuteTasks(options, tasks, out ex))
            {
                // InvalidOperationException errors pass through unwrapped; others get a message
                // naming the host.
                if (ex is InvalidOperationException)
                    throw ex;

                throw new InvalidOperationException(
                    string.Format("Could not connect to {0}.\n\n{1}", HostName, ex.Message), ex);
            }

            return options.AgentExists;
        }

        /// <summary>
        /// Determines whether an SQLsafe Backup Agent can be upgraded on the specified
        /// host.
        /// </summary>
        /// <returns><see langword="true"/> if the SQLsafe Backup Agent can be upgraded; otherwise, <see langword="false"/>.</returns>
        public bool IsUpgradable()
        {
            Version installedVersion;
            return IsUpgradable(out installedVersion);
        }

        /// <summary>
        /// Determines whether an SQLsafe Backup Agent can be upgraded on the specified
        /// host.
        /// </summary>
        /// <param name="installedVersion"><see cref="Version"/> object that will contain
        /// the version of the installed SQLsafe Backup Agent when <see langword="true"/>.</param>
        /// <returns><see langword="true"/> if the SQLsafe Backup Agent can be upgraded; otherwise, <see langword="false"/>.</returns>
        public bool IsUpgradable(out Version installedVersion)
        {
            InstallContext options = new InstallContext();
            // DetermineCpuFamily runs first because it switches the WMI helper to the 64-bit
            // registry view on x64 and ia64 targets before the version is read.
            InstallTask<InstallContext>[] tasks = new InstallTask<InstallContext>[] {
                DetermineCpuFamily,
                DetermineAgentInstalled,
                DetermineAgentVersion
            };

            Exception ex;
            if (!ExecuteTasks(options, tasks, out ex))
            {
                if (ex is InvalidOperationException)
                    throw ex;

                throw new InvalidOperationException(
                    string.Format("Could not connect to {0}.\n\n{1}", HostName, ex.Message), ex);
            }
            
            // 0.0 stands in for a missing version so the out value is never null.
            installedVersion = options.InstalledVersion ?? new Version(0, 0);

            Version thisVersion = new Version(NewVersion.Major, NewVersion.Minor, NewVersion.Build);
            
            // An agent whose version could not be read compares equal to thisVersion and so is not
            // upgradable; a host with no agent also returns false.
            if (options.AgentExists)
                return (options.InstalledVersion ?? thisVersion) < thisVersion;

            return false;
        }

        public void StartService()
        {
            InstallContext options = new InstallContext();
            // Detection has to come first because WaitForServiceStartup does nothing unless
            // AgentExists is true.
            InstallTask<InstallContext>[] tasks = new InstallTask<InstallContext>[]
            {
                DetermineAgentInstalled,
                WaitForServiceStartup
            };

            Exception ex;
            if (!ExecuteTasks(options, tasks, out ex))
            {
                if (ex is InvalidOperationException)
                    throw ex;

                throw new InvalidOperationException(String.Format("Could not start SQLsafe Backup Agent on {0}.\n\n{1}",
                                                                  HostName, ex.Message), ex);
            }
        }

        #region Tasks

        /// <summary>
        /// Picks the package by CPU family, except that an agent found under Wow6432Node keeps the
        /// 32-bit package even on a 64-bit CPU. Both CopyMsi and InstallSqlsafeBackupService call
        /// it with the same context, so both resolve the same file name.
        /// </summary>
        private static string DetermineMsiFile(InstallContext context)
        {
            if (context.AgentFoundInWow6432)
                return V3Msi;

            switch (context.Cpu)
            {
                case WmiHelper.CpuFamily.x86:
                    return V3Msi;
                case WmiHelper.CpuFamily.ia64:
                    return V3MsiIa;
                case WmiHelper.CpuFamily.x64:
                    return V3Msi64;
                default:
                    throw new InvalidOperationException("Cannot install to unsupported CPU type.");
            }
        }

        /*
         * If a service account is given, its username and password are encrypted using this method. The encryption/decryption
         * scheme used here is NOT the preferred way to encrypt sensitive data.  Do NOT use simple character substitution to
         * encrypt or decrypt data in other places.
         */
        private static string XorData(string data)
        {
            // Null and empty strings are returned unchanged rather than encoded.
            if (data == null || data.Length == 0)
                return data;

            char[] cData = new char[data.Length];
            int k = 0;
            char c;
            int i;
            for (i = 0; i < data.Length; i++)
            {
                // Key character for this position; k wraps to 0 after the last key character, so
                // the key repeats over longer input.
                c = InstallerEncryptionKey[k++];

                // A character equal to its key character is kept as is, because XOR would turn it
                // into zero. Example: 'A' (0x41) with key 'S' (0x53) gives 0x12.
                cData[i] = data[i] != c ? (char)(data[i] ^ c) : data[i];

                if (k == InstallerEncryptionKey.Length)
                    k = 0;
            }

            // Encodes as big-endian UTF-16 without a byte order mark, two bytes per character.
            byte[] enc = new UnicodeEncoding(true, false).GetBytes(cData);

            StringBuilder sb = new StringBuilder();
            // Each byte becomes two uppercase hex digits, so the result has four characters per
            // input character; the 'A' above becomes "0012".
            for (i = 0; i < enc.Length; i++)
                sb.Append(enc[i].ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// Guid constructor failures for null, overflow and bad format become a false result with
        /// Guid.Empty, letting callers skip Uninstall subkeys that are not product GUIDs.
        /// </summary>
        private static bool TryParseGuid(string s, out Guid result)
        {
            try
            {
                result = new Guid(s);
                return true;
            }
            catch (ArgumentNullException)
            {
            }
            catch (OverflowException)
            {
            }
            catch (FormatException)
            {
            }

            result = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Collects every Uninstall subkey name that parses as a GUID from the default view and,
        /// when is64Bit, also from Wow6432Node. A null key list counts as none, and a GUID present
        /// in both views is added twice.
        /// </summary>
        private List<Guid> GetProductGuids(bool is64Bit)
        {
            List<Guid> result = new List<Guid>();

            Guid productGuid;

            string[] subKeyNames =
                wmi.EnumRegistryKeys(HostName, RegistryHive.LocalMachine,
                                              "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            if (subKeyNames != null)
            {
                foreach (string name in subKeyNames)
                {
                    if (TryParseGuid(name, out productGuid))
                        result.Add(productGuid);
                }
            }

            if (is64Bit)
            {
                subKeyNames = wmi.EnumRegistryKeys(HostName, RegistryHive.LocalMachine,
                                                   "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                if (subKeyNames != null)
                {
                    foreach (string name in subKeyNames)
                    {
                        if (TryParseGuid(name, out productGuid))
                            result.Add(productGuid);
                    }
                }
            }

            return result;
        }

        /*
         * If this task fails, context.AgentExists will be false.
         */
        private bool DetermineAgentInstalled(InstallContext context, out Exception error)
        {
            try
            {
                // Queries only while AgentExists is false, so a true value set by an earlier task
                // is kept without another WMI call.
                if (!context.AgentExists)
                {
                    OnStatusChanged("Detecting SQLsafe Backup Agent");
                    context.AgentExists = wmi.ServiceExists(HostName, SqlsafeV3ServiceName);
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                context.AgentExists = false;
                error = ex;
                return false;
            }
        }

        private bool DetermineAgentVersion(InstallContext context, out Exception error)
        {
            // Without an agent there is nothing to read; the task succeeds and InstalledVersion
            // stays null.
            if (!context.AgentExists)
            {
                error = null;
                return true;
            }

            try
            {
                if (context.InstalledVersion == null)
                {
                    OnStatusChanged("Determining SQLsafe Backup Agent Version");

                    // Lookup order: Backup Agent CurrentVersion, then the product key's Version,
                    // then, when context.Is64Bit() holds, the same two under Wow6432Node. The
                    // first non-null string wins.
                    string currentVersion =
                        wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                   "SOFTWARE\\Melretro\\SQLsafe\\Backup Agent", "CurrentVersion");
                    if (currentVersion == null)
                        currentVersion = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, SqlsafeRegKey,
                                                                    "Version");

                    if (currentVersion == null && context.Is64Bit())
                    {
                        currentVersion =
                            wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                       "SOFTWARE\\Wow6432Node\\Melretro\\SQLsafe\\Backup Agent",
                                                       "CurrentVersion");
                        if (currentVersion == null)
                            currentVersion = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                        "SOFTWARE\\Wow6432Node\\Melretro\\SQLsafe", "Version");

                        // Reached only after both default-view reads returned null, so true means
                        // the version came from the Wow6432Node keys.
                        context.AgentFoundInWow6432 = currentVersion != null;
                    }

                    // A string that Version cannot parse throws here and fails the task through
                    // the catch below.
                    context.InstalledVersion = currentVersion != null ? new Version(currentVersion) : null;
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private bool DetermineInstallLocation(InstallContext context, out Exception error)
        {
            if (!context.AgentExists)
            {
                error = null;
                return true;
            }

            try
            {
                // Only fills InstallDirectory while it is empty; the value comes from Install
                // Path, falling back to Wow6432Node when context.Is64Bit() holds, and may stay
                // null.
                if (string.IsNullOrEmpty(context.InstallDirectory))
                {
                    OnStatusChanged("Determining SQLsafe Backup Agent Installed Location");

                    string v1InstallDir = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                     SqlsafeRegKey,
                                                                     "Install Path");

                    if (string.IsNullOrEmpty(v1InstallDir) && context.Is64Bit())
                        v1InstallDir = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                  "SOFTWARE\\Wow6432Node\\Melretro\\SQLsafe",
                                                                  "Install Path");

                    context.InstallDirectory = v1InstallDir;
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private bool FailIfCurrent(InstallContext context, out Exception error)
        {
            try
            {
                // Rejects the local machine by a case-insensitive comparison with
                // Environment.MachineName.
                if (HostName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Can not deploy agent to local machine.");

                OnStatusChanged("Detecting Installed SQLsafe Components");

                // Every product GUID under Uninstall is checked; ones DetermineFromGuid does not
                // map to a product are skipped.
                foreach (Guid guid in GetProductGuids(context.Is64Bit()))
                {
                    MsiProduct p = MsiProduct.DetermineFromGuid(guid);
                    if (p == null)
                        continue;

                    // Accepting runs a quiet msiexec uninstall of that GUID, in braced format, on
                    // the target and waits up to five minutes; declining fails the task with a
                    // message that setup must be run on that host itself.
                    if (OnPromptUser(
                        "An old version of SQLsafe exists on this machine, do you want to remove it and install the agent?"))
                    {
                        uint pid;
                        if (wmi.CreateProcess(HostName, string.Format("MSIEXEC /x {0} /quiet", guid.ToString("B")),
                                              out pid))
                        {
                            OnStatusChanged("Uninstalling SQLsafe", true);
                            if (!wmi.WaitForProcessToComplete(HostName, pid, TimeSpan.FromMinutes(5)))
                                throw new InvalidOperationException(
                                    "Timeout occured while waiting for SQLsafe Backup Agent uninstallation to complete.");
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "Could not start SQLsafe Backup Agent installation.");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                "The full product installer for {0} was used to install SQLsafe on {1}.  While this is no longer an issue with the current SQLsafe installer, {0}'s full installer prevents Backup Agent dynamic deployment.\n\nTo upgrade or modify the installed components on {1}, the SQLsafe setup program must be run manually on that machine.\n\nWe appologize for the inconvience.",
                                p.ProductName, HostName));
                    }
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private bool FailIfWindowsInstallerVersionUnsuported(InstallContext context, out Exception error)
        {
            // Checks the installed agent version, not Windows Installer: with no agent, or no
            // readable version, it passes.
            if (!context.AgentExists)
            {
                error = null;
                return true;
            }

            try
            {
                if (context.InstalledVersion != null)
                {
                    OnStatusChanged("Verifying SQLsafe Backup Agent Version");

                    if (context.InstalledVersion >= NewVersion)
                        throw new InstallerAbortedException("SQLsafe Backup Agent is up to date.", true);
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure clears InstalledVersion, which makes CopyMsi treat the target as
                // needing the installer.
                context.InstalledVersion = null;
                error = ex;
                return false;
            }
        }

        private bool DetermineInstalledWindowsInstallerVersion(InstallContext context, out Exception error)
        {
            try
            {
                if (context.WindowsInstallerVersion == null)
                {
                    OnStatusChanged("Determining Windows Installer Version");

                    // Reads the file version of msi.dll in the target's system directory; a
                    // missing directory or version fails the task.
                    string systemDir = wmi.GetSystemDirectory(HostName);
                    if (systemDir == null)
                        throw new InvalidOperationException(
                            string.Format("Could not determine {0}'s System Directory.", HostName));
                    Version windowsInstallerVersion = wmi.GetFileVersion(HostName,
                                                                         Path.Combine(systemDir, "msi.dll"));
                    if (windowsInstallerVersion == null)
                        throw new InvalidOperationException(
                            string.Format("Could not determine version of Windows Installer on {0}.", HostName));
                    // A version below 3.0 fails the task with an upgrade message.
                    if (windowsInstallerVersion < MinSupportedWindowsInstallerVersion)
                    {
                        context.WindowsInstallerVersion = windowsInstallerVersion;
                        throw new InvalidOperationException(
                            string.Format(
                                "Windows Installer version on {0} is not supported.  Windows Installer must be upgraded to version {1}.",
                                HostName, MinSupportedWindowsInstallerVersion));
                    }
                    context.WindowsInstallerVersion = windowsInstallerVersion;
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, the too-old case included, leaves WindowsInstallerVersion null,
                // so a later run queries again.
                context.WindowsInstallerVersion = null;
                error = ex;
                return false;
            }
        }

        /*
         * If this task succeeds, context.FrameworkSupported will be TRUE.
         */

        private bool DetermineFramework(InstallContext context, out Exception error)
        {
            try
            {
                // Scans NDP subkey names in the order returned; the first one that qualifies
                // decides the result.
                if (!context.FrameworkSupported)
                {
                    OnStatusChanged("Detecting .NET Framework");

                    string[] subkeys = wmi.EnumRegistryKeys(HostName, RegistryHive.LocalMachine,
                                                            "Software\\Microsoft\\NET Framework Setup\\NDP");
                    if (subkeys != null)
                    {
                        foreach (string subkey in subkeys)
                        {
                            try
                            {
                                // Leading 'v' characters are trimmed, so "v2.0.50727" parses as
                                // 2.0.50727; names Version cannot parse, such as a single number,
                                // throw and are skipped by the empty catch.
                                Version v = subkey.StartsWith("v")
                                                ? new Version(subkey.TrimStart(new char[] { 'v' }))
                                                : new Version(subkey);

                                // Strictly greater covers later releases and also a four-part
                                // 2.0.50727.x name.
                                if (v > MinSupportedFrameworkVersion)
                                {
                                    context.FrameworkSupported = true;
                                    error = null;
                                    return true;
                                }
                                // Exactly 2.0.50727 counts as supported and the Increment value
                                // decides whether to warn. Example: Increment 1433 or higher
                                // passes silently, 42 prompts the user, and a missing or
                                // non-numeric value passes without prompting.
                                if (v == MinSupportedFrameworkVersion)
                                {
                                    context.FrameworkSupported = true;
                                    error = null;

                                    string increment = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                                  "Software\\Microsoft\\NET Framework Setup\\NDP\\" +
                                                                                  subkey, "Increment");
                                    int level;
                                    if (int.TryParse(increment, out level))
                                    {
                                        if (level >= MinFrameworkServicePackLevel)
                                        {
                                            return true;
                                        }
                                        if (
                                            !OnPromptUser(
                                                string.Format(
                                                    "The version of Microsoft .NET Framework 2.0 installed on {1} is out of date.  It is strongly recommended that this server be upgraded to Microsoft .NET Framework {0} or later.\n\nDo you want to continue installing SQLsafe anyway?  You can continue installing SQLsafe and update your .NET deployment later if you like.",
                                                    MinFrameworkServicePackName, HostName)))
                                        {
                                            // Declining returns failure with an abort exception
                                            // even though FrameworkSupported was already set to
                                            // true.
                                            error = new InstallerAbortedException("User cancelled the installation.",
                                                                                  false);
                                            return false;
                                        }
                                        else
                                        {
                                            return true;
                                        }
                                    }
                                    context.FrameworkSupported = true;
                                    error = null;
                                    return true;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                // Reached when no subkey qualified or the key list was null.
                if (!context.FrameworkSupported)
                {
                    error = new InvalidOperationException(String.Format(".NET Framework {0} must first be installed on {1}.",
                                                                         MinFrameworkServicePackName, HostName));
                    return false;
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /*
         * If this task succeeds, context.IsClusterNode will be (surpise!) defined.
         */

        private bool DetectCluster(InstallContext context, out Exception error)
        {
            bool successful = true;
            error = null;

            try
            {
                // Skipped when IsClusterNode is already true; otherwise a clustered host prompts
                // the user, and declining fails the task with an abort exception.
                if (!context.IsClusterNode)
                {
                    OnStatusChanged("Detecting Cluster");
                    
                    context.IsClusterNode = wmi.IsClustered(HostName);
                    if (context.IsClusterNode &&
                        !OnPromptUser(
                            String.Format(
                                        "You have chosen to remotely install the Backup Agent on the active node (computer) of a Windows cluster. To successfully deploy the Backup Agent and configure the cluster, install the Backup Agent on each cluster node and follow the deployment instructions in the online Help.  \n\n" + 
                        "Do you want to continue installing the Backup Agent on this active node?")))
                    {
                        error = new InstallerAbortedException("User cancelled the installation.", false);
                        successful = false;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
                successful = false;
            }
            return successful;
        }

        private static bool DetermineMsiSourceDirectory(InstallContext context, out Exception error)
        {
            try
            {
                if (context.LocalSourcePath == null)
                {
                    // The MSI packages are expected in the running program's base directory.
                    string msiSourceDirectory = AppDomain.CurrentDomain.BaseDirectory;

                    if (!Directory.Exists(msiSourceDirectory))
                        throw new InvalidOperationException(
                            String.Format("The local installation source, \"{0}\" does not exist.", msiSourceDirectory));

                    context.LocalSourcePath = msiSourceDirectory;
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /*
         * If this task succeeds, context.AdminShareTempPath and context.RemoteTempPath will be initialized.
         */

        private bool DetermineRemoteTempDirectory(InstallContext context, out Exception error)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");

                // Checks the ADMIN$\TEMP folder is reachable over UNC from this machine before
                // anything is copied.
                if (context.AdminShareTempPath == null)
                {
                    string uncPath = String.Format(@"\\{0}\ADMIN$\TEMP", HostName);
                    if (!Directory.Exists(uncPath))
                        throw new InvalidOperationException(
                            string.Format("The administrative share ADMIN$ does not exist on {0}.", HostName));
                    context.AdminShareTempPath = uncPath;
                }

                if (context.RemoteTempPath == null)
                {
                    // Asks the target for the local path behind ADMIN$ and appends TEMP; for
                    // example a share path C:\Windows gives C:\Windows\TEMP, the folder msiexec on
                    // the target reads the package from.
                    string sharePath = wmi.GetSharePath(HostName, "ADMIN$");
                    if (sharePath == null)
                        throw new InvalidOperationException(
                            String.Format("The administrative share ADMIN$ does not exist on {0}.", HostName));
                    context.RemoteTempPath = Path.Combine(sharePath, "TEMP");
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private bool DetermineCpuFamily(InstallContext context, out Exception error)
        {
            try
            {
                // Zero marks the family as not yet known; a known family is kept as is.
                if (context.Cpu == 0) {
                    OnStatusChanged("Detecting Platform");
                    InstallerCpuFamilyRequestEventArgs e = new InstallerCpuFamilyRequestEventArgs();

                    e.CpuFamily = wmi.GetWindowsCpuFamily(HostName);

                    // The WMI helper is switched to the 64-bit registry view before the event,
                    // based on the detected family, so later registry reads see the native keys.
                    if (e.CpuFamily == WmiHelper.CpuFamily.ia64 || e.CpuFamily == WmiHelper.CpuFamily.x64) {
                        wmi.Use64BitRegistry = true;
                    }

                    // Handlers may replace CpuFamily or set Cancel; the possibly replaced value is
                    // what the context keeps.
                    OnCpuFamilyRequest(e);

                    if (e.Cancel) {
                        throw new InstallerAbortedException("User cancelled the installation.", false);
                    }

                    context.Cpu = e.CpuFamily;
                }

                error = null;
                return true;
            }
            catch (Exception ex) {
                error = ex;
                return false;
            }
        }

        /*
         * Task requires initialization of context.AdminShareTempPath.
         */

        private bool CopyMsi(InstallContext context, out Exception error)
        {
            try
            {
                // Copies unless a known installed version is already at or above NewVersion;
                // inside Install that case has already aborted earlier.
                if (context.InstalledVersion == null || context.InstalledVersion < NewVersion)
                {
                    OnStatusChanged(String.Format("Copying SQLsafe Backup Agent Installer to {0}", HostName));

                    string msi = DetermineMsiFile(context);
                    string msiSourcePath = Path.Combine(context.LocalSourcePath, msi);
                    string localMsiPath = Path.Combine(context.AdminShareTempPath, msi);


                    // Overwrites any package already left in the target's temp folder.
                    File.Copy(msiSourcePath, localMsiPath, true);
                    context.InstallerCopied = true;
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private bool InstallSqlsafeBackupService(InstallContext context, out Exception error)
        {
            try
            {
                // Without a copied package nothing is run and the task succeeds.
                if (context.InstallerCopied)
                {
                    OnStatusChanged("Starting SQLsafe Backup Agent Installer");

                    string msi = DetermineMsiFile(context);
                    string remoteMsiPath = Path.Combine(context.RemoteTempPath, msi);
                    string localMsiPath = Path.Combine(context.AdminShareTempPath, msi);

                    // Example result: msiexec /qn /i C:\Windows\TEMP\SQLsafeBackupService-X64.msi
                    // REINSTALLMODE=vomus REINSTALL=ALL MANAGEMENT_SERVICE="mgmthost", then
                    // account and INSTALLDIR properties when present.
                    string commandLine = string.Format(MsiCommand, remoteMsiPath, EscapeMsiValue(ManagementServiceHostname));

                    // Both user name and password pass through XorData; a null password stays null
                    // and formats as an empty quoted value.
                    if ((ServiceAccount != null) && !string.IsNullOrEmpty(ServiceAccount.Username))
                    {
                        commandLine += String.Format(BackupAccountOptions,
                                        XorData(ServiceAccount.Username),
                                        XorData(ServiceAccount.Password));
                    }

                    // set the installation directory if one was chosen
                    if (!string.IsNullOrEmpty(context.InstallDirectory))
                        commandLine += string.Format(BackupInstallLocation, EscapeMsiValue(context.InstallDirectory));
                    try
                    {
                        uint pid;
                        // The command runs on the target through WMI; a process that cannot be
                        // created, or does not finish within 15 minutes, fails the task.
                        if (wmi.CreateProcess(HostName, commandLine, out pid))
                        {
                            OnStatusChanged("Installing SQLsafe Backup Agent", true);
                            if (!wmi.WaitForProcessToComplete(HostName, pid, TimeSpan.FromMinutes(15)))
                                throw new InvalidOperationException(
                                    "Timeout occured while waiting for SQLsafe Backup Agent installation to complete.");
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "Could not start SQLsafe Backup Agent installation.");
                        }
                    }
                    finally
                    {
                        // Deletion through the share runs whether or not msiexec succeeded, and
                        // its own errors are swallowed so they never replace the install error.
                        try
                        {
                            File.Delete(localMsiPath);
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }        

        private static string EscapeMsiValue(string value)
        {
            // Doubles each double quote for use inside a quoted property value, so a"b becomes
            // a""b; null passes through.
            return value == null ? value : value.Replace("\"", "\"\"");
        }

        private bool WaitForServiceStartup(InstallContext context, out Exception error)
        {
            try
            {
                // Acts only when an agent is known to exist; in Install that flag comes from
                // VerifySqlsafeIsInstalled.
                if (context.AgentExists)
                {
                    using (ServiceController controller = new ServiceController(SqlsafeV3ServiceName, HostName))
                    {
                        // A service already running or starting is left alone; otherwise it is
                        // started and given 60 seconds, after which WaitForStatus throws and the
                        // task fails.
                        if (controller.Status != ServiceControllerStatus.Running &&
                            controller.Status != ServiceControllerStatus.StartPending)
                        {
                            controller.Start();
                            controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
                        }
                    }
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private bool VerifySqlsafeIsInstalled(InstallContext context, out Exception error)
        {
            try
            {
                OnStatusChanged("Verifying SQLsafe Installation");

                // Succeeds on the first Uninstall GUID reported as belonging to the current
                // product and marks the agent as present; with no match the error points to the
                // target's Application Event Log.
                foreach (Guid guid in GetProductGuids(context.Is64Bit()))
                {
                    if (MsiProduct.CurrentProduct.ContainsGuid(guid))
                    {
                        error = null;
                        context.AgentExists = true;
                        return true;
                    }
                }
                error =
                    new InvalidOperationException(
                        String.Format(
                            "{0} installation on {1} has failed.  Please consult the Application Event Log on {1} to determine the exact cause.",
                            MsiProduct.CurrentProduct.ProductName, HostName));
                return false;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }
        #endregion
    }
}
