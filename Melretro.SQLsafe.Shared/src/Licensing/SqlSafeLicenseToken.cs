using BBS.License;
using System;
using System.Diagnostics;
using System.Reflection;

namespace Melretro.SQLsafe.Shared.Licensing {
    /// <summary>
    /// Container class for license information used by the SQLsafe product family. Please see <see cref="LicenseHelper"/> for details
    /// on how license keys are checked.
    /// </summary>
    /// <remarks>
    /// This class is immutable to ensure thread safety and should not be thought of as an implementation
    /// of the <i>Value Object</i> pattern, though it does share concepts with <i>Value Objects</i>. Use the
    /// <see cref="GetToken(String, String)"/> method to parse licenses scoped to an instance name and
    /// the <see cref="GetToken(String)"/> method to parse licenses without a scope.
    /// </remarks>
    public sealed class SqlSafeLicenseToken {
        private SQLsafeProductType type;
        private bool enterprise;
        private bool production;
        private bool permanent;
        private DateTime expiration;
        private string scope;
        private Version version;
        private DateTime creationDate;
        private bool fromScope;
        private string encoded;

        //this is used by the static factory method to set the other properties... it is not intended to be
        //used anywhere else
        private SqlSafeLicenseToken() {
            this.enterprise = false;
            this.production = false;
            this.permanent = false;
            this.expiration = DateTime.Now;
            this.scope = "Unknown";
            this.version = SQLsafeVersion.Current;
            // Both dates come from one read of the clock, so Empty expires the moment it is built
            // and soon reports negative days.
            this.creationDate = this.expiration;
            this.fromScope = false;
            this.encoded = string.Empty;
        }
        /// <summary>
        /// The instance name to be used for <i>enterprise licensing</i>
        /// </summary>
        public static string EnterpriseInstance = "SQLsafe_Enterprise";
        /// <summary>
        /// The <see cref="SqlSafeLicenseToken"/> instance that represents an unknown or unset license. Comparing license tokens to this 
        /// static instance is a good way to determine if objects are truly <see cref="Empty"/> and should be assigned licenses.
        /// </summary>
        public static readonly SqlSafeLicenseToken Empty = new SqlSafeLicenseToken();

        /// <summary>
        /// the product type for the associated license
        /// </summary>
        public SQLsafeProductType ProductType {
            get {
                return this.type;
            }
        }
        /// <summary>
        /// A boolean value that is <see langword="true"/> if the associated license represents any kind of enterprise license.
        /// </summary>
        public bool IsEnterprise {
            get {
                return this.enterprise;
            }
        }
        /// <summary>
        /// A boolean value that is <see langword="true"/> if the associated license is a production license
        /// </summary>
        public bool IsProduction {
            get {
                return this.production;
            }
        }
        /// <summary>
        /// A boolean value that is <see langword="true"/> if the associated license is a trial license
        /// </summary>
        public bool IsTrial {
            get {
                return !this.production;
            }
        }
        /// <summary>
        /// A boolean value that is <see langword="true"/> if the associated license is a permanent license
        /// </summary>
        public bool IsPermanent {
            get {
                // Also requires production, so the permanent flag on a trial never shows here.
                return this.permanent && this.production;
            }
        }
        /// <summary>
        /// A boolean value that represents the expired state. If the license is an <see cref="IsObsolete"/> type,
        /// this method always returns false. For generally expiring licenses, see <see cref="IsValid"/> and <see cref="IsSupportedByConsole"/>
        /// for more information that <i>could</i> render this license unsuitable for some things.
        /// </summary>
        public bool IsExpired {
            get {
                // Free tokens are never reported as expired, whatever their date.
                return !this.IsObsolete && this.DaysToExpiration < 0;
            }
        }

        /// <summary>
        /// A boolean value that represents the obsolete state. If this value is true the license is not supported
        /// by any product components.
        /// </summary>
        public bool IsObsolete {
            get {
                return this.type == SQLsafeProductType.Free;
            }
        }
        /// <summary>
        /// A boolean value that is <see langword="true"/> if the license appears valid. This test is not for expiration or activation. 
        /// For more details on valid vs supported see <see cref="IsSupportedByConsole"/> and 
        /// <see cref="IsSupportedByPolicies"/>.
        /// </summary>
        public bool IsValid {
            get {
                try {
                    // The product type is cast straight from the key's ProductID, so it can hold a
                    // value outside the enum. Such tokens are reported as not valid.
                    if (!Enum.IsDefined(typeof(SQLsafeProductType), this.type)) {
                        return false;
                    }
                    // A non-enterprise key is valid only when its scope hash matched the instance
                    // name passed to GetToken. Enterprise keys are valid for any scope.
                    if (this.fromScope || this.enterprise) {
                        return true;
                    }
                    return false;
                } catch (Exception) {
                    return false;
                }
            }
        }
        /// <summary>
        /// A boolean value that is <see langword="true"/> if the associated license is <i>supported</i> by the 
        /// SQLsafe Management Console. This value does not guarantee activation or expiration state so you should
        /// always check those values before using this one.
        /// </summary>
        public bool IsSupportedByConsole {
            get {
                return !this.IsExpired && this.type == SQLsafeProductType.Enterprise;
            }
        }

        /// <summary>
        /// A boolean value that is <see langword="true"/> if the associated license is <i>supported</i> by the 
        /// SQLsafe Server Policies. This value does not guarantee activation or expiration state so you should
        /// always check those values before using this one.
        /// </summary>
        public bool IsSupportedByPolicies {
            get {
                return this.type == SQLsafeProductType.Enterprise;
            }
        }
        /// <summary>
        /// The expiration date in the current time zone.
        /// </summary>
        public DateTime ExpirationDate {
            get {
                return this.expiration;
            }
        }

        /// <summary>
        /// A count of the days until expiration. If the license is expired this will return a negative number.
        /// </summary>
        public int DaysToExpiration {
            get {
                // Math.Floor rounds toward negative infinity. Half a day left gives 0, but half a
                // day past gives -1, so IsExpired turns true as soon as the expiration moment
                // passes.
                return (int)Math.Floor(this.expiration.Subtract(DateTime.Now).TotalDays);
            }
        }
        /// <summary>
        /// The license scope (e.g. the SQL instance name). If this is an enterprise license then the scope is "Enterprise".
        /// </summary>
        public string Scope {
            get {
                return this.scope;
            }
        }
        /// <summary>
        /// The version that this license was built for.
        /// </summary>
        public Version Version {
            get {
                return this.version;
            }
        }
        /// <summary>
        /// The date the license was created.
        /// </summary>
        public DateTime CreatedDate {
            get {
                return this.creationDate;
            }
        }

        /// <summary>
        /// The full key string for this license. This is the string you should store and persist.
        /// </summary>
        public string Key {
            get {
                return this.encoded;
            }
        }

        /// <summary>
        /// The instance name the license applies to. Enterprise licenses use <see cref="SqlSafeLicenseToken.EnterpriseInstance"/>.
        /// </summary>
        public string InstanceName {
            get {
                if (!this.enterprise) {
                    return this.scope;
                }
                // Enterprise tokens report the shared enterprise instance name rather than their
                // "Enterprise" scope.
                return EnterpriseInstance;
            }
        }


        /// <summary>
        /// Parses the input string and produces a valid license token from it, using an empty scope.
        /// Note that enterprise licenses can be used for any scope.
        /// </summary>
        /// <param name="licenseKey">The license string that must be parsed</param>
        /// <returns>An immutable license token instance; never null</returns>
        /// <exception cref="SQLsafeException">License is invalid or expired</exception>
        public static SqlSafeLicenseToken GetToken(string licenseKey) {
            return SqlSafeLicenseToken.GetToken(licenseKey, string.Empty);
        }
        /// <summary>
        /// Parses the input string and produces a valid license token from it, scoped by instance name.
        /// Note that enterprise licenses can be used for any scope.
        /// </summary>
        /// <param name="licenseKey">The license string that must be parsed</param>
        /// <param name="instanceName">Instance name to use for scope</param>
        /// <returns>An immutable license token instance; never null</returns>
        /// <exception cref="SQLsafeException">License is invalid or expired</exception>
        public static SqlSafeLicenseToken GetToken(string licenseKey, string instanceName) {
            // The license object is disposed on every path, including when the exceptions below
            // are thrown.
            using (BBSLic lic = new BBS.License.BBSLic()) {
                    LicErr licenseError = lic.LoadKeyString(licenseKey);
                    if (!LicenseHelper.IsBBSLicErrOK(licenseError, lic)) {
                        throw new SQLsafeException("License is invalid or expired.");
                    }

                    // Rejected before a token is built, so no token is ever both trial and
                    // permanent.
                    if (lic.IsPermanent && lic.IsTrial) {
                        throw new SQLsafeException("License is a permanent trial license, which is not valid.");
                    }

                    SqlSafeLicenseToken token = new SqlSafeLicenseToken();
                    // Any short ProductID is accepted here; IsValid is what screens out values
                    // that are not enum members.
                    token.type = (SQLsafeProductType)lic.ProductID;
                    token.production = !lic.IsTrial;
                    token.expiration = lic.ExpirationDate;
                    token.permanent = lic.IsPermanent;
                    token.enterprise = lic.IsEnterprise;
                    // The scope hash is checked even for enterprise keys. The scope chosen below
                    // still prefers "Enterprise" over the instance name.
                    token.fromScope = lic.CheckScopeHash(instanceName);
                    if (token.enterprise) {
                        token.scope = "Enterprise";
                    } else if (token.fromScope) {
                        token.scope = instanceName;
                    } else {
                        token.scope = "Unknown";
                    }
                    token.version = lic.ProductVersion;
                    token.creationDate = lic.CreationDate;
                    // Keeps the caller's string unchanged, so Key returns exactly what was parsed.
                    token.encoded = licenseKey;
                    return token;
                }
        }
        /// <summary>
        /// A boolean value that is <see langword="true"/> if the associated license can be legitimately used 
        /// and is not <b>almost</b> expired. 
        /// </summary>
        /// <param name="inDays">the number of <i>days</i> that defines <b>almost</b> expired</param>
        public bool IsValidAndNotAlmostExpired(int inDays) {
            if (IsValid) {
                // Permanence only skips the days check. For example, with inDays 30 and 30 days
                // left, a non-permanent license already counts as almost expired.
                if (!this.permanent && DaysToExpiration <= inDays) {
                    return false;
                }
                if (!this.production) {
                    return false;
                }
                if (IsObsolete) {
                    return false;
                }
                return !IsExpired;
            } else {
                return false;
            }
        }

        /// <summary>
        /// A boolean value that is <see langword="true"/> if the license represented by this token is "less" than
        /// the token in the method parameter. Less means that the license is not as good as the other... e.g. an expired
        /// license is inferior to a valid license, a trial license is inferior to a license with no checks. 
        /// Note that <i>valid</i> and <i>invalid</i> are out of the question here because the main purpose of this method is
        /// to provide a consistent way to order licenses so they can be increased in value or provided to the user as upgrade options.
        /// </summary>
        /// <param name="license">The license to test</param>
        /// <returns>true if this license is inferior; false otherwise or if <paramref name="license"/> is null</returns>
        public bool IsInferiorTo(SqlSafeLicenseToken license) {
            if (license == null) {
                return false;
            }
            //obsolete licenses are ALWAYS inferior to valid ones
            if (this.type == SQLsafeProductType.Free) {
                // When both tokens are Free, neither is inferior.
                return license.type != SQLsafeProductType.Free;
            }
            //given the above, we know that we are not obsolete
            //expired licenses are inferior to valid ones
            if (this.IsExpired) {
                // When both tokens are expired, neither is inferior, whatever their types.
                return !license.IsExpired;
            }
            //given the above we know that we are not expired
            //if they are expired, we are better than they are
            if (license.IsExpired) {
                return false;
            }
            //given the above, we know neither is obsolete and neither is expired
            if (this.type == license.type) {
                //permanent licenses are always better than non-permanent
                if (this.permanent) {
                    // A permanent license loses only when it is non-enterprise and the other is
                    // permanent and enterprise. Two permanent tokens with the same enterprise flag
                    // are not inferior to each other.
                    return !this.enterprise && license.permanent && license.enterprise;
                }
                if (license.permanent) {
                    return true;
                }
                //production is better than trial
                if (this.production == license.production) {
                    //if they are the same, the one with the later expiration wins
                    return this.expiration < license.expiration;
                }
                // A trial license is inferior to a production license of the same type.
                return !this.production;
            }
            // Types differ here and this token is never Free, since Free returned earlier. Only an
            // Enterprise token outranks this one.
            switch (license.type) {
                case SQLsafeProductType.Enterprise:
                    return true;
                case SQLsafeProductType.Free:
                    return false;
                case SQLsafeProductType.Lite:
                    return this.type == SQLsafeProductType.Free;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Changes the product type any gets the associated token. <b>Warning!!</b> You can use this to "fake" license types
        /// however doing so will invalidate the license key! You should <i>only</i> use this method for testing and development,
        /// and even not do that unless you really know what you are doing.
        /// </summary>
        /// <param name="newProductType">the product type to assign</param>
        /// <param name="instanceName">the instance name to use for scope validation</param>
        /// <returns>A new token instance with the desired property change</returns>
        public SqlSafeLicenseToken ChangeProductType(SQLsafeProductType newProductType, string instanceName) {
            using (BBSLic lic = new BBS.License.BBSLic()) {
                lic.LoadKeyString(this.encoded);
                lic.ProductID = (short) newProductType;
                Version assemblyvers = Assembly.GetExecutingAssembly().GetName().Version;
                // Only major and minor are carried into the license version; build and revision
                // are dropped.
                Version copy = new Version(assemblyvers.Major, assemblyvers.Minor);
                lic.ProductVersion=copy;
                // The changed key is parsed again, so the returned token reflects the new
                // encoding, the product type and the scope check for instanceName.
                return SqlSafeLicenseToken.GetToken(lic.GetKeyString(GetHash()), instanceName);
            }
        }

        /// <summary>
        /// Create a trial license, expiring at the end of January 31, 2012, for the specified instance and product type
        /// </summary>
        /// <param name="instanceName">The name of the instance that will be licensing the new token</param>
        /// <param name="productType">the product type</param>
        /// <returns>a valid license key string</returns>
        public static string CreateTrialLicense(string instanceName, SQLsafeProductType productType) {
            using (BBSLic lic = new BBS.License.BBSLic()) {
                DateTime expiration = new DateTime(2012, 1, 31, 23, 59, 59);
                lic.IsTrial = true;
                // Only year, month and day reach the license; the time of day in the DateTime
                // above is not passed on.
                lic.SetExpirationDate((uint)expiration.Year,(uint)expiration.Month, (uint) expiration.Day);
                lic.SetScopeHash(instanceName);
                lic.ProductID = (short) productType;
                Version assemblyvers = Assembly.GetExecutingAssembly().GetName().Version;
                // Only major and minor are carried into the license version; build and revision
                // are dropped.
                Version copy = new Version(assemblyvers.Major, assemblyvers.Minor);
                lic.ProductVersion = copy;
                return lic.GetKeyString(GetHash());
            }
        }
        /// <summary>
        /// Gets the hash code that is used as an extra security method for license keys. Uses <see cref="Process.MachineName"/>
        /// and <see cref="Process.Id"/> with <see cref="BBSLic.GetHash(string)"/> to generate a hash.
        /// </summary>
        private static byte[] GetHash() {
            Process process = Process.GetCurrentProcess();
            // The process id is part of the input, so the hash differs from one process to another
            // on the same machine.
            string s = process.MachineName + process.Id;
            return BBSLic.GetHash(s);
        }
        /// <summary>
        /// Summary information about the license
        /// </summary>
        /// <returns>A string describing the license</returns>
        public override string ToString() {
            // No equality operator is defined in this class, so only the shared Empty instance
            // itself prints "N/A".
            if (this == SqlSafeLicenseToken.Empty) {
                return "N/A";
            }
            // Validity is checked before type, so an invalid token never shows edition text.
            if (!this.IsValid) {
                return "Invalid License";
            }
            string exp = this.IsExpired ? "expired" : "expires";

            switch (this.type) {
                case SQLsafeProductType.Free:
                    return "Free Edition (No Management Console support)";
                    
                case SQLsafeProductType.Lite:
                    return "Lite Edition (No Management Console support)";
                    
                case SQLsafeProductType.Enterprise:
                    if (this.IsTrial) {
                        return String.Format("{0} Edition Trial ({1} {2})", this.type, exp, this.expiration.ToShortDateString());
                    } else if (!this.IsPermanent) {
                        return String.Format("{0} Edition ({1} {2})", this.type, exp, this.expiration.ToShortDateString());
                    } else {
                        return String.Format("{0} Edition (no expiration date)", this.type);
                    }
                    
                default:
                    break;
            }
            return "N/A";

        }
        /// <summary>
        /// Returns a description without the license type information. Used for setup.exe and other instances when
        /// the text is used in context of the product methods.
        /// </summary>
        /// <returns>String information about license state</returns>
        public string ToString2() {
            // No equality operator is defined in this class, so only the shared Empty instance
            // itself prints "N/A".
            if (this == SqlSafeLicenseToken.Empty) {
                return "N/A";
            }
            if (!this.IsValid) {
                return "Invalid license";
            }
            string exp = this.IsExpired ? "expired" : "expires";

            switch (this.type) {
                case SQLsafeProductType.Free:
                    return "(No Management Console support)";
                    
                case SQLsafeProductType.Lite:
                    return "(No Management Console support)";

                case SQLsafeProductType.Enterprise:
                    if (this.IsTrial) {
                        return String.Format("Trial license ({0} {1})", exp, this.expiration.ToShortDateString());
                    } else if (!this.IsPermanent) {
                        return String.Format("Production license ({0} {1})", exp, this.expiration.ToShortDateString());
                    } else {
                        return String.Format("Production license (never expires)", this.type);
                    }
                default:
                    break;
            }
            return "N/A";
        }
    }
}
