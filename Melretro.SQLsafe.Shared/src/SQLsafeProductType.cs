namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Product editions. The values are the licence ProductIDs (cast from the key's short
	/// ProductID): 1300 is the licensed edition, 1301 the free edition. Unknown (0) means unset.
	/// </summary>
	public enum SQLsafeProductType
	{
		Unknown = 0,
		Enterprise = 1300,
		Free = 1301,
		Lite = 1302,
		EnterpriseAgent = 1303
	}
}
