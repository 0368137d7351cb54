// Part of the SQL Server stand-in (see Program.cs): the TDS data types it reads from requests
// and writes into results (MS-TDS 2.2.5.4).
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Maps column declarations and parameter types onto a small set of TDS types, reads the types and
/// values of RPC parameters, and writes column metadata and values back for TdsSession.
/// </summary>
sealed class TdsType
{
    public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, MoneyN = 0x6E,
        DateTimeN = 0x6F, Guid = 0x24,
        NVarChar = 0xE7, NChar = 0xEF, VarChar = 0xA7, Char = 0xAF, VarBinary = 0xA5, Binary = 0xAD,
        NText = 0x63, Text = 0x23, Image = 0x22;

    /// <summary>Max length of NVARCHAR(MAX) and VARBINARY(MAX): their values are sent in chunks (PLP).</summary>
    public const int Max = 0xFFFF;

    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

    public byte Id;
    public int Length;
    public byte Precision, Scale;

    public TdsType(byte id, int length, byte precision = 0, byte scale = 0)
    {
        Id = id;
        Length = length;
        Precision = precision;
        Scale = scale;
    }

    private bool IsText => Id is NVarChar or NChar or VarChar or Char or NText or Text;

    private bool IsBinary => Id is VarBinary or Binary or Image;

    /// <summary>The type of a column declared as decl ("NVARCHAR(50)", "DECIMAL(10,2)"...).</summary>
    public static TdsType FromDeclared(string decl)
    {
        Match m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+)\s*(?:,\s*(\d+)\s*)?\))?");
        string name = m.Groups[1].Value.ToUpperInvariant();
        int size = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        byte scale = m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)0;

        switch (name)
        {
            case "INT": case "INTEGER": return new TdsType(IntN, 4);
            case "BIGINT": return new TdsType(IntN, 8);
            case "SMALLINT": return new TdsType(IntN, 2);
            case "TINYINT": return new TdsType(IntN, 1);
            case "BIT": return new TdsType(BitN, 1);
            case "REAL": return new TdsType(FltN, 4);
            case "FLOAT": case "DOUBLE": return new TdsType(FltN, 8);
            case "DECIMAL": case "NUMERIC": return new TdsType(DecimalN, 17, (byte)(size > 0 ? size : 18), scale);
            // MONEY is described to the client as DECIMAL(19,4), unlike SQL Server, which sends a
            // MONEY column in its own type.
            case "MONEY": return new TdsType(DecimalN, 17, 19, 4);
            // DATE, DATETIME2 and SMALLDATETIME all go out as DATETIME, whereas SQL Server sends
            // each in its own type, so a DATE value gains a midnight time and DATETIME2 keeps only
            // DATETIME precision.
            case "DATETIME": case "DATE": case "DATETIME2": case "SMALLDATETIME": return new TdsType(DateTimeN, 8);
            case "UNIQUEIDENTIFIER": return new TdsType(Guid, 16);
            case "VARBINARY": case "BINARY": case "IMAGE": case "BLOB": return new TdsType(VarBinary, size > 0 && size <= 8000 ? size : Max);
            // Every other declaration, CHAR, VARCHAR and TEXT included, becomes NVARCHAR, whereas
            // SQL Server keeps non-Unicode types with their collation.
            default: return new TdsType(NVarChar, size > 0 && size <= 4000 ? size * 2 : Max);
        }
    }

    /// <summary>The type SQL Server would give an expression column holding these values.</summary>
    public static TdsType FromValues(IEnumerable<object> values)
    {
        TdsType type = null;

        foreach (object value in values)
        {
            TdsType next = value switch
            {
                long l => new TdsType(IntN, l >= int.MinValue && l <= int.MaxValue ? 4 : 8),
                double => new TdsType(FltN, 8),
                byte[] => new TdsType(VarBinary, Max),
                string => new TdsType(NVarChar, Max),
                _ => null,
            };

            if (next != null && (type == null || (type.Id == IntN && next.Id == IntN && next.Length > type.Length) || (type.Id == IntN && next.Id != IntN)))
                type = next;
        }

        return type ?? new TdsType(IntN, 4);
    }

    /// <summary>The form in which a value of this type is written back (output parameters).</summary>
    public TdsType ForResult()
    {
        return Id switch
        {
            0x30 or 0x34 or 0x38 or 0x7F or 0x1F => new TdsType(IntN, Id == 0x30 ? 1 : Id == 0x34 ? 2 : Id == 0x7F ? 8 : 4),
            0x32 => new TdsType(BitN, 1),
            0x3B or 0x3E => new TdsType(FltN, Id == 0x3B ? 4 : 8),
            0x3D or 0x3A => new TdsType(DateTimeN, 8),
            0x3C or 0x7A or MoneyN => new TdsType(DecimalN, 17, 19, 4),
            NumericN => new TdsType(DecimalN, 17, Precision, Scale),
            NVarChar or NChar => new TdsType(NVarChar, Length),
            _ when IsText => new TdsType(NVarChar, Max),
            _ when IsBinary => new TdsType(VarBinary, Length > 0 && Length <= 8000 && Id != Image ? Length : Max),
            _ => this,
        };
    }

    public static TdsType Read(BinaryReader r)
    {
        byte id = r.ReadByte();

        switch (id)
        {
            case 0x1F: return new TdsType(id, 0);
            case 0x30: case 0x32: return new TdsType(id, 1);
            case 0x34: return new TdsType(id, 2);
            case 0x38: case 0x3A: case 0x3B: case 0x7A: return new TdsType(id, 4);
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: return new TdsType(id, 8);
            case IntN: case BitN: case FltN: case MoneyN: case DateTimeN: case Guid:
                return new TdsType(id, r.ReadByte());
            case DecimalN: case NumericN:
                return new TdsType(id, r.ReadByte(), r.ReadByte(), r.ReadByte());
            case NVarChar: case NChar: case VarChar: case Char:
                {
                    var type = new TdsType(id, r.ReadUInt16());
                    // The collation is read past and not used: VARCHAR, CHAR and TEXT values are
                    // later decoded as Latin-1 whatever code page it names, unlike SQL Server.
                    r.ReadBytes(Collation.Length);
                    return type;
                }
            case VarBinary: case Binary: return new TdsType(id, r.ReadUInt16());
            case NText: case Text:
                {
                    var type = new TdsType(id, r.ReadInt32());
                    r.ReadBytes(Collation.Length);
                    return type;
                }
            case Image: return new TdsType(id, r.ReadInt32());
            // Types with no case here, such as DATE, TIME, DATETIME2, DATETIMEOFFSET, XML and
            // table-valued parameters, throw, whereas SQL Server accepts them as parameters.
            default: throw new NotSupportedException("TDS type 0x" + id.ToString("X2") + " is not supported by the stand-in");
        }
    }

    /// <summary>Reads a parameter value: long, double, decimal, DateTime, Guid, string, byte[] or null.</summary>
    public object ReadValue(BinaryReader r)
    {
        byte[] data;

        if (Id is 0x1F)
            return null;
        if (Id is 0x30 or 0x32 or 0x34 or 0x38 or 0x3A or 0x3B or 0x3C or 0x3D or 0x3E or 0x7A or 0x7F)
            data = r.ReadBytes(Length);
        else if (Id is NVarChar or NChar or VarChar or Char or VarBinary or Binary)
            data = Length == Max ? ReadPlp(r) : ReadBytesOrNull(r, r.ReadUInt16(), 0xFFFF);
        else if (Id is NText or Text or Image)
            data = ReadBytesOrNull(r, r.ReadInt32(), -1);
        else
            data = ReadBytesOrNull(r, r.ReadByte(), 0);

        if (data == null)
            return null;

        switch (Id)
        {
            case NVarChar: case NChar: case NText: return Encoding.Unicode.GetString(data);
            case VarChar: case Char: case Text: return Encoding.Latin1.GetString(data);
            case VarBinary: case Binary: case Image: return data;
            case Guid: return new Guid(data);
            case 0x32: case BitN: return data[0] != 0;
            case 0x3B: case 0x3E: case FltN: return data.Length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
            case 0x3C: case 0x7A: case MoneyN:
                long money = data.Length == 4 ? BitConverter.ToInt32(data) : ((long)BitConverter.ToInt32(data) << 32) | BitConverter.ToUInt32(data, 4);
                return money / 10000m;
            case 0x3A: case 0x3D: case DateTimeN:
                if (data.Length == 4)
                    return Epoch.AddDays(BitConverter.ToUInt16(data)).AddMinutes(BitConverter.ToUInt16(data, 2));
                return Epoch.AddDays(BitConverter.ToInt32(data)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) / 0.3));
            case DecimalN: case NumericN:
                var magnitude = new BigInteger(data.AsSpan(1), isUnsigned: true);
                decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, Scale);
                return data[0] == 1 ? value : -value;
            default:
                long integer = 0;
                for (int i = data.Length - 1; i >= 0; i--)
                    integer = integer << 8 | data[i];
                return data.Length switch { 1 => integer, 2 => (short)integer, 4 => (int)integer, _ => integer };
        }
    }

    private static byte[] ReadBytesOrNull(BinaryReader r, int length, int nullLength)
    {
        return length == nullLength ? null : r.ReadBytes(length);
    }

    private static byte[] ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue)
            return null;

        var data = new MemoryStream();
        for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
            data.Write(r.ReadBytes((int)chunk));
        return data.ToArray();
    }

    private static readonly Dictionary<(byte, int), byte> Fixed = new Dictionary<(byte, int), byte>
    {
        [(IntN, 1)] = 0x30, [(IntN, 2)] = 0x34, [(IntN, 4)] = 0x38, [(IntN, 8)] = 0x7F,
        [(BitN, 1)] = 0x32, [(FltN, 4)] = 0x3B, [(FltN, 8)] = 0x3E, [(DateTimeN, 8)] = 0x3D,
    };

    private bool IsFixed;

    /// <summary>
    /// The type of a NOT NULL column: SQL Server sends its fixed-length form where there is one,
    /// and the client reads the values of such a column without a length.
    /// </summary>
    public TdsType NotNull()
    {
        return new TdsType(Id, Length, Precision, Scale) { IsFixed = Fixed.ContainsKey((Id, Length)) };
    }

    /// <summary>TYPE_INFO of a result column or return value; only the types made by FromDeclared.</summary>
    public void Write(BinaryWriter w)
    {
        if (IsFixed)
        {
            w.Write(Fixed[(Id, Length)]);
            return;
        }

        w.Write(Id);

        if (Id == DecimalN)
        {
            w.Write((byte)Length);
            w.Write(Precision);
            w.Write(Scale);
        }
        else if (Id is NVarChar or VarBinary)
        {
            w.Write((ushort)Length);
            if (Id == NVarChar)
                w.Write(Collation);
        }
        else
            w.Write((byte)Length);
    }

    /// <summary>Writes a value, as SQLite or a parameter gives it, in this type.</summary>
    public void WriteValue(BinaryWriter w, object value)
    {
        if (value == null || value is DBNull)
        {
            if (Length == Max)
                w.Write(ulong.MaxValue);
            else if (Id is NVarChar or VarBinary)
                w.Write((ushort)0xFFFF);
            else
                w.Write((byte)0);
            return;
        }

        var invariant = CultureInfo.InvariantCulture;
        byte[] data;

        switch (Id)
        {
            case IntN:
                data = BitConverter.GetBytes(Convert.ToInt64(value, invariant))[..Length];
                break;
            case BitN:
                data = new[] { (byte)(Convert.ToInt64(value, invariant) != 0 ? 1 : 0) };
                break;
            case FltN:
                data = Length == 4 ? BitConverter.GetBytes(Convert.ToSingle(value, invariant)) : BitConverter.GetBytes(Convert.ToDouble(value, invariant));
                break;
            case DecimalN:
                decimal d = Math.Round(Convert.ToDecimal(value, invariant), Scale);
                var magnitude = new BigInteger(Math.Abs(d) * (decimal)BigInteger.Pow(10, Scale));
                data = new byte[17];
                data[0] = (byte)(d < 0 ? 0 : 1);
                magnitude.TryWriteBytes(data.AsSpan(1), out _, isUnsigned: true);
                break;
            case DateTimeN:
                DateTime dt = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, invariant), invariant);
                data = BitConverter.GetBytes((dt.Date - Epoch).Days).Concat(BitConverter.GetBytes((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3))).ToArray();
                break;
            case Guid:
                data = (value as Guid? ?? (value is byte[] bytes ? new Guid(bytes) : System.Guid.Parse(Convert.ToString(value, invariant)))).ToByteArray();
                break;
            case NVarChar:
                data = Encoding.Unicode.GetBytes(ToText(value));
                break;
            default:
                data = value as byte[] ?? Encoding.UTF8.GetBytes(ToText(value));
                break;
        }

        if (Length == Max)
        {
            w.Write((ulong)data.Length);
            if (data.Length > 0)
            {
                w.Write((uint)data.Length);
                w.Write(data);
            }
            w.Write(0u);
        }
        else
        {
            if (Id is NVarChar or VarBinary)
                w.Write((ushort)data.Length);
            else if (!IsFixed)
                w.Write((byte)data.Length);
            w.Write(data);
        }
    }

    public static string ToText(object value)
    {
        return value switch
        {
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            Guid g => g.ToString("D").ToUpperInvariant(),
            byte[] b => Encoding.UTF8.GetString(b),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
    }
}
