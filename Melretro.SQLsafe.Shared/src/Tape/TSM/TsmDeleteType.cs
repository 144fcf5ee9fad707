namespace Melretro.SQLsafe.Shared.Tape.TSM
{
	#region Documentation

	/// <summary>
	/// Description of the TsmDeleteType.
	/// </summary>

	#endregion
	
	public enum TsmDeleteType {
		/// <summary>
		/// The order sets the underlying values 0, 1 and 2, so do not reorder these members.
		/// </summary>
		Archive,			// Delete from Archive
		Backup,				// Delete from Backup
		BackupId			// Delete from BackupId
	}

}
