/*
 * Checks, converts and issues license keys through the BBSLic type. Every check loads a key string
 * into a disposable BBSLic, screens the load result with IsBBSLicErrOK and then reads flags such
 * as trial, permanent, enterprise and days left. The overloads of IsLicenseValid and
 * IsLicenseTrial delegate to a single fullest overload and discard the outputs they do not need.
 * Issued keys are made with product ID 1300, the major.minor of the executing assembly and
 * GetPasswordHash.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BBS.License;

namespace Melretro.SQLsafe.Shared.Licensing
{
    public static class LicenseHelper
    {
        /// <summary>
        /// The product ID separates the two editions; a key with any other ID is rejected by
        /// IsLicenseValid.
        /// </summary>
        private const short LicensedEditionProductId = 1300;
        private const short FreeEditionProductId = 1301;

        /// <summary>
        /// Validity here ignores expiry: an expired key still returns true with isExpired set, so
        /// callers that care use IsLicenseValidAndNotExpired or the threshold check.
        /// </summary>
        public static bool IsLicenseValid( string serverInstance, string licenseKey, out bool isTrial, out bool isPermanent, out int daysToExpiration, out bool isExpired, out bool isFreeEdition )
        {
            isTrial = false;
            isPermanent = false;
            // Int32.MinValue is what callers see in daysToExpiration on every path that returns
            // false.
            daysToExpiration = Int32.MinValue;
            isExpired = false;
            isFreeEdition = false;

            using ( BBSLic lic = new BBSLic() )
            {                
                //Load the license key
                LicErr err = lic.LoadKeyString( licenseKey );
                // A load error rejects the key unless IsBBSLicErrOK lets it through.
                if ( !IsBBSLicErrOK( err, lic ) )
                    return false;

                // The free edition skips the server check and reports itself as permanent and
                // never expiring, so the threshold check below always accepts it.
                if ( lic.ProductID == FreeEditionProductId )
                {
                    isTrial = false;
                    isPermanent = true;
                    daysToExpiration = int.MaxValue;
                    isExpired = false;
                    isFreeEdition = true;

                    return true;
                }
                else if ( lic.ProductID != LicensedEditionProductId )
                {
                    return false;
                }

                //If the check hash fails (i.e. its not for this machine AND it is not enterprise, then fail the license validation
                if ( !lic.CheckScopeHash( serverInstance ) && ( !lic.IsEnterprise ) )  
                    return false;

                // Reached only for the licensed edition whose scope hash matches serverInstance or
                // which is enterprise.
                isTrial = lic.IsTrial;
                isPermanent = lic.IsPermanent;
                
                if ( lic.IsPermanent )
                {
                    // Int32.MaxValue makes a permanent key pass any day-count threshold.
                    daysToExpiration = Int32.MaxValue;
                }
                else
                {
                    daysToExpiration = lic.DaysToExpiration;
                }
                isExpired = lic.IsExpired;

            }

            return true;
        }

        /// <summary>
        /// Simply checks to see if the license is valid regardless of expiration
        /// </summary>
        public static bool IsLicenseValid( string serverInstance, string licenseKey )
        {
            bool isTrial, isPermanent, isExpired, isFreeEdition;
            int daysToExpiration;

            return IsLicenseValid( serverInstance, licenseKey, out isTrial, out isPermanent, out daysToExpiration, out isExpired, out isFreeEdition );
        }

        public static bool IsLicenseValidAndNotExpired( string serverInstance, string licenseKey )
        {
            bool isTrial, isPermanent, isFreeEdition;
            int daysToExpiration;
            bool isExpired;

            return ( IsLicenseValid( serverInstance, licenseKey, out isTrial, out isPermanent, out daysToExpiration, out isExpired, out isFreeEdition ) && !isExpired );
        }

        /// <summary>
        /// Example: with a threshold of 30, a non-permanent key with 30 days left is rejected, and
        /// so is one with 31 days left if it is a trial; a valid permanent non-trial key is
        /// accepted.
        /// </summary>
        public static bool IsLicenseValidAndNotAlmostExpired( string serverInstance, string licenseKey, int expirationThreashold )
        {
            bool isTrial, isPermanent, isExpired, isFreeEdition;
            int daysToExpiration;

            if ( IsLicenseValid( serverInstance, licenseKey, out isTrial, out isPermanent, out daysToExpiration, out isExpired, out isFreeEdition ) )
            {
                if ( !isPermanent && daysToExpiration <= expirationThreashold )
                    return false;

                if ( isTrial || isExpired )
                    return false;

                return true;
            }

            return false;
        }


        /// <summary>
        /// Builds a new key from an old license, carrying over its trial, permanent, expiry,
        /// enterprise and server data.
        /// </summary>
        public static string ConvertPreAnankeLicense( Compatibility.PreAnankeLicense preAnankeLicense )
        {
            if ( preAnankeLicense == null )
                throw new ArgumentNullException( "preAnankeLicense" );

            using ( BBSLic lic = new BBSLic() )
            {
                lic.ProductID = LicensedEditionProductId;
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                // Only major and minor are kept, so builds within one minor version share the same
                // product version.
                Version prodVer = new Version( ver.Major, ver.Minor );
                lic.ProductVersion = prodVer;

                if ( preAnankeLicense.IsTrialLicense() )
                    lic.IsTrial = true;

                if ( preAnankeLicense.IsPermanentLicense() )
                    lic.MakePermanent();
                else
                {
                    DateTime exp = preAnankeLicense.Product.ExpirationDate;
                    // A non-permanent expiry later than this fixed cap is clamped to it.
                    var maxSafeVer4Expiration = new DateTime( 2017, 11, 5 );
                    if ( exp > maxSafeVer4Expiration )
                        exp = maxSafeVer4Expiration;

                    lic.SetExpirationDate( (uint)exp.Year, (uint)exp.Month, (uint)exp.Day );
                }

                // An enterprise key gets no scope hash, which is why IsLicenseValid lets
                // enterprise keys pass the server check.
                if ( preAnankeLicense.IsEnterprise )
                    lic.MakeEnterprise();
                else
                    lic.SetScopeHash( preAnankeLicense.Server );

                string licenseKey = lic.GetKeyString( GetPasswordHash() );
                return licenseKey;
            }
        }

        public static string CreateTrialLicense( string serverInstance )
        {
            using ( BBSLic lic = new BBSLic() )
            {
                // The trial runs 14 days from the current local date; only its date part is
                // stored.
                DateTime exp = DateTime.Now.AddDays( 14 );

                lic.IsTrial = true;
                lic.SetExpirationDate( (uint)exp.Year, (uint)exp.Month, (uint)exp.Day );
                // The key is tied to this server instance through its scope hash.
                lic.SetScopeHash( serverInstance );

                lic.ProductID = LicensedEditionProductId;
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                Version prodVer = new Version( ver.Major, ver.Minor );
                lic.ProductVersion = prodVer;

                string licenseKey = lic.GetKeyString( GetPasswordHash() );
                return licenseKey;
            }
        }

        public static bool IsLicenseTrial( string licenseKey )
        {
            int daysToExpiration;
            return IsLicenseTrial( licenseKey, out daysToExpiration );
        }

        public static bool IsLicenseTrial( string licenseKey, out int daysToExpiration )
        {
            bool isExpired;
            return IsLicenseTrial( licenseKey, out daysToExpiration, out isExpired );
        }

        /// <summary>
        /// Unlike IsLicenseValid, a key that fails to load throws SQLsafeException instead of
        /// returning false.
        /// </summary>
        public static bool IsLicenseTrial( string licenseKey, out int daysToExpiration, out bool isExpired )
        {
            using ( BBS.License.BBSLic lic = new BBS.License.BBSLic() )
            {
                LicErr err = lic.LoadKeyString( licenseKey );
                if ( !IsBBSLicErrOK( err, lic ) )
                {
                    throw new SQLsafeException( "License is invalid or expired." );
                }

                // Both outputs are set before the trial test, so they are filled even when the
                // method returns false.
                daysToExpiration = lic.DaysToExpiration;
                isExpired = lic.IsExpired;

                if ( lic.IsTrial )
                {
                    daysToExpiration = lic.DaysToExpiration;
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Loads the same way as IsLicenseTrial and also throws on a load failure; it returns true
        /// when the key is not permanent.
        /// </summary>
        public static bool IsLicenseNotPermanent( string licenseKey, out int daysToExpiration, out bool isExpired )
        {
            using ( BBS.License.BBSLic lic = new BBS.License.BBSLic() )
            {
                LicErr err = lic.LoadKeyString( licenseKey );
                if ( !IsBBSLicErrOK( err, lic ) )
                {
                    throw new SQLsafeException( "License is invalid or expired." );
                }

                daysToExpiration = lic.DaysToExpiration;
                isExpired = lic.IsExpired;

                if ( !lic.IsPermanent )
                {
                    daysToExpiration = lic.DaysToExpiration;
                    return true;
                }
                else
                    return false;
            }
        }


        public static byte[] GetPasswordHash()
        {
            return GetPasswordHashInternal();
        }
        
        private static byte[] GetPasswordHashInternal()
        {
            Process thisProc = Process.GetCurrentProcess();
            // The hash input is the machine name followed by the process id, e.g. "HOST" and 1234
            // give "HOST1234".
            string s = thisProc.MachineName + thisProc.Id;
            return BBSLic.GetHash( s );
        }

        /// <summary>
        /// Returns true for LicErr.OK; of all other errors, only verExpired on a permanent key is
        /// accepted, and everything else returns false.
        /// </summary>
        public static bool IsBBSLicErrOK( LicErr err, BBSLic lic )
        {
            //Return false if lic error is anything but OK
            if ( err != LicErr.OK )
            {
                //In the case of a backup, we can accept if the
                //license is for a permanent license but the current version is out of date.
                if ( err == LicErr.verExpired && lic.IsPermanent )
                    return true;

                return false;
            }

            //otherwise its ok
            return true;
        }

    }
}
