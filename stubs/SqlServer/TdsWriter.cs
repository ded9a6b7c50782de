// Stand-in for Microsoft SQL Server (not the real server): writes the TDS 7.4 tokens the stand-in answers with
// and splits a response into packets.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

internal sealed class TdsWriter
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;

    private readonly MemoryStream _ms = new();

    public int Length => (int)_ms.Length;
    public void Truncate(int length) => _ms.SetLength(length);
    public void Byte(byte v) => _ms.WriteByte(v);
    public void Bytes(ReadOnlySpan<byte> v) => _ms.Write(v);
    public void UShort(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); _ms.Write(b); }
    public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _ms.Write(b); }
    public void Long(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _ms.Write(b); }
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        Byte(0xE3); UShort(3 + 2 * (newValue.Length + oldValue.Length)); Byte(type);
        BVarChar(newValue); BVarChar(oldValue);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3); UShort(3 + newValue.Length + oldValue.Length); Byte(type);
        Byte((byte)newValue.Length); Bytes(newValue); Byte((byte)oldValue.Length); Bytes(oldValue);
    }

    public void LoginAck()
    {
        // The program name is this fixed text, where SQL Server reports its own product name.
        const string prog = "SQL Server stand-in";
        Byte(0xAD); UShort(1 + 4 + 1 + 2 * prog.Length + 4);
        Byte(1); Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(prog); Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
    }

    public void Error(int number, byte severity, string message, string server)
    {
        if (message.Length > 4000) message = message[..4000];
        Byte(0xAA); UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
        Int(number); Byte(1); Byte(severity);
        UShort(message.Length); Bytes(Encoding.Unicode.GetBytes(message));
        // Every error carries an empty procedure name and line number 1, whereas SQL Server
        // reports the procedure and line that failed.
        BVarChar(server); BVarChar(""); Int(1);
    }

    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        Byte(token); UShort(status); UShort(curCmd); Long(count);
    }

    public void ReturnStatus(int value) { Byte(0x79); Int(value); }

    /// <summary>COLMETADATA and ROWs. Strings go as nvarchar(4000), or as ntext in a column with a longer value
    /// (the client library misreads small nvarchar(max) PLP values spread over packets).</summary>
    public void ResultSet(IReadOnlyList<Column> columns, List<object?[]> rows)
    {
        var ntext = columns.Select((c, i) => c.Type is ColType.NVarChar && rows.Any(r => i < r.Length && Text(r[i])?.Length > 4000)).ToArray();
        Byte(0x81); UShort(columns.Count);
        for (int i = 0; i < columns.Count; i++)
        {
            var c = columns[i];
            Int(0); UShort(0x0009); // nullable, updateable unknown
            switch (c.Type)
            {
                case ColType.TinyInt: Byte(0x26); Byte(1); break;
                case ColType.SmallInt: Byte(0x26); Byte(2); break;
                case ColType.Int: Byte(0x26); Byte(4); break;
                case ColType.BigInt: Byte(0x26); Byte(8); break;
                case ColType.Bit: Byte(0x68); Byte(1); break;
                // Float columns always go out as 8-byte floats, whereas SQL Server sends real
                // columns as 4 bytes.
                case ColType.Float: Byte(0x6D); Byte(8); break;
                case ColType.Decimal: var (p, s) = PrecScale(c); Byte(0x6A); Byte((byte)(1 + DecimalBytes(p))); Byte(p); Byte(s); break;
                case ColType.DateTime: Byte(0x6F); Byte(8); break;
                // Every datetime2 column is described with scale 7 whatever its declared scale,
                // whereas SQL Server sends the column's own scale.
                case ColType.DateTime2: Byte(0x2A); Byte(7); break;
                case ColType.Date: Byte(0x28); break;
                case ColType.Guid: Byte(0x24); Byte(16); break;
                default:
                    if (!ntext[i]) { Byte(0xE7); UShort(8000); Bytes(Collation); }
                    else { Byte(0x63); Int(0x7FFFFFFE); Bytes(Collation); Byte(1); UShort(1); Bytes(Encoding.Unicode.GetBytes("t")); } // table name "t"
                    break;
            }
            BVarChar(c.Name);
        }
        foreach (var row in rows) Row(columns, row, ntext);
    }

    private static string? Text(object? v) => v is null or DBNull ? null : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);

    private void Row(IReadOnlyList<Column> columns, object?[] row, bool[] ntext)
    {
        Byte(0xD1);
        var inv = CultureInfo.InvariantCulture;
        for (int i = 0; i < columns.Count; i++)
        {
            var c = columns[i];
            var v = i < row.Length && row[i] is not DBNull ? row[i] : null;
            if (v is null)
            {
                if (ntext[i]) Byte(0); // no text pointer
                else if (c.Type is ColType.NVarChar) UShort(0xFFFF);
                else Byte(0);
                continue;
            }
            switch (c.Type)
            {
                case ColType.TinyInt: Byte(1); Byte(Convert.ToByte(v, inv)); break;
                case ColType.SmallInt: Byte(2); UShort(Convert.ToInt16(v, inv)); break;
                case ColType.Int: Byte(4); Int(Convert.ToInt32(v, inv)); break;
                case ColType.BigInt: Byte(8); Long(Convert.ToInt64(v, inv)); break;
                case ColType.Bit: Byte(1); Byte(Convert.ToBoolean(v, inv) ? (byte)1 : (byte)0); break;
                case ColType.Float: Byte(8); Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv))); break;
                case ColType.Decimal: DecimalValue(c, Convert.ToDecimal(v, inv)); break;
                case ColType.DateTime: LegacyDateTime(Convert.ToDateTime(v, inv)); break;
                case ColType.DateTime2:
                    var dt = Convert.ToDateTime(v, inv);
                    Byte(8); Bytes(BitConverter.GetBytes(dt.TimeOfDay.Ticks).AsSpan(0, 5)); Days(dt); break;
                case ColType.Date: Byte(3); Days(Convert.ToDateTime(v, inv)); break;
                case ColType.Guid: Byte(16); Bytes((v is Guid g ? g : Guid.Parse(Convert.ToString(v, inv)!)).ToByteArray()); break;
                default:
                    var bytes = Encoding.Unicode.GetBytes(Text(v)!);
                    if (!ntext[i]) { UShort(bytes.Length); Bytes(bytes); break; }
                    Byte(16); Bytes(new byte[16 + 8]); Int(bytes.Length); Bytes(bytes); // text pointer, timestamp, data
                    break;
            }
        }
    }

    private static (byte P, byte S) PrecScale(Column c) => (c.Precision == 0 ? (byte)38 : c.Precision, c.Scale);

    private static int DecimalBytes(byte precision) => precision <= 9 ? 4 : precision <= 19 ? 8 : precision <= 28 ? 12 : 16;

    private void DecimalValue(Column c, decimal value)
    {
        var (p, s) = PrecScale(c);
        int[] bits = decimal.GetBits(value);
        int scale = (bits[3] >> 16) & 0xFF;
        var mag = (new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | new BigInteger((uint)bits[0]);
        if (scale > s)
        {
            var div = BigInteger.Pow(10, scale - s);
            var q = BigInteger.DivRem(mag, div, out var r);
            mag = r * 2 >= div ? q + 1 : q; // half away from zero, as the server rounds
        }
        else mag *= BigInteger.Pow(10, s - scale);
        int n = DecimalBytes(p);
        var m = mag.ToByteArray(isUnsigned: true);
        if (m.Length > n) throw new SqlError(8115, "Arithmetic overflow error converting numeric to data type numeric.");
        Byte((byte)(1 + n)); Byte(bits[3] < 0 && !mag.IsZero ? (byte)0 : (byte)1);
        Bytes(m); Bytes(new byte[n - m.Length]);
    }

    private void LegacyDateTime(DateTime dt)
    {
        int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
        long ticks300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300m / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
        if (ticks300 >= 300L * 86400) { days++; ticks300 = 0; }
        Byte(8); Int(days); Int((int)ticks300);
    }

    private void Days(DateTime dt)
    {
        int days = (dt.Date - DateTime.MinValue).Days;
        Byte((byte)days); Byte((byte)(days >> 8)); Byte((byte)(days >> 16));
    }

    /// <summary>Sends what was written as one message of packets (type 4 = tabular result) no bigger than packetSize.</summary>
    public void Send(Stream stream, int packetSize, ref byte packetId, byte type = 4)
    {
        var data = _ms.GetBuffer().AsSpan(0, (int)_ms.Length);
        int chunk = packetSize - 8, pos = 0;
        var packets = new MemoryStream(data.Length + 8 * (data.Length / chunk + 1));
        var header = new byte[8];
        do
        {
            int n = Math.Min(chunk, data.Length - pos);
            header[0] = type; header[1] = pos + n >= data.Length ? (byte)1 : (byte)0; // EOM on the last
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(n + 8));
            // Every packet on every connection carries SPID 51, while SQL Server gives each
            // session its own SPID.
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), 51);
            header[6] = packetId++;
            packets.Write(header);
            packets.Write(data.Slice(pos, n));
            pos += n;
        } while (pos < data.Length);
        stream.Write(packets.GetBuffer(), 0, (int)packets.Length);
        stream.Flush();
        _ms.SetLength(0);
    }
}
