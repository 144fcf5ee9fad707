using System;

namespace Melretro.SQLsafe.Shared.Compatibility
{
    /// <summary>
    /// A wrapper for a pre-Anankee product.
    /// </summary>
    public sealed class PreAnankeProduct
    {
        private readonly string m_product;
        private DateTime m_expirationDate;

        /// <summary>
        /// The product name
        /// </summary>
        internal string GetProductName()
        {
            return m_product;
        }

        /// <summary>
        /// The product expiration date
        /// </summary>
        public DateTime ExpirationDate
        {
            get { return m_expirationDate; }
        }

        /// <summary>
        /// Creates a PreAnankeProduct from the orignal license string
        /// </summary>
        internal PreAnankeProduct( string productString )
        {
            // Get the product name.
            m_product = productString.Substring( 0, productString.IndexOf( "." ) );

            // Get the time stamp and parse out the day, month, and year.
            string tempString = productString.Substring( productString.IndexOf( "." ) + 1 );
            // The product string is dot-separated. The name is the first field, the third field
            // must be yyyyMMdd, and a dot must follow it, otherwise Substring receives -1 and
            // throws. Example: "SQLsafe.a.yyyyMMdd.b".
            tempString = tempString.Substring( tempString.IndexOf( "." ) + 1 );
            string timestamp = tempString.Substring( 0, tempString.IndexOf( "." ) );
            m_expirationDate = ParseExpirationDate( timestamp );
        }

        /// <summary>
        /// Helper method for parsing a formatted expiration date.
        /// </summary>
        internal static DateTime ParseExpirationDate( string gOptions )
        {
            string y = gOptions.Substring( 0, 4 );
            string m = gOptions.Substring( 4, 2 );
            string d = gOptions.Substring( 6, 2 );
            // Gives midnight at the start of that day with unspecified kind. Non-digits or an
            // out-of-range month or day throw.
            return new DateTime( int.Parse( y ), int.Parse( m ), int.Parse( d ) );
        }

        /// <summary>
        /// A simple check to determine if a license has expired.
        /// </summary>
        /// <returns>True if the product has passed the expiration date, false otherwise.</returns>
        public bool HasExpired()
        {
            // Because the date is midnight, a license counts as expired from the start of its own
            // expiration day.
            if ( m_expirationDate.CompareTo( DateTime.Now ) < 0 )
                return true;

            return false;
        }
    }
}
