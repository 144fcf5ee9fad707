using System;

// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Debug logging switches, read as a DWORD from the "Debug" registry value. The low 16 bits
	/// are service/engine logging levels; bits 16 and 17 hold the cross-blade trace level (0..3)
	/// and bit 18 turns on the filter driver trace.
	/// </summary>
	[Flags]
	public enum DebugFlag
	{
		Disabled = 0,
		ServiceLevel1 = 0x00000001,
		ServiceLevel2 = 0x00000002,
		BackupServiceIO = 0x00000004,
		MapGeneration = 0x00000008,
		INFORMATION = EngineInfo,
		EngineInfo = 0x00000010,
		EngineThreadDetails = 0x00000020,
		BackupEngine = 0x00000040,
		WriteFileThreadLogging = 0x00000080,
		TuningLevel = 0x00000100,
		MemoryMap = 0x00000200,
		CommandUtil = 0x00000400,
		Exception = 0x00000800,

		/// <summary>All service and engine logging bits.</summary>
		MASK_SERVICE = 0x0000FFFF,

		XBladeTraceLevel1 = 0x00010000,
		XBladeTraceLevel2 = 0x00020000,
		DriverTrace = 0x00040000,
		/// <summary>Cross-blade trace level bits and the driver trace bit.</summary>
		MASK_XBLADE_AND_DRIVER = XBladeTraceLevel1 | XBladeTraceLevel2 | DriverTrace,

		Everything = MASK_SERVICE | MASK_XBLADE_AND_DRIVER
	}
}
