/*
 * Holds one stripe's file path and ordinal, along with the database and instance it belongs to, as
 * a plain mutable record with no validation.
 */
using System.IO;
using System.Windows.Forms;
using Melretro.SQLsafe.Infrastructure.UI.Controls;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class FilePathItem
    {
        #region private Member Variables

        private string filePath;
        /// <summary>
        /// Stays zero until StripeOrdinal is set; nothing here checks that ordinals are unique or
        /// positive.
        /// </summary>
        private int ordinal;
        private string databaseName;
		private string instanceName;

        #endregion

        #region Public Properties

        /// <summary>
        /// File path represented by this class
        /// </summary>
        public string FilePath
        {
            get
            {
                return filePath;
            }
            set
            {
                // The value is stored as given, so a null path or one that does not exist is
                // accepted.
                filePath = value;
            }
        }

        /// <summary>
        /// Ordinal number of this stripe
        /// </summary>
        public int StripeOrdinal
        {
            get
            {
                return ordinal;
            }
            set
            {
                ordinal = value;
            }
        }

		/// <summary>
		/// Database Name
		/// </summary>
		public string DatabaseName
		{
			get
			{
				return databaseName;
			}
			set
			{
				databaseName = value;
			}
		}

		/// <summary>
		/// Instance Name
		/// </summary>
		public string InstanceName
		{
			get
			{
				return instanceName;
			}
			set
			{
				instanceName = value;
			}
		}


        #endregion

        /// <summary>
        /// Database and instance names start as empty strings rather than null, while FilePath
        /// stays null until it is assigned.
        /// </summary>
        public FilePathItem()
        {
        	databaseName = string.Empty;
        	instanceName = string.Empty;
        }
    }
}    
