/*
 * Wraps a CompressionLevel value in a fixed set of shared descriptor instances and turns levels
 * into display labels. The constructor is private, so the only instances are the static fields at
 * the end of the class, and a console can offer these as choices. ToString and ToShortString map
 * enum values to text. Equals lets a descriptor match either another descriptor or the raw enum
 * value, and the hash code is taken from the enum so equal values hash alike.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public sealed class CompressionLevelDescriptor
    {
        private readonly CompressionLevel level;

        /// <summary>
        /// Private so that callers pick among the static instances instead of creating their own.
        /// </summary>
        private CompressionLevelDescriptor(CompressionLevel level)
        {
            this.level = level;
        }
        public CompressionLevel CompressionLevel
        {
            get { return this.level; }
        }

        /// <summary>
        /// Compares by the wrapped level only. Two descriptors for the same level are equal, and a
        /// descriptor also equals a boxed CompressionLevel with the same value; anything else,
        /// including null, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is CompressionLevelDescriptor)
            {
                return this.level.Equals(((CompressionLevelDescriptor)obj).level);
            }
            if (obj is CompressionLevel)
            {
                return this.level.Equals((CompressionLevel)obj);
            }
            return false;
        }

        /// <summary>
        /// Matches Equals: equal levels give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return this.level.GetHashCode();
        }

        public override string ToString()
        {
            return ToString(this.level);
        }

        /// <summary>
        /// Maps each known level to its display label, and a value not listed falls through the
        /// switch and yields "Unknown". Labels are not unique: for example NRV and AdaptivePID_3
        /// both give "Level 1", so a label cannot be turned back into a level.
        /// </summary>
        public static string ToString(CompressionLevel level)
        {
            switch (level)
            {
                case CompressionLevel.None:
                    return "None";
                case CompressionLevel.NRV:
                    return "Level 1";
                case CompressionLevel.ZlibFast:
                    return "Level 2";
                case CompressionLevel.ZlibSmall:
                    return "Level 3";
                case CompressionLevel.Bzip2:
                    return "Level 4";
                case CompressionLevel.AdaptiveNRVSpeed:
                    return "IntelliCompress, optimize for speed";
                case CompressionLevel.AdaptiveNRVSize:
                    return "IntelliCompress, optimize for size";
                case CompressionLevel.AdaptivePIDSpeed:
                    return "IntelliCompress, optimize for speed (iSpeed)";
                case CompressionLevel.AdaptivePIDSize:
                    return "IntelliCompress, optimize for size (iSize)";
                // The AdaptivePID_3 to AdaptivePID_6 values reuse the labels Level 1 to Level 4,
                // an offset of two from their enum names.
                case CompressionLevel.AdaptivePID_3:
                    return "Level 1";
                case CompressionLevel.AdaptivePID_4:
                    return "Level 2";
                case CompressionLevel.AdaptivePID_5:
                    return "Level 3";
                case CompressionLevel.AdaptivePID_6:
                    return "Level 4";
            }
            return "Unknown";
        }

        /// <summary>
        /// Gives compact labels for the four adaptive modes and the full label otherwise.
        /// AdaptiveNRVSpeed gives "iSpeed", AdaptivePIDSize gives "iSize", and ZlibFast gives
        /// "Level 2" from ToString.
        /// </summary>
        public static string ToShortString(CompressionLevel level)
        {
            if (level == CompressionLevel.AdaptiveNRVSize || level == CompressionLevel.AdaptivePIDSize)
            {
                return "iSize";
            }
            if (level == CompressionLevel.AdaptiveNRVSpeed || level == CompressionLevel.AdaptivePIDSpeed)
            {
                return "iSpeed";
            }
            return ToString(level);
        }
        /// <summary>
        /// Wraps the same level as the AdaptivePIDSpeed instance below, so
        /// DEFAULT.Equals(AdaptivePIDSpeed) is true even though they are different objects.
        /// </summary>
        public static readonly CompressionLevelDescriptor DEFAULT = new CompressionLevelDescriptor(CompressionLevel.AdaptivePIDSpeed);

        public static readonly CompressionLevelDescriptor None = new CompressionLevelDescriptor(CompressionLevel.None);
        public static readonly CompressionLevelDescriptor AdaptiveNRVSize = new CompressionLevelDescriptor(CompressionLevel.AdaptiveNRVSize);
        public static readonly CompressionLevelDescriptor AdaptiveNRVSpeed = new CompressionLevelDescriptor(CompressionLevel.AdaptiveNRVSpeed);
        public static readonly CompressionLevelDescriptor Bzip2 = new CompressionLevelDescriptor(CompressionLevel.Bzip2);
        public static readonly CompressionLevelDescriptor NRV = new CompressionLevelDescriptor(CompressionLevel.NRV);
        public static readonly CompressionLevelDescriptor ZlibFast = new CompressionLevelDescriptor(CompressionLevel.ZlibFast);
        public static readonly CompressionLevelDescriptor ZlibSmall = new CompressionLevelDescriptor(CompressionLevel.ZlibSmall);
        public static readonly CompressionLevelDescriptor AdaptivePIDSpeed = new CompressionLevelDescriptor(CompressionLevel.AdaptivePIDSpeed);
        public static readonly CompressionLevelDescriptor AdaptivePIDSize = new CompressionLevelDescriptor(CompressionLevel.AdaptivePIDSize);
        /// <summary>
        /// LEVEL1 to LEVEL4 wrap AdaptivePID_3 to AdaptivePID_6, matching the Level 1 to Level 4
        /// labels of those values.
        /// </summary>
        public static readonly CompressionLevelDescriptor LEVEL1 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_3);
        public static readonly CompressionLevelDescriptor LEVEL2 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_4);
        public static readonly CompressionLevelDescriptor LEVEL3 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_5);
        public static readonly CompressionLevelDescriptor LEVEL4 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_6);
        /// <summary>
        /// These four fields wrap the same levels as LEVEL1 to LEVEL4, so each equals its LEVEL
        /// counterpart. The field named AdaptivePID_3 holds the enum value AdaptivePID_5.
        /// </summary>
        public static readonly CompressionLevelDescriptor AdaptivePID_1 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_3);
        public static readonly CompressionLevelDescriptor AdaptivePID_2 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_4);
        public static readonly CompressionLevelDescriptor AdaptivePID_3 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_5);
        public static readonly CompressionLevelDescriptor AdaptivePID_4 = new CompressionLevelDescriptor(CompressionLevel.AdaptivePID_6);
    }
}
