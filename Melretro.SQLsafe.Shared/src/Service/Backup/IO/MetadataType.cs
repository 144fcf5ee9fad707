namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
	/// <summary>
	/// Kind of metadata block written after a backup set (written as a byte). Type 1 is the
	/// object-level recovery table of older archives.
	/// </summary>
	public enum MetadataType : byte
	{
		/// <summary>Map of the database's pages to archive positions, for virtual databases.</summary>
		CrossbladeContentMap = 2,
		/// <summary>Map of the database's extents, for virtual databases.</summary>
		CrossbladeExtentMap = 3
	}
}
