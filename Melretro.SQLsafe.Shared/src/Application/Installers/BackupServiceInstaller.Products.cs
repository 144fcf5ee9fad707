using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    public sealed partial class BackupServiceInstaller
    {
        private sealed partial class InstallContext
        {
            /// <summary>True when the host's processor runs 64-bit Windows (x64 or Itanium).</summary>
            public bool Is64Bit()
            {
                return Cpu == WmiHelper.CpuFamily.x64 || Cpu == WmiHelper.CpuFamily.ia64;
            }
        }

        private sealed partial class MsiProduct
        {
            /// <summary>True when <paramref name="productId"/> is one of this product's MSI product codes.</summary>
            public bool ContainsGuid(Guid productId)
            {
                return Array.IndexOf(productIds, productId) >= 0;
            }

            /// <summary>
            /// The earlier product version that has <paramref name="productId"/> as an MSI product code, or
            /// null when it is none of them.
            /// </summary>
            public static MsiProduct DetermineFromGuid(Guid productId)
            {
                foreach (MsiProduct product in previousVersions)
                {
                    if (product.ContainsGuid(productId))
                        return product;
                }
                return null;
            }
        }
    }
}
