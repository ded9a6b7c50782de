// Stand-in for Microsoft SQL Server (not the real server): a TDS 7.4 listener on 127.0.0.1 that hands each
// connection's batches and sp_executesql calls to an engine Session running them on PostgreSQL.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public sealed class StandInServer
{
    private readonly EngineOptions _options;
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    private TcpListener? _listener;

    public StandInServer(EngineOptions options) => _options = options;

    /// <summary>Listens on 127.0.0.1:port (0 = a free port) and returns the port.</summary>
    public int Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        var listener = _listener;
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch { return; }
                client.NoDelay = true;
                _clients[client] = 0;
                new Thread(() =>
                {
                    try { new TdsConnection(_options, client.GetStream()).Run(); }
                    catch { /* the client went away */ }
                    finally { _clients.TryRemove(client, out _); client.Dispose(); }
                }) { IsBackground = true, Name = "tds-connection" }.Start();
            }
        }) { IsBackground = true, Name = "tds-accept" }.Start();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Stop()
    {
        _listener?.Stop();
        foreach (var c in _clients.Keys) c.Dispose();
    }
}

internal sealed class TdsConnection
{
    private const byte Batch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
    private static readonly string ServerName = Environment.MachineName;

    private readonly EngineOptions _options;
    private readonly Stream _stream;
    private readonly TdsWriter _w = new();
    private readonly BlockingCollection<TdsMessage> _queue = new();
    private Session? _session;
    private volatile bool _attention;
    private int _packetSize = 4096;
    private byte _packetId = 1;
    private long _transaction, _lastTransaction;

    public TdsConnection(EngineOptions options, Stream stream) { _options = options; _stream = stream; }

    public void Run()
    {
        // The reader runs apart so that an ATTENTION can cancel the command being run.
        new Thread(() =>
        {
            try
            {
                for (var m = TdsReader.ReadMessage(_stream); m != null; m = TdsReader.ReadMessage(_stream))
                {
                    if (m.Type == Attention)
                    {
                        _attention = true;
                        try { _session?.Cancel(); } catch { /* nothing running */ }
                    }
                    _queue.Add(m);
                }
            }
            catch { /* connection closed */ }
            _queue.CompleteAdding();
        }) { IsBackground = true, Name = "tds-reader" }.Start();

        try
        {
            foreach (var m in _queue.GetConsumingEnumerable())
            {
                switch (m.Type)
                {
                    case PreLogin: SendPreLogin(); break;
                    case Login7: if (!Login(m.Payload)) return; break;
                    case Attention:
                        _w.Done(TdsWriter.TokenDone, TdsWriter.DoneAttn, 0, 0);
                        Send();
                        _attention = false;
                        break;
                    case Batch: case Rpc: case TransactionManager:
                        if (_session == null) return;
                        Request(m);
                        break;
                    default: return;
                }
            }
        }
        finally { _session?.Dispose(); }
    }

    private void Send() => _w.Send(_stream, _packetSize, ref _packetId);

    private void SendPreLogin()
    {
        // VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS
        byte[] p =
        {
            0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
            16, 0, 0x03, 0xE8, 0, 0, 2, 0, 0,
        };
        // Because encryption is reported as not supported, a client that requires encryption
        // cannot connect, whereas SQL Server can negotiate TLS.
        _w.Bytes(p);
        Send();
    }

    private bool Login(byte[] payload)
    {
        var (packetSize, database) = TdsReader.Login7(payload);
        try { _session = Session.Open(_options, database); }
        catch (Exception e)
        {
            var (number, severity) = e is SqlError se ? (se.Number, se.Severity) : (18456, (byte)14);
            _w.Error(number, severity, e.Message, ServerName);
            _w.Done(TdsWriter.TokenDone, TdsWriter.DoneError, 0, 0);
            Send();
            return false;
        }
        _w.EnvChange(1, _session.Database, "master");
        _w.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
        _w.EnvChange(2, "us_english", "");
        _w.LoginAck();
        string size = (packetSize is >= 512 and <= 32767 ? packetSize : 4096).ToString();
        _w.EnvChange(4, size, "4096");
        _w.Done(TdsWriter.TokenDone, 0, 0, 0);
        Send();
        _packetSize = int.Parse(size);
        return true;
    }

    private void Request(TdsMessage m)
    {
        var session = _session!;
        int mark = 0;
        try
        {
            if ((m.Status & 0x08) != 0) // RESETCONNECTION
            {
                session.Reset();
                _transaction = 0;
                _w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
                mark = _w.Length;
            }
            var r = new TdsReader(m.Payload);
            long descriptor = r.AllHeaders();
            if (descriptor != 0 && descriptor != _transaction)
                throw new SqlError(3910, "Transaction context in use by another session.");
            if (m.Type == Batch) RunBatch(session, r.Rest());
            else if (m.Type == Rpc) RunRpc(session, r);
            else TransactionRequest(session, r);
        }
        catch (Exception e)
        {
            _w.Truncate(mark);
            var (number, severity) = e is SqlError se ? (se.Number, se.Severity) : (50000, (byte)16);
            _w.Error(number, severity, e.Message, ServerName);
            TransactionChange(session, 10);
            _w.Done(m.Type == Rpc ? TdsWriter.TokenDoneProc : TdsWriter.TokenDone, TdsWriter.DoneError, 0, 0);
        }
        if (_attention) _w.Truncate(0); // the client discards all up to DONE_ATTN
        else Send();
    }

    private void RunBatch(Session session, string sql)
    {
        var results = session.Execute(sql, Array.Empty<Param>());
        TransactionChange(session, 9);
        WriteResults(results, TdsWriter.TokenDone, last: true);
    }

    private void RunRpc(Session session, TdsReader r)
    {
        while (true)
        {
            int nameLen = r.UShort();
            string proc = nameLen == 0xFFFF ? r.UShort().ToString() : r.Unicode(nameLen);
            r.UShort(); // option flags
            // Only sp_executesql is run, by name or by special procedure id 10. Any other
            // procedure, including sp_prepare and sp_prepexec, fails with error 2812, whereas SQL
            // Server runs stored procedures by name and serves the other special ids.
            if (proc != "10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)
                && !proc.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");

            var values = new List<(string Name, ColType Type, object? Value)>();
            while (!r.AtEnd && r.PeekByte() is not (0xFF or 0xFE)) values.Add(r.Param());
            if (values.Count == 0 || values[0].Value is not string sql)
                throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
            var declared = Declarations(values.Count > 1 ? values[1].Value as string : null);
            var parameters = values.Skip(2).Select(v =>
            {
                string name = v.Name.TrimStart('@');
                return new Param(name, v.Type, v.Value, declared.TryGetValue(name, out var d) ? d : DefaultDeclaration(v.Type));
            }).ToList();

            var results = session.Execute(sql, parameters);
            TransactionChange(session, 9);
            WriteResults(results, TdsWriter.TokenDoneInProc, last: false);
            // The return status is fixed at 0 and no RETURNVALUE tokens are written, so output
            // parameters come back without values, whereas SQL Server returns them.
            _w.ReturnStatus(0);
            bool more = !r.AtEnd;
            _w.Done(TdsWriter.TokenDoneProc, more ? TdsWriter.DoneMore : (ushort)0, 0xE0, 0);
            if (!more) return;
            r.Byte(); // batch separator
        }
    }

    private void WriteResults(List<StatementResult> results, byte doneToken, bool last)
    {
        if (results.Count == 0 && last) _w.Done(doneToken, 0, 0, 0);
        for (int i = 0; i < results.Count; i++)
        {
            var res = results[i];
            ushort more = !last || i < results.Count - 1 ? TdsWriter.DoneMore : (ushort)0;
            if (res.Columns != null)
            {
                _w.ResultSet(res.Columns, res.Rows);
                _w.Done(doneToken, (ushort)(more | TdsWriter.DoneCount), 0xC1, res.RowCount ?? res.Rows.Count);
            }
            else if (res.RowCount is long n) _w.Done(doneToken, (ushort)(more | TdsWriter.DoneCount), 0xC5, n);
            else _w.Done(doneToken, more, 0, 0);
        }
    }

    private void TransactionRequest(Session session, TdsReader r)
    {
        int type = r.UShort();
        // Only begin, commit and rollback requests are handled; save-point, promote and
        // distributed-transaction requests end in error 8009 here, while SQL Server serves them.
        switch (type)
        {
            case 5: // begin
                // The isolation level and name in the begin request are not read, unlike SQL
                // Server, which applies the requested isolation level.
                session.Begin();
                break;
            case 7: case 8: // commit / rollback
                if (_transaction == 0 || !session.InTransaction)
                    throw new SqlError(type == 7 ? 3902 : 3903, $"The {(type == 7 ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                r.Unicode(r.Byte()); // name
                bool beginNew = !r.AtEnd && r.Byte() != 0;
                if (type == 7) session.Commit(); else session.Rollback();
                EndTransaction(type == 7 ? (byte)9 : (byte)10);
                if (beginNew) session.Begin();
                break;
            default:
                throw new SqlError(8009, $"The stand-in does not take transaction manager request {type}.");
        }
        TransactionChange(session, 9);
        _w.Done(TdsWriter.TokenDone, 0, 0, 0);
    }

    /// <summary>Tells the client when a statement began or ended (endType 9 commit, 10 rollback) the transaction.</summary>
    private void TransactionChange(Session session, byte endType)
    {
        bool now = session.InTransaction;
        if (_transaction != 0 && !now) EndTransaction(endType);
        if (now && _transaction == 0)
        {
            _transaction = ++_lastTransaction;
            _w.EnvChange(8, BitConverter.GetBytes(_transaction), Array.Empty<byte>());
        }
    }

    private void EndTransaction(byte type)
    {
        _w.EnvChange(type, Array.Empty<byte>(), BitConverter.GetBytes(_transaction));
        _transaction = 0;
    }

    /// <summary>"@a int,@b nvarchar(4000)" -> a: int, b: nvarchar(4000).</summary>
    private static Dictionary<string, string> Declarations(string? text)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return map;
        foreach (Match m in Regex.Matches(text, @"@(\w+)\s+((?:[^,(]|\([^)]*\))+)"))
            map[m.Groups[1].Value] = Regex.Replace(m.Groups[2].Value.Trim(), @"\s+(output|out)$", "", RegexOptions.IgnoreCase);
        return map;
    }

    private static string DefaultDeclaration(ColType t) => t switch
    {
        ColType.NVarChar => "nvarchar(max)",
        ColType.Decimal => "decimal(38,10)",
        ColType.Guid => "uniqueidentifier",
        _ => t.ToString().ToLowerInvariant(),
    };
}
