using System;
using System.Text;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Represents a byte size value.
    /// </summary>
    [Serializable]
    public struct ByteSize : IComparable
    {
        // see http://en.wikipedia.org/wiki/Binary_prefix
        // These prefixes should be used to designate multiples of 1024:
        // kibi- is 1024^1
        // mebi- is 1024^2
        // gibi- is 1024^3
        // tebi- is 1024^4
        // pebi- is 1024^5
        // exbi- is 1024^6
        // zebi- is 1024^7 (not supported by ByteUnit)
        // yobi- is 1024^8 (not supported by ByteUnit)

        // These prefixes should be used to designate multiples of 1000:
        // kilo- (kilo) is 1000^1
        // mega- (Mega) is 1000^2
        // giga- (Giga) is 1000^3
        // tera- (Tera) is 1000^4
        // peta- (Peta) is 1000^5
        // exa-  (Exa)  is 1000^6
        // zetta is 1000^7 (not supported by ByteUnit)
        // yotta is 1000^8 (not supported by ByteUnit)        

        decimal size;
        /// <summary>
        /// Each unit's numeric value is its size in bytes. Transform, Convert, the byte constructor
        /// and the operators multiply, divide and compare by that value directly.
        /// </summary>
        ByteSizeUnit unit;
        /// <summary>
        /// The lock fields hold references, so every copy of a ByteSize shares the same lock
        /// objects. A default-initialized ByteSize has them null, which is why Unit and Transform
        /// create them on demand.
        /// </summary>
        volatile Object lockTransform;
        volatile Object lockFixUnit;

        /// <summary>
        /// Represents a byte size value.
        /// </summary>
        /// <param name="sizeBytes">The value of the size, in bytes.</param>
        public ByteSize(decimal sizeBytes)
            : this(sizeBytes, ByteSizeUnit.Byte)
        {
            // Picks the largest 1024-based unit that still leaves a value above 1; each pass
            // multiplies the unit by 1024. 2048 bytes becomes 2 KiB. Exactly 1024 bytes stays 1024
            // Byte, because the quotient must be strictly above 1. Zero and negative sizes stay in
            // bytes, and decimal units are never chosen here.
            ByteSizeUnit btu = ByteSizeUnit.Byte;
            decimal size = sizeBytes;
            decimal div = size / 1024M;
            while (div > 1M)
            {
                if (div > 0) btu = (ByteSizeUnit)((ulong)btu * 1024UL);
                div = div / 1024M;
            }

            Transform(btu);
        }

        /// <summary>
        /// Represents a byte size value.
        /// </summary>
        /// <param name="size">The value of the size, in terms of unit.</param>
        /// <param name="unit">The unit corresponding to the value specified.</param>
        public ByteSize(decimal size, ByteSizeUnit unit)
        {
            this.size = size;
            this.unit = unit;
            // Every constructor chains here, so only a default-initialized ByteSize lacks lock
            // objects.
            this.lockTransform = new object();
            this.lockFixUnit = new object();
        }

        /// <summary>
        /// Represents a byte size value.
        /// </summary>
        /// <param name="size">The value of the size.</param>
        /// <param name="unit">The unit corresponding to the value specified.</param>
        public ByteSize(ByteSize size, ByteSizeUnit unit)
            : this(size.size, size.unit)
        {
            // This rescales rather than relabels: 1 MiB requested as Kibibyte becomes 1024 KiB.
            // Throws if unit is Unsupported.
            Transform(unit);
        }

        /// <summary>
        /// The unitless size value.   Multiply this by ByteSize.Unit to get the actual full size.
        /// </summary>
        public decimal Size
        {
            get { return size; }
            // Setting Size keeps the current Unit, so the new value is read in that unit.
            set { size = value; }
        }

        /// <summary>
        /// The unit for this ByteSize.  The value of this property, multiplied by 
        /// ByteSize.Size, will tell you the full size given to this ByteSize.
        /// </summary>
        public ByteSizeUnit Unit
        {
            get
            {
                // A stored Unsupported is reported as Byte. The field itself is rewritten so later
                // reads see Byte too. Arithmetic and Transform read the field, not this getter.
                if (this.unit == ByteSizeUnit.Unsupported)
                {
                    if (lockFixUnit == null) lockFixUnit = new Object();
                    lock (lockFixUnit)
                    {
                        this.unit = ByteSizeUnit.Byte;
                    }
                }

                return this.unit;
            }
            set
            {
                // The setter only relabels and does not rescale Size, so 2 KiB set to Mebibyte
                // becomes 2 MiB. Use Transform to keep the byte count.
                if (value == ByteSizeUnit.Unsupported)
                    throw new ArgumentOutOfRangeException("Unit", "Cannot set Unit to ByteSizeUnit.Unsupported");
                this.unit = value;
            }
        }

        #region Conversion

        /// <summary>
        /// Converts the size to ByteSizeUnit.Byte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Byte</returns>
        public ByteSize ToByte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Byte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Kilobyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Kilobyte</returns>
        public ByteSize ToKilobyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Kilobyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Kibibyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Kibibyte</returns>
        public ByteSize ToKibibyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Kibibyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Megabyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Megabyte</returns>
        public ByteSize ToMegabyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Megabyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Mebibyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Mebibyte</returns>
        public ByteSize ToMebibyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Mebibyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Gigabyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Gigabyte</returns>
        public ByteSize ToGigabyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Gigabyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Gibibyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Gibibyte</returns>
        public ByteSize ToGibibyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Gibibyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Terabyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Terabyte</returns>
        public ByteSize ToTerabyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Terabyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Tebibyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Tebibyte</returns>
        public ByteSize ToTebibyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Tebibyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Petabyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Petabyte</returns>
        public ByteSize ToPetabyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Petabyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Pebibyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Pebibyte</returns>
        public ByteSize ToPebibyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Pebibyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Exabyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Exabyte</returns>
        public ByteSize ToExabyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Exabyte);
        }
        /// <summary>
        /// Converts the size to ByteSizeUnit.Exbibyte
        /// </summary>
        /// <returns>A new ByteSize object which is equivalent to the the current ByteSize, but with this.Unit set to ByteSizeUnit.Exbibyte</returns>
        public ByteSize ToExbibyte()
        {
            return ByteSize.Convert(this, ByteSizeUnit.Exbibyte);
        }

        #endregion

        /// <summary>
        /// Transforms the value of the ByteSize into the specified ByteSizeUnit.
        /// </summary>
        /// <param name="unit">The ByteSizeUnit to transform this ByteSize to.</param>
        public void Transform(ByteSizeUnit unit)
        {
            if (this.lockTransform == null) this.lockTransform = new Object();

            // The check runs before the lock, so a rejected unit leaves size and unit untouched.
            if (unit == ByteSizeUnit.Unsupported)
                throw new ArgumentOutOfRangeException("unit", "Cannot transform ByteSize using ByteSize.Unsupported.");


            lock (this.lockTransform)
            {
                // Converting 3 MiB to Kibibyte gives 3 × 1048576 / 1024 = 3072. The old multiplier
                // comes from the field, not from the Unit getter.
                this.size = (this.size * (decimal)this.unit / (decimal)unit);
                this.unit = unit;
            }
        }

        #region ToString

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation.  Decimal places are limited to 3.
        /// Trailing zeros are removed and the metric unit symbol is appended (e.g. "1.37 GB").
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            // metricOnly is true here, so binary units print with metric symbols and the number is
            // not rescaled: 1.5 GiB prints as "1.5 GB". Up to three decimals with group
            // separators, in the current culture.
            return ToString("#,0.###", ByteSizeStringSuffix.Symbol, true);
        }

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation.  Decimal places are limited to 10.
        /// Trailing zeros are removed and the unit name is appended (e.g. "1.37 gigabytes").
        /// </summary>
        /// <param name="metricOnly">True to use the metric prefix as the unit suffix.  False to use IEC units.</param>
        public string ToString(bool metricOnly)
        {
            // Uses up to ten decimals and the unit name rather than the symbol.
            return ToString(ByteSizeStringSuffix.Name, metricOnly);
        }

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation using the specified format.
        /// </summary>
        /// <param name="format">Format to use, as specified in Number Formatting, minus the leading colon.</param>
        /// <returns>string</returns>
        public string ToString(string format)
        {
            // Uses IEC unit names, so 2 KiB prints as "2 kibibytes" with the given format.
            return ToString(format, false);
        }

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation using the specified format.
        /// </summary>
        /// <param name="format">Format to use, as specified in Number Formatting, minus the leading colon.</param>
        /// <param name="metricOnly">True to use the metric prefix as the unit suffix.  False to use IEC units.</param>
        public string ToString(string format, bool metricOnly)
        {
            ArgumentHelper.AssertNotNull(format, "format");
            return ToString(format, ByteSizeStringSuffix.Name, metricOnly);
        }

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation using the specified suffix options.  
        /// Decimal places are limited to 10.   Trailing zeros are removed.
        /// </summary>
        /// <param name="suffix">Unit suffix options.</param>
        /// <returns>string</returns>
        public string ToString(ByteSizeStringSuffix suffix)
        {
            return ToString(suffix, false);
        }

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation using the specified suffix options.  
        /// Decimal places are limited to 10.   Trailing zeros are removed.
        /// </summary>
        /// <param name="suffix">Unit suffix options.</param>
        /// <param name="metricOnly">True to use the metric prefix as the unit suffix.  False to use IEC units.</param>
        public string ToString(ByteSizeStringSuffix suffix, bool metricOnly)
        {
            return ToString("#,##0.##########", suffix, metricOnly);
        }

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation using the specified format and suffix options.
        /// </summary>
        /// <param name="format">
        /// Format to use, as specified in Number Formatting, minus the leading colon.
        /// </param>
        /// <param name="suffix">Unit suffix options.</param>
        /// <returns>string</returns>
        public string ToString(string format, ByteSizeStringSuffix suffix)
        {
            return ToString(format, suffix, false);
        }

        /// <summary>
        /// Converts the numeric value of this instance to its equivalent string representation using the specified format and suffix options.
        /// </summary>
        /// <param name="format">
        /// Format to use, as specified in Number Formatting, minus the leading colon.
        /// </param>
        /// <param name="suffix">Unit suffix options.</param>
        /// <param name="metricOnly">True to use the metric prefix as the unit suffix.  False to use IEC units.</param>
        /// <returns>string</returns>
        public string ToString(string format, ByteSizeStringSuffix suffix, bool metricOnly)
        {
            ArgumentHelper.AssertNotNull(format, "format");

            // decide whether to use 'Byte' or 'Bytes' as the unit name:
            string byteStringWithPlural = this.size == 1 ? "{0} {1}" : "{0} {1}s";

            switch (suffix)
            {
                // Symbols are never pluralized.
                case ByteSizeStringSuffix.Symbol:
                    return string.Format("{0} {1}",
                        this.size.ToString(format),
                        metricOnly ? ByteSize.GetMetricSymbol(this.Unit) : ByteSize.GetSymbol(this.Unit)
                        );

                case ByteSizeStringSuffix.Name:

                // Any other suffix value is formatted as Name.
                default:
                    return string.Format(byteStringWithPlural,
                        this.size.ToString(format),
                        metricOnly ? ByteSize.GetMetricName(this.Unit) : ByteSize.GetName(this.Unit)
                        );
            }
        }

        /// <summary>
        /// Gets the symbol for the specified unit.
        /// </summary>
        /// <param name="unit">The ByteSizeUnit for which to get the symbol.</param>
        /// <returns>A string which represents the specified unit.</returns>
        public static string GetSymbol(ByteSizeUnit unit)
        {
            switch (unit)
            {
                // Unsupported shares Byte's label. Values outside the listed units throw
                // ArgumentException.
                case ByteSizeUnit.Unsupported:
                case ByteSizeUnit.Byte:
                    return "Byte";
                case ByteSizeUnit.Kilobyte:
                    return "kB";
                case ByteSizeUnit.Kibibyte:
                    return "KiB";
                case ByteSizeUnit.Megabyte:
                    return "MB";
                case ByteSizeUnit.Mebibyte:
                    return "MiB";
                case ByteSizeUnit.Gigabyte:
                    return "GB";
                case ByteSizeUnit.Gibibyte:
                    return "GiB";
                case ByteSizeUnit.Terabyte:
                    return "TB";
                case ByteSizeUnit.Tebibyte:
                    return "TiB";
                case ByteSizeUnit.Petabyte:
                    return "PB";
                case ByteSizeUnit.Pebibyte:
                    return "PiB";
                case ByteSizeUnit.Exabyte:
                    return "EB";
                case ByteSizeUnit.Exbibyte:
                    return "EiB";
                default:
                    throw new ArgumentException("Unknown ByteSizeUnit value");
            }
        }
        /// <summary>
        /// Gets the metric symbol for the specified unit.
        /// </summary>
        /// <param name="unit">The ByteSizeUnit for which to get the symbol.</param>
        /// <returns>A string which represents the specified unit.</returns>
        public static string GetMetricSymbol(ByteSizeUnit unit)
        {
            switch (unit)
            {
                // Each decimal and binary pair shares one metric label, and the number passed
                // alongside is not converted.
                case ByteSizeUnit.Unsupported:
                case ByteSizeUnit.Byte:
                    return "Byte";
                case ByteSizeUnit.Kilobyte:
                case ByteSizeUnit.Kibibyte:
                    return "kB";
                case ByteSizeUnit.Megabyte:
                case ByteSizeUnit.Mebibyte:
                    return "MB";
                case ByteSizeUnit.Gigabyte:
                case ByteSizeUnit.Gibibyte:
                    return "GB";
                case ByteSizeUnit.Terabyte:
                case ByteSizeUnit.Tebibyte:
                    return "TB";
                case ByteSizeUnit.Petabyte:
                case ByteSizeUnit.Pebibyte:
                    return "PB";
                case ByteSizeUnit.Exabyte:
                case ByteSizeUnit.Exbibyte:
                    return "EB";
                default:
                    throw new ArgumentException("Unknown ByteSizeUnit value");
            }
        }
        /// <summary>
        /// Gets the name for the specified unit.
        /// </summary>
        /// <param name="unit">The ByteSizeUnit for which to get the name.</param>
        /// <returns>A string which represents the specified unit.</returns>
        public static string GetName(ByteSizeUnit unit)
        {
            switch (unit)
            {
                case ByteSizeUnit.Unsupported:
                case ByteSizeUnit.Byte:
                    return "byte";
                case ByteSizeUnit.Kilobyte:
                    return "kilobyte";
                case ByteSizeUnit.Kibibyte:
                    return "kibibyte";
                case ByteSizeUnit.Megabyte:
                    return "megabyte";
                case ByteSizeUnit.Mebibyte:
                    return "mebibyte";
                case ByteSizeUnit.Gigabyte:
                    return "gigabyte";
                case ByteSizeUnit.Gibibyte:
                    return "gibibyte";
                case ByteSizeUnit.Terabyte:
                    return "terabyte";
                case ByteSizeUnit.Tebibyte:
                    return "tebibyte";
                case ByteSizeUnit.Petabyte:
                    return "petabyte";
                case ByteSizeUnit.Pebibyte:
                    return "pebibyte";
                case ByteSizeUnit.Exabyte:
                    return "exabyte";
                case ByteSizeUnit.Exbibyte:
                    return "exbibyte";
                default:
                    throw new ArgumentException("Unknown ByteSizeUnit value");
            }
        }
        /// <summary>
        /// Gets the metric name for the specified unit.
        /// </summary>
        /// <param name="unit">The ByteSizeUnit for which to get the name.</param>
        /// <returns>A string which represents the specified unit.</returns>
        public static string GetMetricName(ByteSizeUnit unit)
        {
            switch (unit)
            {
                // Kilobyte and Kibibyte both map to "kilobyte", and likewise for each larger pair.
                case ByteSizeUnit.Unsupported:
                case ByteSizeUnit.Byte:
                    return "byte";
                case ByteSizeUnit.Kilobyte:
                case ByteSizeUnit.Kibibyte:
                    return "kilobyte";
                case ByteSizeUnit.Megabyte:
                case ByteSizeUnit.Mebibyte:
                    return "megabyte";
                case ByteSizeUnit.Gigabyte:
                case ByteSizeUnit.Gibibyte:
                    return "gigabyte";
                case ByteSizeUnit.Terabyte:
                case ByteSizeUnit.Tebibyte:
                    return "terabyte";
                case ByteSizeUnit.Petabyte:
                case ByteSizeUnit.Pebibyte:
                    return "petabyte";
                case ByteSizeUnit.Exabyte:
                case ByteSizeUnit.Exbibyte:
                    return "exabyte";
                default:
                    throw new ArgumentException("Unknown ByteSizeUnit value");
            }
        }

        #endregion

        /// <summary>
        /// Converts a ByteSize into another unit of the ByteSize, and retains the value.
        /// </summary>
        /// <param name="bytesize">The ByteSize to convert</param>
        /// <param name="unit">The ByteSizeUnit to convert the ByteSize to.</param>
        /// <returns>A new ByteSize object which has the specified unit.</returns>
        private static ByteSize Convert(ByteSize bytesize, ByteSizeUnit unit)
        {
            // Unlike Transform, this does not reject Unsupported. Its only callers are the To*
            // methods, which pass fixed units.
            return new ByteSize(bytesize.size * (decimal)bytesize.unit / (decimal)unit, unit);
        }


        #region Operators

        /// <summary>
        /// Adds one ByteSize to another.
        /// </summary>
        /// <returns>A new ByteSize which equals the sum of the two ByteSizes.</returns>
        /// <remarks>The size with the smallest unit to determines the
        /// unit which will be used in the resulting ByteSize.
        /// For example:  ByteSize.Kilobyte + ByteSize.Gigabyte = result is in Kilobytes
        /// </remarks>
        public static ByteSize operator +(ByteSize size1, ByteSize size2)
        {
            // Units compare by their byte multiplier, so the result takes the smaller one. 1 KiB +
            // 1 kB converts KiB to kB: 1 × 1024 / 1000 + 1 = 2.024 kB.
            if (size1.unit > size2.unit)
            {
                return new ByteSize(new ByteSize(size1, size2.unit).size + size2.size, size2.unit);
            }
            else if (size1.unit < size2.unit)
            {
                return new ByteSize(size1.size + new ByteSize(size2, size1.unit).size, size1.unit);
            }

            return new ByteSize(size1.size + size2.size, size1.unit);
        }

        /// <summary>
        /// Subtracts one ByteSize from another.
        /// </summary>
        /// <returns>A new ByteSize which equals the difference between the two ByteSizes.</returns>
        /// <remarks>The size with the smallest unit to determines the
        /// unit which will be used in the resulting ByteSize.
        /// For example:  ByteSize.Kilobyte - ByteSize.Gigabyte = result is in Kilobytes
        /// </remarks>
        public static ByteSize operator -(ByteSize size1, ByteSize size2)
        {
            // The difference may be negative, and nothing clamps it at zero.
            if (size1.unit > size2.unit)
            {
                return new ByteSize(new ByteSize(size1, size2.unit).size - size2.size, size2.unit);
            }
            else if (size1.unit < size2.unit)
            {
                return new ByteSize(size1.size - new ByteSize(size2, size1.unit).size, size1.unit);
            }

            return new ByteSize(size1.size - size2.size, size1.unit);
        }

        /// <summary>
        /// Implicit conversion to long.
        /// The size returned is in bytes.
        /// </summary>
        /// <param name="value">A ByteSize.</param>
        public static implicit operator long(ByteSize value)
        {
            // The decimal-to-long cast drops the fraction: 1.0001 KiB is 1024.1024 bytes and
            // becomes 1024. A byte count beyond the range of long throws OverflowException.
            return (long)value.ToByte().size;
        }

        /// <summary>
        /// Implicit conversion to decimal.
        /// The size returned is in bytes.
        /// </summary>
        /// <param name="value">A ByteSize.</param>
        public static implicit operator decimal(ByteSize value)
        {
            return (decimal)value.ToByte().size;
        }

        /// <summary>
        /// Explicit conversion from long to ByteSize.
        /// The resulting ByteSize is in bytes. 
        /// </summary>
        /// <param name="value">A long.</param>
        public static explicit operator ByteSize(long value)
        {
            // This stays in Byte, unlike new ByteSize(decimal), which picks a binary unit:
            // (ByteSize)2048L is 2048 Byte, not 2 KiB.
            return new ByteSize((decimal)value, ByteSizeUnit.Byte);
        }
        /// <summary>
        /// Explicit conversion from decimal to ByteSize.
        /// The resulting ByteSize is in bytes. 
        /// </summary>
        /// <param name="value">A decimal.</param>
        public static explicit operator ByteSize(decimal value)
        {
            return new ByteSize(value, ByteSizeUnit.Byte);
        }

        #endregion

        #region IComparable

        /// <summary>
        /// Compares this ByteSize to another object.
        /// </summary>
        /// <param name="obj">Another object to compare.</param>
        /// <returns>An Int32 value of less than zero indicates that this ByteSize is less than the object in comparison, 
        /// zero indicates equality, and greater than zero indicates this ByteSize is greater than the object in comparison.
        /// </returns>
        public int CompareTo(object obj)
        {
            // Null and non-ByteSize arguments throw ArgumentException.
            if (obj is ByteSize)
            {
                // Compare the two ByteSizes
                ByteSize temp1 = this;
                ByteSize temp2 = (ByteSize)obj;
                // Ordering is by the full byte count. So 2048 Byte sorts after 1 KiB, and 1 kB
                // sorts before 1 KiB.
                int val = (temp1.size * (decimal)temp1.unit).CompareTo(temp2.size * (decimal)temp2.unit);
                return val;
            }
            else
                throw new ArgumentException();
        }

        #endregion
    }
}
