using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Contains common settings between restore and test backup operations.
	/// </summary>
	[Serializable]
	public abstract class CommonRestoreOperationConfig : OperationConfig, IVirtualDeviceConfig
	{
		/// <summary>
		/// The target backup set guid
		/// </summary>
		private Guid backupSetGuid;
		/// <summary>
		/// The target backup set index
		/// </summary>
		private int backupSetIndex;

		/// <summary>
		/// The number of virtual devices, if any, our engine uses for restore/test backups
		/// </summary>
		[OptionalField]
		private int numberOfVirtualDevices = 0;

		/// <summary>
		/// Creates a copy of another <c>OperationConfig</c> object for a restore operation, optionally marking which backup set to restore.
		/// </summary>
		/// <param name="operationType">The operation type.</param>
		/// <param name="config">The operation configuration to copy.</param>
		/// <param name="backupSetIndex">Index of the backup set to restore.</param>
		protected CommonRestoreOperationConfig(OperationType operationType, OperationConfig config, int backupSetIndex)
			: base(operationType, config)
		{
			// A source that is already a restore-type configuration keeps its own backup set and
			// device count, and the backupSetIndex argument is ignored.
			CommonRestoreOperationConfig crstcfg = config as CommonRestoreOperationConfig;
			if (crstcfg != null)
			{
				this.backupSetGuid = crstcfg.backupSetGuid;
				this.backupSetIndex = crstcfg.backupSetIndex;
                this.numberOfVirtualDevices = crstcfg.numberOfVirtualDevices;
			}
			else
			{
				// A source of any other kind gets an empty backup set GUID and the index passed
				// in. It takes the device count only if it provides one.
				this.backupSetGuid = Guid.Empty;
				this.backupSetIndex = backupSetIndex;
				
				if ((config != null) && (config is IVirtualDeviceConfig))
				{
					this.numberOfVirtualDevices = ((IVirtualDeviceConfig)config).NumberOfVirtualDevices;
				}
			}
		}

		/// <summary>
		/// Gets or sets the index of the backup set.
		/// </summary>
		/// <value>The index of the backup set.</value>
		public int BackupSetIndex
		{
			get { return backupSetIndex; }
			set { backupSetIndex = value; }
		}

		/// <summary>
		/// Gets or sets the backup set GUID.
		/// </summary>
		/// <value>The index of the backup set guid.</value>
		public Guid BackupSetGuid
		{
			get { return backupSetGuid; }
			set { backupSetGuid = value; }
		}


		/// <summary>
		/// Gets or sets the number of virtual devices used for the restore or test backup
		/// </summary>
		/// <value>The number of virtual devices.</value>
		public int NumberOfVirtualDevices
		{
			get { return numberOfVirtualDevices; }
			set { numberOfVirtualDevices = value; }
		}
 
	}
}
