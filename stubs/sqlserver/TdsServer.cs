// STAND-IN, not the real service: the TDS side of the replacement for the old system's Microsoft SQL
// Server (see Program.cs). It speaks the part of the TDS protocol that Microsoft.Data.SqlClient uses
// for a plain, unencrypted SQL sign-in: PRELOGIN (answering "encryption not supported"), LOGIN7,
// SQLBatch and RPC sp_executesql. Each statement runs against the stand-in's own SQLite database
// (TsqlOnSqlite) and the rows go back as COLMETADATA/ROW/DONE tokens.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talroria.Stubs.SqlServer;

public sealed class TdsServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _dbPath, _user, _password, _database;
    private readonly CancellationTokenSource _stop = new();

    public TdsServer(string dbPath, int port, string user, string password, string database)
    {
        _dbPath = dbPath; _user = user; _password = password; _database = database;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Starts listening (port 0 picks a free one) and serves each client on its own task.</summary>
    public TdsServer Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
        return this;
    }

    public void Dispose() { _stop.Cancel(); _listener.Stop(); }

    private sealed class Session { public int PacketSize = 4096; public TsqlOnSqlite? Db; }

    private void Serve(TcpClient client)
    {
        var s = new Session();
        try
        {
            using (client)
            using (var net = client.GetStream())
            {
                while (ReadMessage(net) is { } msg)
                {
                    byte[] reply = msg.Type switch
                    {
                        0x12 => PreloginReply(),
                        0x10 => Login(msg.Data, s),
                        0x01 => Batch(msg.Data, s),
                        0x03 => Rpc(msg.Data, s),
                        0x06 => Done(0xFD, 0x20, 0, 0),
                        _ => Error(50000, 16, "This stand-in does not handle TDS message type " + msg.Type, 0xFD)
                    };
                    WriteMessage(net, reply, s.PacketSize);
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally { s.Db?.Dispose(); }
    }

    // ---- packets ----

    private static (byte Type, byte[] Data)? ReadMessage(Stream net)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        while (true)
        {
            if (!ReadExactly(net, header)) return null;
            type = header[0];
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[len - 8];
            if (!ReadExactly(net, body)) return null;
            data.Write(body);
            if ((header[1] & 0x01) != 0) return (type, data.ToArray());
        }
    }

    private static bool ReadExactly(Stream net, byte[] buf)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = net.Read(buf, got, buf.Length - got);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    private static void WriteMessage(Stream net, byte[] payload, int packetSize)
    {
        int room = packetSize - 8, off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(room, payload.Length - off);
            var p = new byte[n + 8];
            p[0] = 0x04;
            p[1] = (byte)(off + n >= payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            p[6] = id++;
            Array.Copy(payload, off, p, 8, n);
            net.Write(p);
            off += n;
        } while (off < payload.Length);
        net.Flush();
    }

    // ---- PRELOGIN and LOGIN7 ----

    private static byte[] PreloginReply()
    {
        // VERSION 16.0, ENCRYPTION = not supported, INSTOPT, THREADID, MARS off.
        var options = new (byte Token, byte[] Value)[]
        {
            (0x00, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }),
            (0x03, new byte[] { 0, 0, 0, 0 }), (0x04, new byte[] { 0 })
        };
        var head = new MemoryStream();
        var body = new MemoryStream();
        int offset = options.Length * 5 + 1;
        foreach (var (token, value) in options)
        {
            head.WriteByte(token);
            head.Write(BigEndian16(offset + (int)body.Length));
            head.Write(BigEndian16(value.Length));
            body.Write(value);
        }
        head.WriteByte(0xFF);
        head.Write(body.ToArray());
        return head.ToArray();
    }

    private static byte[] BigEndian16(int v) => new[] { (byte)(v >> 8), (byte)v };

    private byte[] Login(byte[] d, Session s)
    {
        string Str(int at)
        {
            int off = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)), cch = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 2));
            return Encoding.Unicode.GetString(d, off, cch * 2);
        }
        s.PacketSize = Math.Clamp((int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8)), 512, 32767);
        string user = Str(40), db = Str(68);
        int pwOff = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(44)), pwLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(46)) * 2;
        var pw = new byte[pwLen];
        for (int i = 0; i < pwLen; i++)
        {
            byte b = (byte)(d[pwOff + i] ^ 0xA5);
            pw[i] = (byte)((b << 4) | (b >> 4));
        }
        if (user != _user || Encoding.Unicode.GetString(pw) != _password)
            return Error(18456, 14, $"Login failed for user '{user}'.", 0xFD);
        if (db.Length > 0 && !string.Equals(db, _database, StringComparison.OrdinalIgnoreCase))
            return Error(4060, 11, $"Cannot open database \"{db}\" requested by the login. The login failed.", 0xFD);

        s.Db = new TsqlOnSqlite(_dbPath);
        var w = new TokenWriter();
        w.EnvChange(1, Encoding.Unicode.GetBytes(_database), Encoding.Unicode.GetBytes("master"), true);
        w.EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, Array.Empty<byte>(), false);
        w.EnvChange(2, Encoding.Unicode.GetBytes("us_english"), Array.Empty<byte>(), true);
        // LOGINACK: SQL_TSQL, TDS 7.4, program name and version.
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        TokenWriter.BVarChar(ack, "Microsoft SQL Server");
        ack.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        w.Token(0xAD, ack.ToArray());
        var size = Encoding.Unicode.GetBytes(s.PacketSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
        w.EnvChange(4, size, size, true);
        w.Done(0xFD, 0, 0, 0);
        return w.ToArray();
    }

    // ---- statements ----

    private static byte[] Batch(byte[] d, Session s)
    {
        int skip = (int)BinaryPrimitives.ReadUInt32LittleEndian(d);
        return Run(s, Encoding.Unicode.GetString(d, skip, d.Length - skip), new Dictionary<string, (object? Value, string Type)>(), false);
    }

    private static byte[] Rpc(byte[] d, Session s)
    {
        var r = new TdsReader(d);
        r.Skip((int)BinaryPrimitives.ReadUInt32LittleEndian(d));
        int nameLen = r.U16();
        if (nameLen != 0xFFFF || r.U16() != 10)
            return Error(2812, 16, "This stand-in runs sp_executesql only.", 0xFE);
        r.U16();
        string sql = "";
        var pars = new Dictionary<string, (object? Value, string Type)>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; r.More; i++)
        {
            string name = r.BVarChar();
            r.Byte();
            var (value, type) = r.TypedValue();
            if (i == 0) sql = (string)value!;
            else if (i > 1) pars[name] = (value, type);
        }
        return Run(s, sql, pars, true);
    }

    private static byte[] Run(Session s, string sql, Dictionary<string, (object? Value, string Type)> pars, bool proc)
    {
        byte done = proc ? (byte)0xFF : (byte)0xFD;
        List<object?[]> rows;
        List<(string Name, SqlType Type)> cols;
        try { (cols, rows) = s.Db!.Query(sql, pars); }
        catch (Exception ex) { return Error(50000, 16, ex.Message + " [" + sql + "]", done, proc); }

        var w = new TokenWriter();
        w.ColMetadata(cols);
        foreach (var row in rows) w.Row(cols, row);
        w.Done(done, 0x10, 0xC1, rows.Count);
        if (proc)
        {
            w.Token(0x79, BitConverter.GetBytes(0), false);
            w.Done(0xFE, 0, 0xE0, 0);
        }
        return w.ToArray();
    }

    private static byte[] Error(int number, byte cls, string text, byte doneToken, bool proc = false)
    {
        var w = new TokenWriter();
        var e = new MemoryStream();
        e.Write(BitConverter.GetBytes(number));
        e.WriteByte(1);
        e.WriteByte(cls);
        var t = Encoding.Unicode.GetBytes(text);
        e.Write(BitConverter.GetBytes((ushort)(t.Length / 2)));
        e.Write(t);
        TokenWriter.BVarChar(e, "selmetix-stand-in");
        TokenWriter.BVarChar(e, "");
        e.Write(BitConverter.GetBytes(1));
        w.Token(0xAA, e.ToArray());
        w.Done(doneToken, 0x02, 0, 0);
        if (proc) w.Done(0xFE, 0x02, 0xE0, 0);
        return w.ToArray();
    }

    private static byte[] Done(byte token, ushort status, ushort cmd, long count)
    {
        var w = new TokenWriter();
        w.Done(token, status, cmd, count);
        return w.ToArray();
    }
}
