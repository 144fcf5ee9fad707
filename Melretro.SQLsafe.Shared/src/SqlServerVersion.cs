/*
 * Identifies SQL Server versions and decides which product features they support. A
 * SqlServerVersion comes from the static constants, from the one-byte form (FromByte and AsByte),
 * or from a live query through TryRead, which also fills in processor, platform and edition.
 * Equality, hashing, ordering and every comparison operator look only at the major and minor
 * numbers, so build, processor, platform and edition never affect them. IsFeatureSupported
 * compares against the constants through those operators, and a major of 0 marks an unknown
 * version in FromVersion, Name and IsFeatureSupported.
 */
using System;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// SQL Server edition, numbered as SERVERPROPERTY('EngineEdition') reports it.
    /// </summary>
    public enum SqlServerEditionType
    {
        /// <summary>
        /// TryRead turns any edition number that is not declared here into Unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>Personal or Desktop Engine (MSDE).</summary>
        Desktop = 1,
        Standard = 2,
        Enterprise = 3,
        Express = 4
    }

    /// <summary>
    /// The version of a SQL Server instance (8.0 = SQL Server 2000, 9.0 = 2005, 10.0 = 2008,
    /// 10.50 = 2008 R2, ...), with the processor, platform and edition it reported.
    /// </summary>
    [Serializable]
    public sealed class SqlServerVersion : IComparable<SqlServerVersion>, IEquatable<SqlServerVersion>
    {
        /// <summary>
        /// Because Equals compares only major and minor, any 0.0 version equals this instance.
        /// </summary>
        public static readonly SqlServerVersion Unknown = new SqlServerVersion(new Version(0, 0), string.Empty, string.Empty, SqlServerEditionType.Unknown);
        public static readonly SqlServerVersion SQL7 = new SqlServerVersion(new Version(7, 0));
        public static readonly SqlServerVersion SQL2000 = new SqlServerVersion(new Version(8, 0));
        public static readonly SqlServerVersion SQL2005 = new SqlServerVersion(new Version(9, 0));
        public static readonly SqlServerVersion SQL2008 = new SqlServerVersion(new Version(10, 0));
        public static readonly SqlServerVersion SQL2008R2 = new SqlServerVersion(new Version(10, 50));
        public static readonly SqlServerVersion SQL2012 = new SqlServerVersion(new Version(11, 0));

        private readonly Version version;
        private readonly string processor;
        private readonly string platform;
        private readonly SqlServerEditionType editionType;

        private SqlServerVersion(Version version)
            : this(version, string.Empty, string.Empty, SqlServerEditionType.Unknown)
        {
        }

        private SqlServerVersion(Version version, string processor, string platform, SqlServerEditionType editionType)
        {
            this.version = version;
            this.processor = processor ?? string.Empty;
            this.platform = platform ?? string.Empty;
            this.editionType = editionType;
        }

        public Version Version { get { return version; } }
        public int Major { get { return version.Major; } }
        public int Minor { get { return version.Minor; } }

        /// <summary>The processor text SQL Server reports, for example "X64" or "Intel X86".</summary>
        public string Processor { get { return processor; } }

        /// <summary>The operating system line of @@VERSION, for example "Windows NT 6.1 &lt;X64&gt; (Build 7601: Service Pack 1)".</summary>
        public string Platform { get { return platform; } }

        public SqlServerEditionType EditionType { get { return editionType; } }

        /// <summary>The product name, for example "SQL Server 2008 R2".</summary>
        public string Name
        {
            get
            {
                switch (Major)
                {
                    case 0: return "Unknown";
                    case 7: return "SQL Server 7.0";
                    case 8: return "SQL Server 2000";
                    case 9: return "SQL Server 2005";
                    // A minor of 50 or above means R2, so 10.50 gives "SQL Server 2008 R2" and
                    // 10.0 gives "SQL Server 2008".
                    case 10: return Minor >= 50 ? "SQL Server 2008 R2" : "SQL Server 2008";
                    case 11: return "SQL Server 2012";
                    case 12: return "SQL Server 2014";
                    case 13: return "SQL Server 2016";
                    case 14: return "SQL Server 2017";
                    case 15: return "SQL Server 2019";
                    case 16: return "SQL Server 2022";
                    // Majors not listed fall back to the two-part number; for example, major 17
                    // minor 0 gives "SQL Server 17.0".
                    default: return "SQL Server " + version.ToString(2);
                }
            }
        }

        /// <summary>Major * 10 + Minor / 10, the form the repository stores: 80, 90, 100, 105, 110.</summary>
        public byte AsByte()
        {
            // Integer division keeps only the tens digit of Minor, so 10.50 gives 105, 11.0 gives
            // 110 and 10.25 gives 102. Results above 255, such as 260 for major 26, are clamped to
            // 255.
            return (byte)Math.Min(255, Major * 10 + Minor / 10);
        }

        public static SqlServerVersion FromByte(byte value)
        {
            // Reverses AsByte, so 105 becomes 10.50 and 80 becomes 8.0. A minor that AsByte cut
            // short does not come back: 102 becomes 10.20.
            return value == 0 ? Unknown : FromVersion(new Version(value / 10, (value % 10) * 10));
        }

        public static SqlServerVersion FromVersion(Version version)
        {
            // A null version or one with major 0 maps to the shared Unknown instance.
            if (version == null || version.Major == 0)
            {
                return Unknown;
            }
            return new SqlServerVersion(version);
        }

        /// <summary>
        /// Reads version, processor, platform and edition from an open connection.
        /// </summary>
        public static bool TryRead(SqlConnection connection, out SqlServerVersion version)
        {
            // Unknown is assigned first, so the out value is set on every path that returns false.
            version = Unknown;
            try
            {
                string productVersion = null;
                string versionText = null;
                int engineEdition = 0;
                using (SqlCommand command = connection.CreateCommand())
                {
                    // One round trip fetches the numeric version, the free-text @@VERSION and the
                    // edition number; the casts turn the sql_variant results of SERVERPROPERTY
                    // into plain types.
                    command.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)), @@VERSION, CAST(SERVERPROPERTY('EngineEdition') AS INT)";
                    command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Each column is read null-safely: a missing value leaves null or 0,
                            // which later leads to the fallback below or to the Unknown edition.
                            productVersion = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0));
                            versionText = reader.IsDBNull(1) ? null : Convert.ToString(reader.GetValue(1));
                            engineEdition = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                        }
                    }
                }

                Version parsed;
                // When ProductVersion is missing or cannot be parsed, the version reported by the
                // connection itself is tried; the method returns false only when both fail.
                if (string.IsNullOrEmpty(productVersion) || !TryParseVersion(productVersion, out parsed))
                {
                    if (string.IsNullOrEmpty(connection.ServerVersion) || !TryParseVersion(connection.ServerVersion, out parsed))
                    {
                        return false;
                    }
                }

                string processor, platform;
                ParseVersionText(versionText, out processor, out platform);
                // For example, engine edition 3 becomes Enterprise, while 0 or any number not
                // declared in SqlServerEditionType becomes Unknown.
                SqlServerEditionType edition = Enum.IsDefined(typeof(SqlServerEditionType), engineEdition)
                                                   ? (SqlServerEditionType)engineEdition
                                                   : SqlServerEditionType.Unknown;
                version = new SqlServerVersion(parsed, processor, platform, edition);
                return true;
            }
            catch (Exception e)
            {
                // Any exception thrown while querying or parsing is logged at debug level and
                // reported as false, with Unknown in version.
                Logger.Debug("Could not read the SQL Server version: " + e.Message);
                return false;
            }
        }

        /// <summary>Connects to master on the named instance and reads its version.</summary>
        public static bool TryRead(string sqlServerName, SqlServerAuthToken authToken, out SqlServerVersion version)
        {
            version = Unknown;
            try
            {
                // Connects to master with the given credentials, and the connection is disposed
                // before the method returns; a failure to open is caught below.
                using (SqlConnection connection = SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"), authToken)))
                {
                    return TryRead(connection, out version);
                }
            }
            catch (Exception e)
            {
                Logger.Debug(string.Format("Could not read the version of {0}: {1}", sqlServerName, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Whether a product feature can be used with this SQL Server version. Features that do not
        /// depend on SQL Server are supported by every known version.
        /// </summary>
        public static bool IsFeatureSupported(ProductFeature feature, SqlServerVersion version)
        {
            // A null or Unknown version supports nothing, not even the features handled by the
            // default branch.
            if (version == null || version.Major == 0)
            {
                return false;
            }
            switch (feature)
            {
                case ProductFeature.SharedManagement:
                case ProductFeature.InstantRestore:
                    // This goes through the operators below, so only major and minor matter: 9.0
                    // and later pass.
                    return version >= SQL2005;
                case ProductFeature.CrossBlade:
                    return version >= SQL2000;
                default:
                    // Every other feature needs 7.0 or later, which every named constant except
                    // Unknown meets.
                    return version >= SQL7;
            }
        }

        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            // For example, "10.50.2500.0" gives 10.50.2500, and any fourth part is dropped.
            string[] parts = text.Trim().Split('.');
            int major, minor = 0, build = 0;
            if (parts.Length == 0 || !int.TryParse(parts[0], out major))
            {
                return false;
            }
            // A minor or build part that is not a number becomes 0, because TryParse sets its
            // output to 0 on failure, so "11.x" gives 11.0.0. Only an unparsable major makes the
            // result false.
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            if (parts.Length > 2) int.TryParse(parts[2], out build);
            version = new Version(major, minor, build);
            return true;
        }

        /// <summary>
        /// @@VERSION reads "Microsoft SQL Server 2008 R2 (SP1) - 10.50.2500.0 (X64) ... on Windows
        /// NT 6.1 &lt;X64&gt; (...)": the parenthesis after the version number holds the
        /// processor, the text after the last " on " the platform.
        /// </summary>
        private static void ParseVersionText(string text, out string processor, out string platform)
        {
            processor = string.Empty;
            platform = string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The processor is looked for in the first line only, while the platform search below
            // runs over the whole text.
            string firstLine = text.Split('\n')[0];
            int dash = firstLine.IndexOf(" - ", StringComparison.Ordinal);
            // Starting after " - " skips a parenthesis in the product name such as "(SP1)";
            // without a dash, the first parenthesis of the line is used.
            int open = firstLine.IndexOf('(', dash < 0 ? 0 : dash);
            int close = open < 0 ? -1 : firstLine.IndexOf(')', open);
            if (open >= 0 && close > open)
            {
                processor = firstLine.Substring(open + 1, close - open - 1).Trim();
            }
            // LastIndexOf picks the final " on ", so earlier occurrences do not cut the platform
            // short; adding 4 skips the separator itself.
            int on = text.LastIndexOf(" on ", StringComparison.Ordinal);
            if (on >= 0)
            {
                platform = text.Substring(on + 4).Trim();
            }
        }

        public int CompareTo(SqlServerVersion other)
        {
            // Two-part versions are built so that build numbers never affect the order; any
            // instance sorts after null.
            return ReferenceEquals(other, null) ? 1 : new Version(Major, Minor).CompareTo(new Version(other.Major, other.Minor));
        }

        public bool Equals(SqlServerVersion other)
        {
            // Consistent with CompareTo: versions that differ only in build, processor, platform
            // or edition are equal.
            return !ReferenceEquals(other, null) && Major == other.Major && Minor == other.Minor;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SqlServerVersion);
        }

        public override int GetHashCode()
        {
            // Hashes the same two numbers that Equals compares, so equal versions get equal
            // hashes.
            return ArgumentHelper.GetHashCode(Major, Minor);
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, version);
        }

        public static bool operator ==(SqlServerVersion a, SqlServerVersion b)
        {
            // Two nulls are equal, and a null never equals a non-null version.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(SqlServerVersion a, SqlServerVersion b)
        {
            return !(a == b);
        }

        public static bool operator >=(SqlServerVersion a, SqlServerVersion b)
        {
            return Compare(a, b) >= 0;
        }

        public static bool operator <=(SqlServerVersion a, SqlServerVersion b)
        {
            return Compare(a, b) <= 0;
        }

        public static bool operator >(SqlServerVersion a, SqlServerVersion b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <(SqlServerVersion a, SqlServerVersion b)
        {
            return Compare(a, b) < 0;
        }

        private static int Compare(SqlServerVersion a, SqlServerVersion b)
        {
            // Null sorts before every non-null version, so null >= SQL7 is false and null <= SQL7
            // is true.
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null) ? 0 : -1;
            return a.CompareTo(b);
        }
    }
}
