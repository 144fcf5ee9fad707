/*
 * Holds savings figures for each statistic period and formats them for display. The Roi
 * constructor creates one RoiStatisticValue for each of the four RoiStatisticType periods up
 * front. SetStatisticValues then overwrites the megabytes saved and the compression ratio of one
 * period in place. RoiStatisticValue.ToString scales the saved megabytes to MB, GB or TB and
 * appends the ratio as a percentage.
 */
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class RoiStatisticValue
    {
        private decimal mbSaved;
        private decimal compressionRatio;

        public decimal MbSaved
        {
            get { return mbSaved; }
            set { mbSaved = value; }
        }

        public decimal CompressionRatio
        {
            get { return compressionRatio; }
            set { compressionRatio = value; }
        }

        public override string ToString()
        {
            // Example: 2048 MB saved with a ratio of 45 gives "2.00 GB (45%)"; the ratio is
            // printed without a format string.
            return string.Format("{0} ({1}%)", FormatMBDiskSize(mbSaved, "f2"), compressionRatio);
        }

        private static string FormatMBDiskSize(decimal dMBsize, string format)
        {
            // Divides by 1024 once per step and stops at TB: 1536 MB gives 1.50 GB, 1048576 MB
            // gives 1.00 TB, and anything below 1024, negatives included, stays in MB.
            if (dMBsize >= 1024)
            {
                dMBsize = dMBsize / 1024;
                if (dMBsize >= 1024)
                {
                    dMBsize = dMBsize / 1024; //1-MB=1024-KB, 1-GB=1024-MB, 1-TB=1024-GB
                    return dMBsize.ToString(format) + " TB";
                }

                return dMBsize.ToString(format) + " GB";

            }

            return dMBsize.ToString(format) + " MB";
        }
    }

    public class Roi
    {
        #region Private members
        private readonly Dictionary<RoiStatisticType, RoiStatisticValue> values;
        #endregion

        #region Public Properties
        public Dictionary<RoiStatisticType, RoiStatisticValue> Values
        {
            get { return values; }
        }
        #endregion

        #region Constructors
        public Roi()
        {
            values = new Dictionary<RoiStatisticType, RoiStatisticValue>();
            
            values.Add(RoiStatisticType.Today, new RoiStatisticValue());
            values.Add(RoiStatisticType.Monthly, new RoiStatisticValue());
            values.Add(RoiStatisticType.Yearly, new RoiStatisticValue());
            values.Add(RoiStatisticType.Total, new RoiStatisticValue());
        }

        /// <summary>
        /// All four periods are added in the constructor, so the lookup finds an entry for every
        /// named RoiStatisticType.
        /// </summary>
        public void SetStatisticValues(RoiStatisticType statisticType, decimal mbSaved, decimal compressionRatio)
        {
            values[statisticType].MbSaved = mbSaved;
            values[statisticType].CompressionRatio = compressionRatio;
        }
        #endregion
    }
}
