namespace Melretro.SQLsafe.Shared.Service.Management
{
	/// <summary>
	/// Repository grooming settings of the management service (held by its grooming scheduler).
	/// </summary>
	public sealed class GroomingSettings
	{
	}
}
