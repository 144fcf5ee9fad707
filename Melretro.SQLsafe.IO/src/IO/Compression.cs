namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Compression algorithm id: the high byte of a <see cref="Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel"/>
    /// (the low byte is the level within the algorithm). The names follow CompressionLevel's.
    /// </summary>
    public enum Compression
    {
        None = 0,
        AdaptivePID = 1,
        Vendor_2 = 2,
        Vendor_4 = 4,
        Vendor_7 = 7,
        Vendor_8 = 8,
        Vendor_13 = 13,
        Vendor_14 = 14,
        Vendor_15 = 15,
        Vendor_16 = 16
    }
}
