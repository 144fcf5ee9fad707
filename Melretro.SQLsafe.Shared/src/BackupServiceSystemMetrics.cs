using System;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;

namespace Melretro.SQLsafe.Shared
{
    #region BackupServiceSystemMetrics

    /// <summary>
    /// The metrics used for the backup service monitor session.
    /// </summary>
    [SerializableAttribute]
    public sealed class BackupServiceSystemMetrics : SystemMetrics, ISerializable
    {
        #region fields
        private bool isManagementServiceConnected;
        private bool isFilterServiceAvailable;
        private bool isFilterServiceConnected;
        private bool isFilterDriverAvailable;
        private bool isFilterDriverConnected;
        #endregion // fields

        #region constructor
		
        /// <summary>
        /// Creates a new instance of BackupServiceSystemMetrics.
        /// </summary>
        /// <param name="isManagementServiceConnected">true if the Management Service is connected</param>
        public BackupServiceSystemMetrics(bool isManagementServiceConnected)
        {
            // Only this flag travels through serialization; the filter service and driver flags
            // are probed from the local machine in this constructor and are not restored after
            // deserialization.
            this.isManagementServiceConnected = isManagementServiceConnected;

            // Default values
            try
            {
                // Cleared first so that any exception thrown while opening or querying the service
                // leaves it reported as not available.
                this.isFilterServiceAvailable = false;
                using (ServiceController sc = new ServiceController("SQLsafe Filter Service"))
                {
                    // StartPending counts as connected, so a service that is still starting is
                    // treated the same as one already running.
                    this.isFilterServiceConnected = sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending;
                    // Set only after Status has been read without throwing, so "available" means
                    // the service could be queried on this machine.
                    this.isFilterServiceAvailable = true;
                }
            }
            catch (Exception)
            {
                // A missing service or a failed status query lands here, leaving both the service
                // flags false.
                this.isFilterServiceConnected = false;
            }

            try
            {
                // Same pattern as the filter service above, but this checks the driver by its own
                // service name, which has no spaces.
                this.isFilterDriverAvailable = false;
                using (ServiceController sc = new ServiceController("SQLsafeFilterDriver"))
                {
                    this.isFilterDriverConnected = sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending;
                    this.isFilterDriverAvailable = true;
                }
            }
            catch (Exception)
            {
                this.isFilterDriverConnected = false;
            }
        }

        #endregion // constructor

        #region properties

        /// <summary>
        /// Gets a value indicating if the Management Service is connected.
        /// </summary>
        public bool IsManagementServiceConnected
        {
            get { return isManagementServiceConnected; }
        }

        /// <summary>
        /// Gets a value indicating if the Filter Service is even available
        /// </summary>
        public bool IsFilterServiceAvailable
        {
            get { return isFilterServiceAvailable; }
        }

        /// <summary>
        /// Gets a value indicating if the Filter Service is connected.
        /// </summary>
        public bool IsFilterServiceConnected
        {
            get { return isFilterServiceConnected; }
        }

        /// <summary>
        /// Gets a value indicating if the Filter Driver is even available
        /// </summary>
        public bool IsFilterDriverAvailable
        {
            get { return isFilterDriverAvailable; }
        }

        /// <summary>
        /// Gets a value indicating if the Filter Driver is connected.
        /// </summary>
        public bool IsFilterDriverConnected
        {
            get { return isFilterDriverConnected; }
        }

        #endregion // properties

        #region ISerializable Members

        /// <summary>
        /// Any failure during deserialization is written to the console and swallowed, so the
        /// object can come back with its flags left at false.
        /// </summary>
        private BackupServiceSystemMetrics( SerializationInfo info, StreamingContext context )
        {
            try
            {
                ArgumentHelper.DeserializeBaseType(this, true, info, context);
                // The key "i" must match the key written in GetObjectData.
                isManagementServiceConnected = info.GetBoolean("i");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        /// <summary>
		/// Returns the data needed to serialize these metrics.
		/// </summary>
		/// <param name="info">A <see cref="SerializationInfo" /> object containing serialized information.</param>
        /// <param name="context">A <see cref="StreamingContext" /> object containing the source of the serialized stream assoicated with these metrics..</param>
		[SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification="Requirement of interface")]
		public void GetObjectData (SerializationInfo info, StreamingContext context)
		{
            ArgumentHelper.SerializeBaseType(this, true, info, context);
            // Only the management service flag is written. The filter flags are not serialized, so
            // a deserialized copy reports them as false.
            info.AddValue("i", isManagementServiceConnected);
		}
		#endregion

    }

    #endregion // BackupServiceSystemMetrics

}
