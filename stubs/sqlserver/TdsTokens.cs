// STAND-IN for the old system's SQL Server: the TDS tokens the stand-in writes and the RPC
// parameter values it reads (see Program.cs).
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Talroria.Stubs.SqlServer;

/// <summary>The SQL Server types the stand-in answers in: bigint, int, bit, datetime, decimal(p,s), nvarchar.</summary>
public readonly record struct SqlType(string Kind, byte Precision = 0, byte Scale = 0)
{
    public static readonly SqlType BigInt = new("bigint"), Int = new("int"), Bit = new("bit"), DateTime = new("datetime"), NVarChar = new("nvarchar");
    public static SqlType Decimal(int p, int s) => new("decimal", (byte)p, (byte)s);
    public bool IsNumeric => Kind is "bigint" or "int" or "bit" or "decimal";

    /// <summary>A declared column or CAST type name, e.g. "decimal(18, 4)", "nvarchar(100)", "datetime".</summary>
    public static SqlType Parse(string? declared)
    {
        var t = (declared ?? "").Trim().ToLowerInvariant();
        if (t.StartsWith("bigint")) return BigInt;
        if (t.StartsWith("bit")) return Bit;
        if (t is "int" or "integer" or "smallint" or "tinyint") return Int;
        if (t.StartsWith("date") || t.StartsWith("smalldatetime")) return DateTime;
        if (t.StartsWith("decimal") || t.StartsWith("numeric"))
        {
            var n = t.Split('(', ',', ')').Skip(1).Where(x => x.Trim().Length > 0).Select(x => int.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return Decimal(n.Length > 0 ? n[0] : 18, n.Length > 1 ? n[1] : 0);
        }
        // money, float and real all become decimal(19, 4) here, and smallint, tinyint and date
        // become int and datetime above, while SQL Server keeps each as its own type.
        if (t is "money" or "float" or "real") return Decimal(19, 4);
        return NVarChar;
    }
}

internal sealed class TokenWriter
{
    private readonly MemoryStream _s = new();
    public byte[] ToArray() => _s.ToArray();

    public static void BVarChar(Stream s, string v)
    {
        s.WriteByte((byte)v.Length);
        s.Write(Encoding.Unicode.GetBytes(v));
    }

    /// <summary>A token with a USHORT length before its body (or none, for fixed-length tokens).</summary>
    public void Token(byte token, byte[] body, bool withLength = true)
    {
        _s.WriteByte(token);
        if (withLength) _s.Write(BitConverter.GetBytes((ushort)body.Length));
        _s.Write(body);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool chars)
    {
        var b = new MemoryStream();
        b.WriteByte(type);
        b.WriteByte((byte)(chars ? newValue.Length / 2 : newValue.Length));
        b.Write(newValue);
        b.WriteByte((byte)(chars ? oldValue.Length / 2 : oldValue.Length));
        b.Write(oldValue);
        Token(0xE3, b.ToArray());
    }

    public void Done(byte token, ushort status, ushort cmd, long count)
    {
        _s.WriteByte(token);
        _s.Write(BitConverter.GetBytes(status));
        _s.Write(BitConverter.GetBytes(cmd));
        _s.Write(BitConverter.GetBytes(count));
    }

    private static int DecimalBytes(int precision) => precision <= 9 ? 4 : precision <= 19 ? 8 : precision <= 28 ? 12 : 16;

    public void ColMetadata(List<(string Name, SqlType Type)> cols)
    {
        _s.WriteByte(0x81);
        _s.Write(BitConverter.GetBytes((ushort)cols.Count));
        foreach (var (name, t) in cols)
        {
            _s.Write(BitConverter.GetBytes(0u));
            // Every column is flagged nullable here, while SQL Server sets this flag from the
            // column's declaration.
            _s.Write(BitConverter.GetBytes((ushort)0x0001));
            switch (t.Kind)
            {
                case "bigint": _s.WriteByte(0x26); _s.WriteByte(8); break;
                case "int": _s.WriteByte(0x26); _s.WriteByte(4); break;
                case "bit": _s.WriteByte(0x68); _s.WriteByte(1); break;
                case "datetime": _s.WriteByte(0x6F); _s.WriteByte(8); break;
                case "decimal": _s.WriteByte(0x6A); _s.WriteByte((byte)(DecimalBytes(t.Precision) + 1)); _s.WriteByte(t.Precision); _s.WriteByte(t.Scale); break;
                // All text columns go out as nvarchar(4000) with one fixed collation, while SQL
                // Server reports each column's declared length and collation.
                default: _s.WriteByte(0xE7); _s.Write(BitConverter.GetBytes((ushort)8000)); _s.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            BVarChar(_s, name);
        }
    }

    public void Row(List<(string Name, SqlType Type)> cols, object?[] row)
    {
        _s.WriteByte(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i].Type, row[i]);
    }

    private void Value(SqlType t, object? v)
    {
        if (v is null or DBNull)
        {
            if (t.Kind is "bigint" or "int" or "bit" or "datetime" or "decimal") _s.WriteByte(0);
            else _s.Write(BitConverter.GetBytes((ushort)0xFFFF));
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        switch (t.Kind)
        {
            case "bigint": _s.WriteByte(8); _s.Write(BitConverter.GetBytes(ToLong(v))); break;
            case "int": _s.WriteByte(4); _s.Write(BitConverter.GetBytes((int)ToLong(v))); break;
            case "bit": _s.WriteByte(1); _s.WriteByte((byte)(ToDecimal(v) != 0 ? 1 : 0)); break;
            case "datetime":
            {
                var d = ToDateTime(v);
                int days = (int)(d.Date - new System.DateTime(1900, 1, 1)).TotalDays;
                uint ticks = (uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 300 / 1000);
                _s.WriteByte(8); _s.Write(BitConverter.GetBytes(days)); _s.Write(BitConverter.GetBytes(ticks));
                break;
            }
            case "decimal":
            {
                decimal m = Math.Round(ToDecimal(v), t.Scale, MidpointRounding.AwayFromZero);
                var scaled = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, t.Scale));
                int n = DecimalBytes(t.Precision);
                var bytes = new byte[n];
                scaled.ToByteArray(isUnsigned: true).AsSpan().CopyTo(bytes);
                _s.WriteByte((byte)(n + 1)); _s.WriteByte((byte)(m < 0 ? 0 : 1)); _s.Write(bytes);
                break;
            }
            default:
            {
                string s = v is double dbl ? dbl.ToString("R", inv) : Convert.ToString(v, inv) ?? "";
                // Longer text is cut to 4000 characters here, whereas SQL Server returns
                // nvarchar(max) values whole.
                if (s.Length > 4000) s = s[..4000];
                var b = Encoding.Unicode.GetBytes(s);
                _s.Write(BitConverter.GetBytes((ushort)b.Length)); _s.Write(b);
                break;
            }
        }
    }

    private static long ToLong(object v) => v is string s ? (long)decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : (long)Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    private static decimal ToDecimal(object v) => v is string s ? decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

    private static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF" };
    private static System.DateTime ToDateTime(object v) => v is System.DateTime d ? d
        : System.DateTime.ParseExact(Convert.ToString(v, CultureInfo.InvariantCulture)!, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
}

/// <summary>Reads RPC parameters: name, status, TYPE_INFO and value.</summary>
internal sealed class TdsReader
{
    private readonly byte[] _d;
    private int _p;
    public TdsReader(byte[] d) { _d = d; }
    public bool More => _p < _d.Length && _d[_p] != 0xFF && _d[_p] != 0x80;
    public void Skip(int n) => _p += n;
    public byte Byte() => _d[_p++];
    public int U16() { int v = BitConverter.ToUInt16(_d, _p); _p += 2; return v; }
    private byte[] Take(int n) { var b = _d.AsSpan(_p, n).ToArray(); _p += n; return b; }
    public string BVarChar() { int n = Byte(); return Encoding.Unicode.GetString(Take(n * 2)); }

    /// <summary>The value as a SQLite-ready object (long, double, text; datetime as "yyyy-MM-dd HH:mm:ss") and its type name.</summary>
    public (object? Value, string Type) TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
            {
                Byte();
                int len = Byte();
                if (len == 0) return (null, Name(type));
                var b = Take(len);
                // Float parameters come back typed decimal, money as a double and uniqueidentifier
                // as text, unlike SQL Server, which keeps each parameter's own type.
                return type switch
                {
                    0x26 => (len switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) }, "bigint"),
                    0x68 => ((long)b[0], "bit"),
                    0x6D => (len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b), "decimal"),
                    0x6F => (Text(new System.DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0)), "datetime"),
                    0x6E => (BitConverter.ToInt64(b) / 10000.0, "decimal"),
                    _ => (new Guid(b).ToString(), "nvarchar"),
                };
            }
            case 0x6A: case 0x6C:
            {
                Byte(); Byte(); byte scale = Byte();
                int len = Byte();
                if (len == 0) return (null, "decimal");
                byte sign = Byte();
                var mag = new BigInteger(Take(len - 1), isUnsigned: true);
                // Going through double loses digits past its precision, while SQL Server keeps
                // decimal parameters exact.
                double v = (double)mag / Math.Pow(10, scale);
                return (sign == 1 ? v : -v, "decimal");
            }
            case 0x28:
            {
                int len = Byte();
                if (len == 0) return (null, "datetime");
                var b = Take(3);
                return (Text(new System.DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16)), "datetime");
            }
            case 0x2A:
            {
                byte scale = Byte();
                int len = Byte();
                if (len == 0) return (null, "datetime");
                var b = Take(len);
                int tlen = len - 3;
                ulong units = 0;
                for (int i = tlen - 1; i >= 0; i--) units = units << 8 | b[i];
                var day = new System.DateTime(1, 1, 1).AddDays(b[tlen] | b[tlen + 1] << 8 | b[tlen + 2] << 16);
                return (Text(day.AddTicks((long)(units * Math.Pow(10, 7 - scale)))), "datetime");
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = U16();
                bool chars = type is 0xE7 or 0xA7 or 0xEF or 0xAF;
                if (chars) Take(5);
                byte[]? data;
                if (max == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(_d, _p); _p += 8;
                    if (total == ulong.MaxValue) data = null;
                    else
                    {
                        var ms = new MemoryStream();
                        while (true)
                        {
                            int chunk = (int)BitConverter.ToUInt32(_d, _p); _p += 4;
                            if (chunk == 0) break;
                            ms.Write(Take(chunk));
                        }
                        data = ms.ToArray();
                    }
                }
                else
                {
                    int len = U16();
                    data = len == 0xFFFF ? null : Take(len);
                }
                if (data is null) return (null, "nvarchar");
                if (!chars) return (data, "nvarchar");
                // varchar is decoded as Latin-1 whatever its collation, and binary comes back as
                // bytes typed nvarchar, while SQL Server uses the collation's code page and keeps
                // binary as binary.
                return (type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data), "nvarchar");
            }
            default: throw new NotSupportedException($"This stand-in does not read parameter type 0x{type:X2}.");
        }
    }

    private static string Name(byte type) => type switch { 0x26 => "bigint", 0x68 => "bit", 0x6F => "datetime", 0x24 => "nvarchar", _ => "decimal" };
    /// <summary>
    /// This format drops fractions of a second, which SQL Server keeps in datetime and datetime2
    /// parameters.
    /// </summary>
    private static string Text(System.DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
