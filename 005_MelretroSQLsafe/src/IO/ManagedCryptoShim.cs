namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Managed cipher used instead of the CAPI context on Windows versions before XP (see
    /// SQLsafeOptimizer.NeedsManagedCrypto). Nothing here creates one yet.
    /// </summary>
    internal sealed class ManagedCryptoShim
    {
    }
}
