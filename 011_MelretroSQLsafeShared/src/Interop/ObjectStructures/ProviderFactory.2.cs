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
		/// Creates the provider for <paramref name="storageProvider"/>. No tape provider is part of this
		/// build (the TSM provider needs IBM's tsmapi64.dll, which exists only on Windows), so every
		/// storage provider is reported as not available.
		/// </summary>
		/// <exception cref="NotSupportedException">The storage provider is not available.</exception>
		internal static Provider GetProvider(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions, FileAccess access, string backupSetDescription)
		{
			throw new NotSupportedException(string.Format("The {0} tape storage provider is not available.", storageProvider));
		}
	}
}
