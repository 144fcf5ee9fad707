using System;
using System.Text;

namespace Melretro.SQLsafe.Shared.Compatibility
{
    /// <summary>
    /// A license object used in and prior to SQLsafe 1.3.x
    /// </summary>
    public sealed class PreAnankeLicense
    {
        private string m_server;
        private PreAnankeProduct m_product;
        private string m_key;
        private string m_productString;
        private readonly bool m_isEnterprise;

        /// <summary>
        /// The server this license was created for.  License will be valid only
        /// for that particular server.  Server names will be comparred to verify
        /// that the license is a valid license.
        /// </summary>
        public string Server
        {
            get { return m_server; }
        }

        /// <summary>
        /// The product this license was created for.  License will be valid only
        /// for specific product.  Product types will be compared to verify that
        /// the license is a valid license.
        /// </summary>
        public PreAnankeProduct Product
        {
            get { return m_product; }
        }

        /// <summary>
        /// True if the license is enterprise, false otherwise
        /// </summary>
        public bool IsEnterprise
        {
            get { return m_isEnterprise; }
        }

        /// <summary>
        /// Initializes a license from a license string.
        /// </summary>
        /// <param name="licenseKey">The license key to install.</param>
        public PreAnankeLicense( string licenseKey )
        {
            ParseLicense( licenseKey );
            // Enterprise is set only by this constructor. The three-argument constructor leaves it
            // false, so those licenses must name plain SQLsafe to pass IsValid. The name
            // comparison ignores case.
            if ( this.m_product.GetProductName() != null && String.Compare( this.m_product.GetProductName(), "SQLsafe_Enterprise", true ) == 0 )
                m_isEnterprise = true;
        }

        /// <summary>
        /// Initializes the license object for a given server, product type, and key.
        /// </summary>
        /// <param name="server">The server to license.</param>
        /// <param name="product">The product to license.</param>
        /// <param name="key">The key that unlocks the license.</param>
        public PreAnankeLicense( string server, string product, string key )
        {
            m_server = server;
            m_productString = product;
            m_product = new PreAnankeProduct( product );
            m_key = key;
        }

        /// <summary>
        /// Determines if a license is valid.
        /// </summary>
        public bool IsValid()
        {
            // Non-enterprise licenses pass only when the product name is "SQLsafe", ignoring case.
            // Enterprise licenses skip the name check but still need a matching key and an
            // unexpired date.
            if ( !m_isEnterprise )
            {
                if ( m_product.GetProductName() == null || String.Compare( m_product.GetProductName(), "SQLsafe", true ) != 0 )
                {
                    //Enterprise licenses can manage SQLsafe
                    return false;
                }
            }
            // Genereate a *new* key and check it against the current key.
            string key = Generate( m_server, m_productString );

            // The server name and product name must match the license and license must not be expired.
            if ( key.Equals( m_key ) && ( !m_product.HasExpired() ) )
                return true;

            return false;
        }

        /// <summary>
        /// Checks to see if this license is for a trial installation of SQLsafe.
        /// </summary>
        /// <returns>Returns true if this license is for a trial installation of SQLsafe, otherwise returns false.</returns>
        public bool IsTrialLicense()
        {
            // TimeSpan.Days truncates toward zero, so 14 days and 23 hours left counts as 14 and
            // reads as a trial. An expired license gives zero or less and also reads as a trial.
            if ( ( m_product.ExpirationDate - DateTime.Now ).Days <= 14 )
                // Since trial licenses expire after 14 days, the total number of days is our indicator.
                return true;

            return false;
        }

        /// <summary>
        /// Checks to see if this license is permanent.
        /// </summary>
        /// <returns>Returns true if this license expires in the year 2999, otherwise returns false.</returns>
        public bool IsPermanentLicense()
        {
            if ( m_product.ExpirationDate.Year == 2999 )
                // Permanent licenses expire on 12-31-2999 (to give us 999 years of "permanent" gravy)
                return true;

            return false;
        }

        #region Parse/Generate

        /// <summary>
        /// Parses out the information from the license string.
        /// </summary>
        /// <param name="gOptions">The options.</param>
        private void ParseLicense( string gOptions )
        {
            // Attempt to decode the license server.
            try
            {
                // Expected form is "a=server&b=product&c=key". With no '&', IndexOf returns -1,
                // Substring throws, and the error is reported as a parse failure. A segment with
                // no '=' is kept whole, because -1 + 1 is 0.
                m_server = gOptions.Substring( 0, gOptions.IndexOf( "&" ) );
                m_server = m_server.Substring( m_server.IndexOf( "=" ) + 1 );
            }
            catch ( Exception ex )
            {
                throw new SQLsafeException( "Error parsing license string for server.", ex );
            }

            // Attempt to decode the license product name.
            string tempString;
            try
            {
                // Example: "s=SRV&p=SQLsafe.a.yyyyMMdd.b&k=XYZ" gives server "SRV", product
                // "SQLsafe.a.yyyyMMdd.b" and key "XYZ".
                tempString = gOptions.Substring( gOptions.IndexOf( "&" ) + 1 );
                m_productString = tempString.Substring( 0, tempString.IndexOf( "&" ) );
                m_productString = m_productString.Substring( m_productString.IndexOf( "=" ) + 1 );
                m_product = new PreAnankeProduct( m_productString );
            }
            catch ( Exception ex )
            {
                throw new SQLsafeException( "Error parsing license string for product.", ex );
            }

            // Attempt to decode the actual license key.
            try
            {
                // The key is everything after the second '&', so any further '&' stays in the key.
                // Only the text up to the key's first '=' is dropped.
                m_key = tempString.Substring( tempString.IndexOf( "&" ) + 1 );
                m_key = m_key.Substring( m_key.IndexOf( "=" ) + 1 );
            }
            catch ( Exception ex )
            {
                throw new SQLsafeException( "Error parsing license key.", ex );
            }
        }

        /// <summary>
        /// Genereates a key for a given server with a given product.
        /// </summary>
        /// <param name="gName">The server.</param>
        /// <param name="gOptions">The product.</param>
        /// <returns>Returns a key candidate for the given server and product name.</returns>
        private static string Generate( string gName, string gOptions )
        {
            // Generate a hashed string.
            int hash = GenerateHash( gName, gOptions );

            // Get the character substitution table
            string dictionary = GenerateDict( hash );

            // The key is initially the same as the server name.
            string encryptnessString = gName;
            StringBuilder newkeyString = new StringBuilder();

            // Convert each string into a character array.
            char[] charKey = encryptnessString.ToCharArray();
            char[] dictChar = dictionary.ToCharArray();

            // Perform the substitution.
            for ( int i = 0; i < charKey.Length; i++ )
            {
                char c = charKey[i];
                // The dictionary holds 70 distinct characters, so IndexOf finds a single position.
                // Adding 35 modulo 70 picks the character half the table away, e.g. index 40 gives
                // 75, then 5. Characters outside the table pass through unchanged, so the result
                // is as long as the server name.
                int index = dictionary.IndexOf( c );

                if ( index >= 0 )
                {
                    index += 35;
                    if ( index >= 70 )
                        index -= 70;

                    newkeyString.Append( dictChar[index] );
                }
                else
                {
                    newkeyString.Append( c );
                }
            }

            return newkeyString.ToString();
        }

        /// <summary>
        /// Helper method for generating a hashed value from the server and product name.
        /// </summary>
        /// <param name="gName">The server name.</param>
        /// <param name="gOptions">The product name.</param>
        /// <returns>Returns a new hash value.</returns>
        private static int GenerateHash( string gName, string gOptions )
        {
            // Sum up all of the named parts of the string.
            int gNameSum = 0;
            int gServVer = 0;
            char[] nameChar = gName.ToCharArray();
            char[] servVerChar = gOptions.ToCharArray();
            int i;
            for ( i = 0; i < nameChar.Length; i++ )
                gNameSum = gNameSum + nameChar[i];
            int j;
            for ( j = 0; j < servVerChar.Length; j++ )
                gServVer = gServVer + servVerChar[j];

            // From this point forward, this code is a bit mysterious.  This was pulled
            // from the pre-anankee code and will do some validation.
            int hash = ( ( gNameSum * gServVer ) + gServVer );
            // The sums are plain character codes. The product can wrap negative in an unchecked
            // context, and C# % keeps the sign, so results below 2 are raised to 2 and the range
            // is 2..39. Example: "AB" sums to 131 and "C" to 67; 131*67+67 = 8844, and 8844 % 40 =
            // 4. Empty strings sum to 0 and yield 2.
            hash = hash % 40;
            if ( hash < 2 )
                hash = 2;

            return hash;
        }

        /// <summary>
        /// Helper method for generating a substition dictionary.
        /// </summary>
        /// <param name="gOptions">The hash value.</param>
        /// <returns>A dictionary used for substitution.</returns>
        private static string GenerateDict( int gOptions )
        {
            // A valid dict is between 2 and 40.  If we exceed that bounds, it's sort
            // of pointless to use this level of encryption.
            if ( gOptions < 2 )
                gOptions = 2;

            if ( gOptions > 40 )
                gOptions = 40;

            // Initialize the alphabetic character set that we will use for substitution.
            StringBuilder alphaString = new StringBuilder();
            int i;
            // The table is digits (10), '@' and A-Z (27), a-z (26), plus seven symbols: 70
            // characters, the size Generate's 35/70 rotation depends on.
            for ( i = 48; i <= 57; i++ )
                alphaString.Append( (char)i );

            int j;
            for ( j = 64; j <= 90; j++ )
                alphaString.Append( (char)j );

            int k;
            for ( k = 97; k <= 122; k++ )
                alphaString.Append( (char)k );

            alphaString.Append( '#' );
            alphaString.Append( '$' );
            alphaString.Append( '%' );
            alphaString.Append( '-' );
            alphaString.Append( '.' );
            alphaString.Append( '*' );
            alphaString.Append( '^' );

            string alphaTable = alphaString.ToString();

            // Create the substituion dictionary.  The character set is
            // split based on the value of gOptions so that it potentially
            // shifts the encryption value.
            StringBuilder dict = new StringBuilder();
            // Groups the table by position modulo gOptions: remainder 0 first, then 1, and so on.
            // Every character appears exactly once, so the length stays 70. Example: with 2,
            // positions 0,2,...,68 come first, then 1,3,...,69.
            for ( int m = 0; m < gOptions; m++ )
            {
                for ( int n = 0; n < alphaTable.Length; n++ )
                {
                    if ( n % gOptions == m )
                        dict.Append( alphaTable.Substring( n, 1 ) );
                }
            }

            return dict.ToString();
        }
        #endregion Parse/Generate
    }
}
