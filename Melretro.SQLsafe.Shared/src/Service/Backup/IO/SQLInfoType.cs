namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
	/// <summary>
	/// Stream header types of the information blocks in a backup set header (the same values
	/// as BackupArchiveScribe's TYPE_ constants: "SCIN", "SFIN", "SFGI", "SFMI", "SSCI", "SSLI").
	/// </summary>
	public enum SQLInfoType : uint
	{
		ConfigInfo = 0x4E494353,
		FileInfo = 0x4E494653,
		FilegroupInfo = 0x49474653,
		MetadataInfo = 0x494D4653,
		StripeChildrenInfo = 0x49435353,
		LoginsInfo = 0x494C5353
	}
}
