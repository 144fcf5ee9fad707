// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Units of <see cref="ByteSize"/>. Each value is the number of bytes in one unit, so a
	/// conversion is a multiplication or division by the enum value.
	/// </summary>
	public enum ByteSizeUnit : ulong
	{
		Unsupported = 0UL,
		Byte = 1UL,
		Kilobyte = 1000UL,
		Kibibyte = 1024UL,
		/// <summary>SQL Server reports sizes in KB of 1024 bytes.</summary>
		KB = Kibibyte,
		Megabyte = 1000UL * 1000UL,
		MB = Mebibyte,
		Mebibyte = 1024UL * 1024UL,
		Gigabyte = 1000UL * 1000UL * 1000UL,
		Gibibyte = 1024UL * 1024UL * 1024UL,
		Terabyte = 1000UL * 1000UL * 1000UL * 1000UL,
		Tebibyte = 1024UL * 1024UL * 1024UL * 1024UL,
		Petabyte = 1000UL * 1000UL * 1000UL * 1000UL * 1000UL,
		Pebibyte = 1024UL * 1024UL * 1024UL * 1024UL * 1024UL,
		Exabyte = 1000UL * 1000UL * 1000UL * 1000UL * 1000UL * 1000UL,
		Exbibyte = 1024UL * 1024UL * 1024UL * 1024UL * 1024UL * 1024UL
	}

	/// <summary>
	/// How <see cref="ByteSize.ToString(ByteSizeStringSuffix)"/> ends its text: the unit symbol
	/// ("MiB") or the unit name ("Mebibytes"); ByteSize formats None like Name.
	/// </summary>
	public enum ByteSizeStringSuffix
	{
		None = 0,
		Symbol = 1,
		MiB = Symbol,
		Name = 2
	}
}
