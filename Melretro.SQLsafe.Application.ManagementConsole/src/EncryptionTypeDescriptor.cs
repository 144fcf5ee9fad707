/*
 * Wraps an EncryptionType in shared descriptor instances and turns types into display labels,
 * following the same pattern as the compression descriptor. Instances exist only as the static
 * fields at the end. Equals accepts a descriptor or a raw EncryptionType, and ToString gives the
 * label shown to the user.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public sealed class EncryptionTypeDescriptor
    {
        private readonly EncryptionType type;

        private EncryptionTypeDescriptor(EncryptionType type)
        {
            this.type = type;
        }

        public EncryptionType EncryptionType
        {
            get { return this.type; }
        }

        public override int GetHashCode()
        {
            return this.type.GetHashCode();
        }

        /// <summary>
        /// Equality rests on the wrapped type alone. A descriptor equals another descriptor or a
        /// boxed EncryptionType of the same value, and is unequal to null or any other object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is EncryptionTypeDescriptor)
            {
                return this.type.Equals(((EncryptionTypeDescriptor)obj).type);
            }
            if (obj is EncryptionType)
            {
                return this.type.Equals((EncryptionType)obj);
            }
            return false;
        }

        public override string ToString()
        {
            return ToString(this.type);
        }

        /// <summary>
        /// Several types share a label, so the text cannot be mapped back: Rijndael, Aes128 and
        /// Aes128ECB all show as "AES (128-bit)". Unlisted values reach the default and show
        /// "Unknown".
        /// </summary>
        public static string ToString(EncryptionType type)
        {
            switch (type)
            {
                case EncryptionType.None:
                    return "None";
                case EncryptionType.Rijndael:
                case EncryptionType.Aes128:
                case EncryptionType.Aes128ECB:
                    return "AES (128-bit)";
                case EncryptionType.Aes256:
                case EncryptionType.Aes256ECB:
                    return "AES (256-bit)";
                case EncryptionType.RC2:
                    return "RC2 (40-bit)";
                case EncryptionType.DES:
                    return "DES (64-bit)";
                case EncryptionType.TripleDES:
                    return "TripleDES (128-bit)";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Seven instances exist; the two ECB variants have labels above but no descriptor of their
        /// own.
        /// </summary>
        public static readonly EncryptionTypeDescriptor DES = new EncryptionTypeDescriptor(EncryptionType.DES);
        public static readonly EncryptionTypeDescriptor None = new EncryptionTypeDescriptor(EncryptionType.None);
        public static readonly EncryptionTypeDescriptor RC2 = new EncryptionTypeDescriptor(EncryptionType.RC2);
        public static readonly EncryptionTypeDescriptor Rijndael = new EncryptionTypeDescriptor(EncryptionType.Rijndael);
        public static readonly EncryptionTypeDescriptor TripleDES = new EncryptionTypeDescriptor(EncryptionType.TripleDES);
        public static readonly EncryptionTypeDescriptor Aes128 = new EncryptionTypeDescriptor(EncryptionType.Aes128);
        public static readonly EncryptionTypeDescriptor Aes256 = new EncryptionTypeDescriptor(EncryptionType.Aes256);
    }
}
