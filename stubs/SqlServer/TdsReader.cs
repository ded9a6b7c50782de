// Stand-in for Microsoft SQL Server (not the real server): reads TDS 7.4 request messages (packets, ALL_HEADERS,
// LOGIN7 fields, RPC parameters as the client library sends them).
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

internal sealed record TdsMessage(byte Type, byte Status, byte[] Payload);

internal sealed class TdsReader
{
    private readonly byte[] _b;
    public int Pos;
    public TdsReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }
    public bool AtEnd => Pos >= _b.Length;

    /// <summary>Reads one whole message (all packets up to EOM); null at end of stream. Messages the client marked
    /// "ignore" are skipped.</summary>
    public static TdsMessage? ReadMessage(Stream s)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!Fill(s, header)) return null;
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[Math.Max(0, len - 8)];
            if (!Fill(s, body)) return null;
            payload.Write(body);
            if ((header[1] & 0x01) == 0) continue;
            if ((header[1] & 0x02) != 0) { payload.SetLength(0); continue; }
            return new TdsMessage(header[0], header[1], payload.ToArray());
        }
    }

    private static bool Fill(Stream s, byte[] buf)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = s.Read(buf, got, buf.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    public byte Byte() => _b[Pos++];
    public byte PeekByte() => _b[Pos];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Pos)); Pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = _b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Unicode(int chars) { var v = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return v; }
    public string Rest() => Encoding.Unicode.GetString(_b, Pos, _b.Length - Pos);

    /// <summary>Skips ALL_HEADERS and returns the transaction descriptor it carries (0 when none).</summary>
    public long AllHeaders()
    {
        int start = Pos, total = Int();
        long descriptor = 0;
        while (Pos < start + total)
        {
            int hstart = Pos, hlen = Int();
            // Only the transaction descriptor header (type 2) is read; other headers, such as
            // query notifications, are skipped here, whereas SQL Server acts on them.
            if (UShort() == 2) descriptor = Long();
            Pos = hstart + hlen;
        }
        Pos = start + total;
        return descriptor;
    }

    /// <summary>LOGIN7: the requested packet size and database.</summary>
    public static (int PacketSize, string Database) Login7(byte[] p)
    {
        var r = new TdsReader(p);
        // Only the packet size and database are taken from LOGIN7, so user name and password play
        // no part in whether a login succeeds, unlike SQL Server, which authenticates them.
        int packetSize = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));
        int ib = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(68)), cch = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(70));
        r.Pos = ib;
        return (packetSize, cch == 0 ? "" : r.Unicode(cch));
    }

    /// <summary>One RPC parameter: name (with '@'), wire type and value.</summary>
    public (string Name, ColType Type, object? Value) Param()
    {
        string name = Unicode(Byte());
        Byte(); // status flags
        byte type = Byte();
        switch (type)
        {
            case 0x30: return (name, ColType.TinyInt, Byte());
            case 0x32: return (name, ColType.Bit, Byte() != 0);
            case 0x34: return (name, ColType.SmallInt, (short)UShort());
            case 0x38: return (name, ColType.Int, Int());
            case 0x7F: return (name, ColType.BigInt, Long());
            case 0x3E: return (name, ColType.Float, BitConverter.Int64BitsToDouble(Long()));
            case 0x3D: return (name, ColType.DateTime, LegacyDateTime(8));
            case 0x26: // INTN
            {
                byte max = Byte(), len = Byte();
                var t = max switch { 1 => ColType.TinyInt, 2 => ColType.SmallInt, 8 => ColType.BigInt, _ => ColType.Int };
                object? v = len switch { 0 => null, 1 => Byte(), 2 => (short)UShort(), 4 => Int(), _ => Long() };
                return (name, t, v);
            }
            case 0x68: { Byte(); byte len = Byte(); return (name, ColType.Bit, len == 0 ? null : Byte() != 0); }
            case 0x6D: // FLTN
            {
                Byte(); byte len = Byte();
                object? v = len switch { 0 => null, 4 => (double)BitConverter.Int32BitsToSingle(Int()), _ => BitConverter.Int64BitsToDouble(Long()) };
                return (name, ColType.Float, v);
            }
            case 0x6A: case 0x6C: // DECIMALN / NUMERICN
            {
                Byte(); Byte(); byte scale = Byte(), len = Byte();
                if (len == 0) return (name, ColType.Decimal, null);
                bool positive = Byte() == 1;
                var m = Bytes(len - 1);
                // Magnitudes wider than 96 bits raise error 8115 because System.Decimal holds no
                // more, whereas SQL Server takes numeric parameters of up to 38 digits.
                Array.Resize(ref m, Math.Max(m.Length, 12));
                for (int i = 12; i < m.Length; i++)
                    if (m[i] != 0) throw new SqlError(8115, "Arithmetic overflow error converting numeric to data type numeric.");
                var d = new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, Math.Min(scale, (byte)28));
                return (name, ColType.Decimal, d);
            }
            case 0x6F: { Byte(); byte len = Byte(); return (name, ColType.DateTime, len == 0 ? null : LegacyDateTime(len)); }
            case 0x2A: // DATETIME2N
            {
                byte scale = Byte(), len = Byte();
                if (len == 0) return (name, ColType.DateTime2, null);
                var t = Bytes(len - 3);
                Array.Resize(ref t, 8);
                long ticks = BitConverter.ToInt64(t) * (long)Math.Pow(10, 7 - scale);
                return (name, ColType.DateTime2, Date().AddTicks(ticks));
            }
            case 0x28: { byte len = Byte(); return (name, ColType.Date, len == 0 ? null : Date()); }
            case 0x24: { Byte(); byte len = Byte(); return (name, ColType.Guid, len == 0 ? null : new Guid(Bytes(16))); }
            case 0xE7: case 0xEF: // NVARCHAR / NCHAR
            {
                int max = UShort(); Bytes(5);
                if (max != 0xFFFF)
                {
                    int len = UShort();
                    return (name, ColType.NVarChar, len == 0xFFFF ? null : Unicode(len / 2));
                }
                long total = Long();
                if (total == -1) return (name, ColType.NVarChar, null);
                var sb = new MemoryStream();
                for (int chunk = Int(); chunk != 0; chunk = Int()) sb.Write(Bytes(chunk));
                return (name, ColType.NVarChar, Encoding.Unicode.GetString(sb.GetBuffer(), 0, (int)sb.Length));
            }
            default:
                // Only the wire types listed above are taken; any other, such as varbinary,
                // varchar, time or datetimeoffset, ends the request with error 8009 here, whereas
                // SQL Server accepts those parameter types.
                throw new SqlError(8009, $"The incoming TDS RPC protocol stream is incorrect: parameter {name} has data type 0x{type:X2}, which the stand-in does not take.");
        }
    }

    private DateTime LegacyDateTime(int len)
    {
        if (len == 4) { int d = UShort(), min = UShort(); return new DateTime(1900, 1, 1).AddDays(d).AddMinutes(min); }
        int days = Int(); uint t = (uint)Int();
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((long)(t / 0.3 + 0.5));
    }

    private DateTime Date() { int d = Byte() | (Byte() << 8) | (Byte() << 16); return DateTime.MinValue.AddDays(d); }
}
