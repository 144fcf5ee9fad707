using System;
using System.Collections;
using System.IO;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape;

namespace Interop.ObjectStructures
{
	internal sealed partial class ProviderFactory
	{
		/// <summary>
		/// Creates the provider for <paramref name="storageProvider"/>: the TSM provider for TSM (and
		/// for Native, the TSM client API as the console's archive import names it).
		/// </summary>
		/// <exception cref="NotSupportedException">The storage provider is not available.</exception>
		internal static Provider GetProvider(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions, FileAccess access, string backupSetDescription)
		{
			switch (storageProvider)
			{
				case StorageDeviceProvider.TSM:
				case StorageDeviceProvider.Native:
					return new Melretro.SQLsafe.Shared.Tape.TSM.TsmProvider(storageConfigOptions, access, backupSetDescription);
				default:
					throw new NotSupportedException(string.Format("The {0} tape storage provider is not available.", storageProvider));
			}
		}
	}
}
