// Part of the SQL Server stand-in (see Program.cs), used on machines without SQL Server.
// Mapping between TDS data types and .NET values (as read from and given to Npgsql).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Melretro.SQLsafe.Stubs.SqlServer
{
    /// <summary>
    /// Translates between TDS wire data and .NET values. TypeInfo.Read parses a parameter's
    /// TYPE_INFO from a TdsReader. ReadValue on that same instance then decodes the value, because
    /// the stored type byte, length, precision and scale decide how many bytes it consumes. In the
    /// other direction, ForColumn picks a TYPE_INFO from a result column's .NET type, and
    /// WriteTypeInfo puts it into column metadata. WriteValue then writes each row's value in the
    /// matching layout.
    /// </summary>
    internal static class TdsType
    {
        public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, Int8 = 0x7F;
        public const byte Flt4 = 0x3B, Flt8 = 0x3E, Money = 0x3C, Money4 = 0x7A, DateTime = 0x3D, DateTime4 = 0x3A;
        public const byte Guid = 0x24, IntN = 0x26, BitN = 0x68, FltN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F;
        public const byte DecimalN = 0x6A, NumericN = 0x6C, Decimal = 0x37, Numeric = 0x3F;
        public const byte DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B;
        public const byte BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF;
        public const byte NVarChar = 0xE7, NChar = 0xEF, Image = 0x22, Text = 0x23, NText = 0x63;
    }

    /// <summary>TYPE_INFO of a column, parameter or return value.</summary>
    internal sealed class TypeInfo
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly System.DateTime SqlEpoch = new System.DateTime(1900, 1, 1);

        public byte Type;
        public int MaxLen;
        public byte Precision;
        public byte Scale;

        private bool IsPlp { get { return MaxLen == 0xFFFF && (Type == TdsType.NVarChar || Type == TdsType.BigVarBinary || Type == TdsType.BigVarChar); } }
        private bool IsUnicode { get { return Type == TdsType.NVarChar || Type == TdsType.NChar || Type == TdsType.NText; } }

        // ---- reading request parameters ----

        public static TypeInfo Read(TdsReader r)
        {
            var t = new TypeInfo { Type = r.Byte() };
            switch (t.Type)
            {
                case TdsType.Null: case TdsType.Int1: case TdsType.Bit: case TdsType.Int2: case TdsType.Int4:
                case TdsType.Int8: case TdsType.Flt4: case TdsType.Flt8: case TdsType.Money: case TdsType.Money4:
                case TdsType.DateTime: case TdsType.DateTime4: case TdsType.DateN:
                    break;
                case TdsType.Guid: case TdsType.IntN: case TdsType.BitN: case TdsType.FltN: case TdsType.MoneyN:
                case TdsType.DateTimeN:
                    t.MaxLen = r.Byte();
                    break;
                case TdsType.DecimalN: case TdsType.NumericN: case TdsType.Decimal: case TdsType.Numeric:
                    t.MaxLen = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte();
                    break;
                case TdsType.TimeN: case TdsType.DateTime2N: case TdsType.DateTimeOffsetN:
                    t.Scale = r.Byte();
                    break;
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                    t.MaxLen = r.UShort();
                    break;
                case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar:
                    // The five collation bytes are skipped, and Decode always turns varchar, char
                    // and text bytes into strings as Latin-1. SQL Server instead uses the code
                    // page of the collation that was sent.
                    t.MaxLen = r.UShort(); r.Bytes(5);
                    break;
                case TdsType.Image:
                    t.MaxLen = r.Int();
                    break;
                case TdsType.Text: case TdsType.NText:
                    t.MaxLen = r.Int(); r.Bytes(5);
                    break;
                default:
                    // Types outside this list, such as xml, sql_variant or table-valued
                    // parameters, throw here, although SQL Server accepts them.
                    throw new NotSupportedException(string.Format("TDS parameter type 0x{0:X2} is not supported by the stand-in", t.Type));
            }
            return t;
        }

        /// <summary>Reads a parameter value; returns DBNull.Value for NULL.</summary>
        public object ReadValue(TdsReader r)
        {
            switch (Type)
            {
                case TdsType.Null: return DBNull.Value;
                case TdsType.Int1: return (short)r.Byte();
                case TdsType.Bit: return r.Byte() != 0;
                case TdsType.Int2: return (short)r.UShort();
                case TdsType.Int4: return r.Int();
                case TdsType.Int8: return r.Long();
                case TdsType.Flt4: return BitConverter.ToSingle(r.Bytes(4), 0);
                case TdsType.Flt8: return BitConverter.ToDouble(r.Bytes(8), 0);
                case TdsType.Money: return ReadMoney(r, 8);
                case TdsType.Money4: return ReadMoney(r, 4);
                case TdsType.DateTime: return ReadDateTime(r, 8);
                case TdsType.DateTime4: return ReadDateTime(r, 4);
            }

            if (Type == TdsType.Image || Type == TdsType.Text || Type == TdsType.NText)
            {
                int len = r.Int();
                return len < 0 ? (object)DBNull.Value : Decode(r.Bytes(len));
            }
            if (Type == TdsType.BigVarBinary || Type == TdsType.BigBinary || Type == TdsType.BigVarChar
                || Type == TdsType.BigChar || Type == TdsType.NVarChar || Type == TdsType.NChar)
            {
                if (IsPlp)
                    return ReadPlp(r);
                int len = r.UShort();
                return len == 0xFFFF ? (object)DBNull.Value : Decode(r.Bytes(len));
            }

            int n = r.Byte();
            if (n == 0)
                return DBNull.Value;
            switch (Type)
            {
                case TdsType.Guid: return new Guid(r.Bytes(16));
                case TdsType.IntN:
                    return n == 1 ? (short)r.Byte() : n == 2 ? (short)r.UShort() : n == 4 ? (object)r.Int() : r.Long();
                case TdsType.BitN: return r.Byte() != 0;
                case TdsType.FltN: return n == 4 ? (object)BitConverter.ToSingle(r.Bytes(4), 0) : BitConverter.ToDouble(r.Bytes(8), 0);
                case TdsType.MoneyN: return ReadMoney(r, n);
                case TdsType.DateTimeN: return ReadDateTime(r, n);
                case TdsType.DecimalN: case TdsType.NumericN: case TdsType.Decimal: case TdsType.Numeric:
                {
                    bool positive = r.Byte() == 1;
                    var mag = new byte[16];
                    Array.Copy(r.Bytes(n - 1), mag, n - 1);
                    // Values whose magnitude needs more than 96 bits are rejected here, although a
                    // SQL Server decimal holds up to 38 digits in a 128-bit magnitude.
                    if (BitConverter.ToInt32(mag, 12) != 0)
                        throw new OverflowException("decimal parameter value is too large");
                    return new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), !positive, Scale);
                }
                case TdsType.DateN: return ReadDate(r);
                case TdsType.TimeN: return ReadTime(r, n);
                case TdsType.DateTime2N:
                {
                    var time = ReadTime(r, n - 3);
                    return ReadDate(r) + time;
                }
                case TdsType.DateTimeOffsetN:
                {
                    var time = ReadTime(r, n - 5);
                    var utc = ReadDate(r) + time;
                    r.UShort(); // offset in minutes; the value itself is UTC
                    // The offset is dropped, so the parameter arrives as a plain UTC DateTime,
                    // whereas SQL Server keeps the offset as part of the datetimeoffset value.
                    return System.DateTime.SpecifyKind(utc, DateTimeKind.Utc);
                }
            }
            throw new NotSupportedException("unexpected parameter type");
        }

        private object ReadPlp(TdsReader r)
        {
            ulong total = r.ULong();
            if (total == ulong.MaxValue)
                return DBNull.Value;
            var data = new List<byte>();
            while (true)
            {
                int chunk = r.Int();
                if (chunk == 0)
                    break;
                data.AddRange(r.Bytes(chunk));
            }
            return Decode(data.ToArray());
        }

        private object Decode(byte[] bytes)
        {
            if (IsUnicode)
                return Encoding.Unicode.GetString(bytes);
            if (Type == TdsType.BigVarChar || Type == TdsType.BigChar || Type == TdsType.Text)
                return Encoding.Latin1.GetString(bytes);
            return bytes;
        }

        private static decimal ReadMoney(TdsReader r, int n)
        {
            if (n == 4)
                return r.Int() / 10000m;
            long hi = r.Int();
            long lo = r.UInt();
            return ((hi << 32) | lo) / 10000m;
        }

        private static System.DateTime ReadDateTime(TdsReader r, int n)
        {
            if (n == 4)
                return SqlEpoch.AddDays(r.UShort()).AddMinutes(r.UShort());
            // rounded to whole milliseconds, as SqlClient does when it reads a datetime
            int days = r.Int();
            uint ticks300 = r.UInt();
            return SqlEpoch.AddDays(days).AddMilliseconds(Math.Round(ticks300 * 10.0 / 3.0));
        }

        private static System.DateTime ReadDate(TdsReader r)
        {
            int days = r.Byte() | (r.Byte() << 8) | (r.Byte() << 16);
            return System.DateTime.MinValue.AddDays(days);
        }

        private TimeSpan ReadTime(TdsReader r, int len)
        {
            long units = 0;
            for (int i = 0; i < len; i++)
                units |= (long)r.Byte() << (8 * i);
            for (int i = Scale; i < 7; i++)
                units *= 10;
            return new TimeSpan(units);
        }

        // ---- writing result columns and return values ----

        /// <summary>Chooses the TDS type for a PostgreSQL result column of the given .NET type.</summary>
        public static TypeInfo ForColumn(Type clrType, string declaredType, IEnumerable<object> values)
        {
            // Apart from tinyint, the result column type comes from the .NET type rather than the
            // declared column type. Text and any unmapped type go out as nvarchar(max), decimals
            // as decimal(38, s), and DateTime as datetime2(7). SQL Server reports each column's
            // declared type, length and precision instead.
            if (declaredType == "tinyint") return new TypeInfo { Type = TdsType.IntN, MaxLen = 1 };
            if (clrType == typeof(bool)) return new TypeInfo { Type = TdsType.BitN, MaxLen = 1 };
            if (clrType == typeof(short)) return new TypeInfo { Type = TdsType.IntN, MaxLen = 2 };
            if (clrType == typeof(int)) return new TypeInfo { Type = TdsType.IntN, MaxLen = 4 };
            if (clrType == typeof(long)) return new TypeInfo { Type = TdsType.IntN, MaxLen = 8 };
            if (clrType == typeof(float)) return new TypeInfo { Type = TdsType.FltN, MaxLen = 4 };
            if (clrType == typeof(double)) return new TypeInfo { Type = TdsType.FltN, MaxLen = 8 };
            if (clrType == typeof(Guid)) return new TypeInfo { Type = TdsType.Guid, MaxLen = 16 };
            if (clrType == typeof(System.DateTime)) return new TypeInfo { Type = TdsType.DateTime2N, Scale = 7 };
            if (clrType == typeof(DateOnly)) return new TypeInfo { Type = TdsType.DateN };
            if (clrType == typeof(TimeOnly)) return new TypeInfo { Type = TdsType.TimeN, Scale = 7 };
            if (clrType == typeof(byte[])) return new TypeInfo { Type = TdsType.BigVarBinary, MaxLen = 0xFFFF };
            if (clrType == typeof(char)) return new TypeInfo { Type = TdsType.NChar, MaxLen = 2 };
            if (clrType == typeof(decimal))
            {
                // The scale is fixed per column in TDS: use the largest scale among the values.
                byte scale = 0;
                foreach (var v in values)
                    if (v is decimal d)
                        scale = Math.Max(scale, (byte)((decimal.GetBits(d)[3] >> 16) & 0xFF));
                return new TypeInfo { Type = TdsType.DecimalN, MaxLen = 17, Precision = 38, Scale = scale };
            }
            return new TypeInfo { Type = TdsType.NVarChar, MaxLen = 0xFFFF };   // text and everything else as a string
        }

        public void WriteTypeInfo(TdsWriter w)
        {
            w.Byte(Type);
            switch (Type)
            {
                case TdsType.IntN: case TdsType.BitN: case TdsType.FltN: case TdsType.Guid:
                    w.Byte((byte)MaxLen); break;
                case TdsType.DecimalN:
                    w.Byte((byte)MaxLen); w.Byte(Precision); w.Byte(Scale); break;
                case TdsType.DateTime2N: case TdsType.TimeN:
                    w.Byte(Scale); break;
                case TdsType.BigVarBinary:
                    w.UShort((ushort)MaxLen); break;
                case TdsType.NVarChar: case TdsType.NChar:
                    w.UShort((ushort)MaxLen); w.Bytes(Collation); break;
            }
        }

        public void WriteValue(TdsWriter w, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (Type)
            {
                case TdsType.NVarChar:
                case TdsType.BigVarBinary:
                {
                    if (isNull) { w.ULong(ulong.MaxValue); return; }
                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(ToText(value));
                    w.ULong((ulong)data.Length);
                    if (data.Length > 0) { w.Int(data.Length); w.Bytes(data); }
                    w.Int(0);
                    return;
                }
                case TdsType.NChar:
                    if (isNull) { w.UShort(0xFFFF); return; }
                    w.UShort(2); w.Unicode(value.ToString().PadRight(1).Substring(0, 1));
                    return;
            }
            if (isNull) { w.Byte(0); return; }
            switch (Type)
            {
                case TdsType.IntN:
                    w.Byte((byte)MaxLen);
                    long l = Convert.ToInt64(value);
                    if (MaxLen == 1) w.Byte((byte)l);
                    else if (MaxLen == 2) w.UShort((ushort)(short)l);
                    else if (MaxLen == 4) w.Int((int)l);
                    else w.Long(l);
                    return;
                case TdsType.BitN:
                    w.Byte(1); w.Byte((bool)value ? (byte)1 : (byte)0); return;
                case TdsType.FltN:
                    w.Byte((byte)MaxLen);
                    if (MaxLen == 4) w.Bytes(BitConverter.GetBytes(Convert.ToSingle(value)));
                    else w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    return;
                case TdsType.Guid:
                    w.Byte(16); w.Bytes(((Guid)value).ToByteArray()); return;
                case TdsType.DecimalN:
                {
                    // the column scale is at least the value's scale: scale the integer up to it
                    decimal d = (decimal)value;
                    int[] bits = decimal.GetBits(d);
                    int current = (bits[3] >> 16) & 0xFF;
                    var mag = new System.Numerics.BigInteger(new decimal(bits[0], bits[1], bits[2], false, 0));
                    mag *= System.Numerics.BigInteger.Pow(10, Scale - current);
                    var raw = new byte[16];
                    byte[] magBytes = mag.ToByteArray(isUnsigned: true);
                    Array.Copy(magBytes, raw, Math.Min(16, magBytes.Length));
                    w.Byte(17); w.Byte(d < 0 ? (byte)0 : (byte)1); w.Bytes(raw);
                    return;
                }
                case TdsType.DateTime2N:
                {
                    var dt = (System.DateTime)value;
                    w.Byte(8);
                    WriteTime(w, dt.TimeOfDay.Ticks);
                    WriteDate(w, DateOnly.FromDateTime(dt));
                    return;
                }
                case TdsType.DateN:
                    w.Byte(3);
                    WriteDate(w, (DateOnly)value);
                    return;
                case TdsType.TimeN:
                    w.Byte(5);
                    WriteTime(w, ((TimeOnly)value).Ticks);
                    return;
            }
            throw new NotSupportedException("unexpected column type");
        }

        private static void WriteTime(TdsWriter w, long ticks)
        {
            for (int i = 0; i < 5; i++) w.Byte((byte)(ticks >> (8 * i)));   // scale 7 = 100 ns units
        }

        private static void WriteDate(TdsWriter w, DateOnly date)
        {
            int days = date.DayNumber;                                     // days since 0001-01-01
            for (int i = 0; i < 3; i++) w.Byte((byte)(days >> (8 * i)));
        }

        private static string ToText(object value)
        {
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }
    }
}
