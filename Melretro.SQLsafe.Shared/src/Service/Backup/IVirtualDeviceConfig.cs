namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>An operation that moves data through SQL Server virtual devices.</summary>
	public interface IVirtualDeviceConfig
	{
		/// <summary>Number of virtual devices (threads) the operation uses.</summary>
		int NumberOfVirtualDevices { get; set; }
	}
}
