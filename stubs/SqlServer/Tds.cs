// Stand-in for Microsoft SQL Server: the pieces of the TDS protocol (MS-TDS) that Mono's
// System.Data.SqlClient uses with Encrypt=False - message fields, and the types of parameters,
// output parameters and result columns with their values.
namespace SqlServerStandIn
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>Reads the fields of a request message (little-endian).</summary>
    internal sealed class TdsReader
    {
        private readonly byte[] _data;
        public int Position;

        public TdsReader(byte[] data, int position) { _data = data; Position = position; }

        public bool End { get { return Position >= _data.Length; } }

        public byte Byte() { return _data[Position++]; }

        public byte[] Bytes(int count)
        {
            byte[] result = new byte[count];
            Buffer.BlockCopy(_data, Position, result, 0, count);
            Position += count;
            return result;
        }

        public ushort UShort() { return BitConverter.ToUInt16(this.Bytes(2), 0); }

        public int Int() { return BitConverter.ToInt32(this.Bytes(4), 0); }

        public long Long() { return BitConverter.ToInt64(this.Bytes(8), 0); }

        public string Unicode(int chars) { return Encoding.Unicode.GetString(this.Bytes(chars * 2)); }
    }

    /// <summary>Writes the fields of a response message (little-endian).</summary>
    internal sealed class TdsWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public int Length { get { return (int)_stream.Length; } }

        public void Byte(int value) { _stream.WriteByte((byte)value); }

        public void Bytes(byte[] value) { _stream.Write(value, 0, value.Length); }

        public void UShort(int value) { this.Bytes(BitConverter.GetBytes((ushort)value)); }

        public void Int(int value) { this.Bytes(BitConverter.GetBytes(value)); }

        public void Long(long value) { this.Bytes(BitConverter.GetBytes(value)); }

        /// <summary>A string with its length in characters in one byte.</summary>
        public void BVarchar(string value) { this.Byte(value.Length); this.Bytes(Encoding.Unicode.GetBytes(value)); }

        /// <summary>A string with its length in characters in two bytes.</summary>
        public void UsVarchar(string value) { this.UShort(value.Length); this.Bytes(Encoding.Unicode.GetBytes(value)); }

        /// <summary>A token whose body follows its two-byte length.</summary>
        public void Token(int type, TdsWriter body) { this.Byte(type); this.UShort(body.Length); this.Bytes(body.ToArray()); }

        public byte[] ToArray() { return _stream.ToArray(); }

        public void Clear() { _stream.SetLength(0); }
    }

    /// <summary>
    /// A TDS type (TYPE_INFO): the nullable fixed types, decimal, date and time, the character and
    /// binary types (long "max" ones as partially length-prefixed values), text/ntext/image and xml.
    /// </summary>
    internal sealed class TdsType
    {
        /// <summary>Cyrillic_General_CI_AS: LCID 0x419, case, kana and width insensitive.</summary>
        public static readonly byte[] DefaultCollation = { 0x19, 0x04, 0xD0, 0x00, 0x00 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public byte Code;
        public int Length;
        public byte Precision;
        public byte Scale;
        public byte[] Collation;

        public TdsType(byte code, int length) { Code = code; Length = length; }

        private bool IsFixed
        {
            get { return Code == 0x26 || Code == 0x68 || Code == 0x6D || Code == 0x6F || Code == 0x6E || Code == 0x24 || Code == 0x6A || Code == 0x6C || Code == 0x28 || Code == 0x2A; }
        }

        private bool IsText { get { return Code == 0x22 || Code == 0x23 || Code == 0x63; } }

        private bool IsPlp { get { return Code == 0xF1 || (Length == 0xFFFF && (Code == 0xA7 || Code == 0xE7 || Code == 0xA5)); } }

        private bool IsBinary { get { return Code == 0xA5 || Code == 0xAD || Code == 0x22; } }

        private bool IsUnicode { get { return Code == 0xE7 || Code == 0xEF || Code == 0x63 || Code == 0xF1; } }

        private Encoding CharEncoding
        {
            // Only the LCID in the collation's low 20 bits picks the code page here, and the fifth
            // byte is ignored; TDS uses that byte, a SQL sort id, to choose the code page whenever
            // it is nonzero.
            get { return Encoding.GetEncoding(CultureInfo.GetCultureInfo(Collation[0] | Collation[1] << 8 | (Collation[2] & 0x0F) << 16).TextInfo.ANSICodePage); }
        }

        /// <summary>The column type for values of a .NET type.</summary>
        public static TdsType For(Type type, byte scale)
        {
            if (type == typeof(int)) return new TdsType(0x26, 4);
            if (type == typeof(long)) return new TdsType(0x26, 8);
            if (type == typeof(short)) return new TdsType(0x26, 2);
            if (type == typeof(byte)) return new TdsType(0x26, 1);
            if (type == typeof(bool)) return new TdsType(0x68, 1);
            if (type == typeof(double)) return new TdsType(0x6D, 8);
            if (type == typeof(float)) return new TdsType(0x6D, 4);
            if (type == typeof(Guid)) return new TdsType(0x24, 16);
            if (type == typeof(DateTime)) return new TdsType(0x6F, 8);
            if (type == typeof(decimal)) return new TdsType(0x6A, 17) { Precision = 38, Scale = scale };
            if (type == typeof(byte[])) return new TdsType(0xA5, 0xFFFF);
            return new TdsType(0xE7, 0xFFFF) { Collation = DefaultCollation };
        }

        public static TdsType Read(TdsReader reader)
        {
            TdsType result = new TdsType(reader.Byte(), 0);
            switch (result.Code)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                    result.Length = reader.Byte();
                    break;
                case 0x6A: case 0x6C:
                    result.Length = reader.Byte();
                    result.Precision = reader.Byte();
                    result.Scale = reader.Byte();
                    break;
                case 0x28:
                    break;
                case 0x2A:
                    result.Scale = reader.Byte();
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    result.Length = reader.UShort();
                    result.Collation = reader.Bytes(5);
                    break;
                case 0xA5: case 0xAD:
                    result.Length = reader.UShort();
                    break;
                case 0x23: case 0x63:
                    result.Length = reader.Int();
                    result.Collation = reader.Bytes(5);
                    break;
                case 0x22:
                    result.Length = reader.Int();
                    break;
                case 0xF1:
                    // Typed xml is refused here, though TDS allows it: a nonzero byte at this
                    // point is followed by the names of the schema collection's database, owning
                    // schema and collection.
                    if (reader.Byte() != 0)
                        throw new NotSupportedException("Typed xml is not supported.");
                    break;
                // Other TDS types throw here, though the protocol defines them, among them time,
                // datetimeoffset, sql_variant and the non-nullable fixed-length types such as int
                // and bit.
                default:
                    throw new NotSupportedException(string.Format("TDS type 0x{0:X2} is not supported.", result.Code));
            }
            return result;
        }

        /// <summary>
        /// In column metadata, TDS puts a table name after the TYPE_INFO of a text, ntext or image
        /// column; this method writes only the TYPE_INFO.
        /// </summary>
        public void Write(TdsWriter writer)
        {
            writer.Byte(Code);
            if (Code == 0x6A || Code == 0x6C)
            {
                writer.Byte(Length);
                writer.Byte(Precision);
                writer.Byte(Scale);
            }
            else if (Code == 0x2A)
                writer.Byte(Scale);
            else if (IsFixed && Code != 0x28)
                writer.Byte(Length);
            else if (IsText)
                writer.Int(Length);
            else if (Code != 0x28 && Code != 0xF1)
                writer.UShort(Length);
            if (Collation != null)
                writer.Bytes(Collation);
            if (Code == 0xF1)
                writer.Byte(0);
        }

        public object ReadValue(TdsReader reader)
        {
            if (IsFixed)
            {
                int length = reader.Byte();
                return length == 0 ? DBNull.Value : this.FromBytes(reader.Bytes(length));
            }
            // Here a text, ntext or image value is only its four-byte length and its bytes; in a
            // TDS row such a value first carries a text pointer and an eight-byte timestamp, and a
            // null is sent as a zero-length pointer.
            if (IsText)
            {
                int length = reader.Int();
                return length == -1 ? DBNull.Value : this.FromBytes(reader.Bytes(length));
            }
            if (IsPlp)
            {
                if (reader.Long() == -1)
                    return DBNull.Value;
                MemoryStream data = new MemoryStream();
                for (int chunk = reader.Int(); chunk != 0; chunk = reader.Int())
                    data.Write(reader.Bytes(chunk), 0, chunk);
                return this.FromBytes(data.ToArray());
            }
            int size = reader.UShort();
            return size == 0xFFFF ? DBNull.Value : this.FromBytes(reader.Bytes(size));
        }

        public void WriteValue(TdsWriter writer, object value)
        {
            byte[] data = value is DBNull ? null : this.ToBytes(value);
            if (IsFixed)
            {
                writer.Byte(data == null ? 0 : data.Length);
            }
            else if (IsPlp)
            {
                writer.Long(data == null ? -1 : data.Length);
                if (data != null && data.Length > 0)
                {
                    writer.Int(data.Length);
                    writer.Bytes(data);
                }
                if (data != null)
                    writer.Int(0);
                return;
            }
            else if (IsText)
                writer.Int(data == null ? -1 : data.Length);
            else
                writer.UShort(data == null ? 0xFFFF : data.Length);
            if (data != null)
                writer.Bytes(data);
        }

        private object FromBytes(byte[] b)
        {
            switch (Code)
            {
                case 0x26:
                    return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                case 0x68:
                    return b[0] != 0;
                case 0x6D:
                    return b.Length == 4 ? BitConverter.ToSingle(b, 0) : (object)BitConverter.ToDouble(b, 0);
                case 0x24:
                    return new Guid(b);
                case 0x6F:
                    // datetime: days since 1900 and 1/300 seconds; smalldatetime: days and minutes.
                    return b.Length == 4 ? Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)) : Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3);
                case 0x6E:
                    return (b.Length == 4 ? BitConverter.ToInt32(b, 0) : (long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
                case 0x28:
                    return DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16);
                case 0x2A:
                    long time = 0;
                    for (int i = b.Length - 4; i >= 0; i--)
                        time = time << 8 | b[i];
                    int days = b[b.Length - 3] | b[b.Length - 2] << 8 | b[b.Length - 1] << 16;
                    return DateTime.MinValue.AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - Scale));
                case 0x6A: case 0x6C:
                    int[] bits = new int[3];
                    // Only magnitude bytes 1 to 12 are read, the 96 bits a .NET decimal holds, and
                    // any higher bytes are ignored; TDS sends up to 16 such bytes, for precision
                    // up to 38.
                    for (int i = 1; i < b.Length && i < 13; i++)
                        bits[(i - 1) / 4] |= b[i] << ((i - 1) % 4 * 8);
                    return new decimal(bits[0], bits[1], bits[2], b[0] == 0, Scale);
            }
            if (IsBinary)
                return b;
            return IsUnicode ? Encoding.Unicode.GetString(b).TrimStart('\uFEFF') : this.CharEncoding.GetString(b);
        }

        private byte[] ToBytes(object value)
        {
            switch (Code)
            {
                case 0x26:
                    byte[] integer = new byte[Length];
                    Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt64(value)), 0, integer, 0, Length);
                    return integer;
                case 0x68:
                    return new byte[] { (byte)((bool)value ? 1 : 0) };
                case 0x6D:
                    return Length == 4 ? BitConverter.GetBytes((float)value) : BitConverter.GetBytes((double)value);
                case 0x24:
                    return ((Guid)value).ToByteArray();
                case 0x6F:
                    DateTime date = (DateTime)value;
                    byte[] result = new byte[8];
                    Buffer.BlockCopy(BitConverter.GetBytes((date.Date - Epoch).Days), 0, result, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)Math.Round(date.TimeOfDay.Ticks * 3 / 100000.0)), 0, result, 4, 4);
                    return result;
                case 0x6E:
                    long money = (long)Math.Round((decimal)value * 10000m);
                    return Length == 4 ? BitConverter.GetBytes((int)money) : new byte[] { (byte)(money >> 32), (byte)(money >> 40), (byte)(money >> 48), (byte)(money >> 56), (byte)money, (byte)(money >> 8), (byte)(money >> 16), (byte)(money >> 24) };
                case 0x28:
                    int day = (((DateTime)value).Date - DateTime.MinValue).Days;
                    return new byte[] { (byte)day, (byte)(day >> 8), (byte)(day >> 16) };
                case 0x2A:
                    int timeLength = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                    byte[] stamp = new byte[timeLength + 3];
                    Buffer.BlockCopy(BitConverter.GetBytes(((DateTime)value).TimeOfDay.Ticks / (long)Math.Pow(10, 7 - Scale)), 0, stamp, 0, timeLength);
                    Buffer.BlockCopy(new TdsType(0x28, 0).ToBytes(value), 0, stamp, timeLength, 3);
                    return stamp;
                case 0x6A: case 0x6C:
                    decimal number = Math.Round((decimal)value, Scale);
                    decimal mantissa = Math.Abs(number);
                    for (int i = 0; i < Scale; i++)
                        mantissa *= 10;
                    int[] parts = decimal.GetBits(decimal.Truncate(mantissa));
                    byte[] digits = new byte[Length];
                    digits[0] = (byte)(number < 0 ? 0 : 1);
                    for (int i = 1; i < Length && i < 13; i++)
                        digits[i] = (byte)(parts[(i - 1) / 4] >> ((i - 1) % 4 * 8));
                    return digits;
            }
            if (IsBinary)
                return (byte[])value;
            return IsUnicode ? Encoding.Unicode.GetBytes((string)value) : this.CharEncoding.GetBytes((string)value);
        }

        /// <summary>A value converted to the .NET type that this type carries, as an assignment does.</summary>
        public object Coerce(object value)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            switch (Code)
            {
                case 0x26:
                    long integer = value is string ? long.Parse((string)value, Invariant) : Convert.ToInt64(value, Invariant);
                    return Length == 1 ? (byte)integer : Length == 2 ? (short)integer : Length == 4 ? checked((int)integer) : (object)integer;
                case 0x68:
                    return value is string ? (string)value == "1" || string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(value, Invariant);
                case 0x6D:
                    return Length == 4 ? Convert.ToSingle(value, Invariant) : (object)Convert.ToDouble(value, Invariant);
                case 0x24:
                    return value is Guid ? value : value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
                case 0x6F: case 0x28: case 0x2A:
                    return value is DateTime ? value : DateTime.Parse(value.ToString(), Invariant);
                case 0x6E: case 0x6A: case 0x6C:
                    return Convert.ToDecimal(value, Invariant);
            }
            if (IsBinary)
                return value is byte[] ? value : Encoding.UTF8.GetBytes(Convert.ToString(value, Invariant));
            return value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, Invariant);
        }
    }
}
