// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that runs the T-SQL it is sent on SQLite
// (see TSql.cs). No TLS (PRELOGIN answers "encryption not supported"), no authentication.
// Usage: SqlServer --port 14330 --db file.db schema.sql [more.sql ...]
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Loads each script, split into GO batches, into one SQLite-backed engine, then accepts loopback
/// connections and runs each in a background thread that shares that engine. A session reads whole
/// TDS messages, answers each by its packet type and splits replies into packets of the session's
/// packet size.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        int port = 14330;
        string db = "backend.db";
        var scripts = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--db") db = args[++i];
            else scripts.Add(args[i]);
        }
        var engine = new TSqlEngine("Data Source=" + db);
        foreach (var file in scripts)
            foreach (var batch in TSqlEngine.SplitGo(File.ReadAllText(file)))
                engine.Run(batch, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, engine).Run()) { IsBackground = true }.Start();
        }
    }
}

class TdsSession
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly TSqlEngine engine;
    int packetSize = 4096;

    public TdsSession(TcpClient client, TSqlEngine engine)
    {
        this.client = client;
        stream = client.GetStream();
        this.engine = engine;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, data) = ReadMessage();
                if (data == null) break;
                switch (type)
                {
                    case 0x12: Send(0x04, Prelogin()); break;
                    // Any login is accepted without checking credentials or honouring the
                    // requested database or packet size; SQL Server validates the login and may
                    // refuse it.
                    case 0x10: Send(0x04, LoginAck()); break;
                    case 0x01: Send(0x04, Execute(Encoding.Unicode.GetString(data, SkipHeaders(data), data.Length - SkipHeaders(data)), null, false)); break;
                    case 0x03: Send(0x04, Rpc(data)); break;
                    // Attention is acknowledged at once: each request is answered before the next
                    // is read, so no batch is left to cancel.
                    case 0x06: Send(0x04, Done(0xFD, 0x20, 0, 0)); break;
                    default: Send(0x04, Done(0xFD, 0, 0, 0)); break;
                }
            }
        }
        catch (IOException) { }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
        finally { client.Close(); }
    }

    (byte, byte[]) ReadMessage()
    {
        var body = new MemoryStream();
        byte type = 0;
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) return (0, null);
            type = header[0];
            var payload = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(payload)) return (0, null);
            body.Write(payload);
            if ((header[1] & 0x01) != 0) return (type, body.ToArray());
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(byte type, byte[] data)
    {
        int max = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int len = Math.Min(max, data.Length - offset);
            bool last = offset + len >= data.Length;
            stream.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, id++, 0 });
            stream.Write(data, offset, len);
            offset += len;
        } while (offset < data.Length);
        stream.Flush();
    }

    static int SkipHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    static byte[] Prelogin()
    {
        var w = new BinaryWriter(new MemoryStream());
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write((byte)i); w.Write((byte)(offset >> 8)); w.Write((byte)offset); w.Write((byte)0); w.Write((byte)options[i].Length);
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var o in options) w.Write(o);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    byte[] LoginAck()
    {
        var w = new BinaryWriter(new MemoryStream());
        EnvChange(w, 1, BVarChar("Backend"), BVarChar("master"));
        EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
        // Old and new packet size are both the fixed 4096, whatever the client asked for.
        EnvChange(w, 4, BVarChar(packetSize.ToString()), BVarChar(packetSize.ToString()));
        var ack = new BinaryWriter(new MemoryStream());
        ack.Write((byte)1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.Write(BVarChar("Microsoft SQL Server"));
        ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        var ackBytes = ((MemoryStream)ack.BaseStream).ToArray();
        w.Write((byte)0xAD); w.Write((ushort)ackBytes.Length); w.Write(ackBytes);
        w.Write(Done(0xFD, 0, 0, 0));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + newValue.Length + oldValue.Length)); w.Write(type); w.Write(newValue); w.Write(oldValue);
    }

    static byte[] BVarChar(string s)
    {
        var b = Encoding.Unicode.GetBytes(s);
        return new[] { (byte)s.Length }.Concat(b).ToArray();
    }

    static byte[] Done(byte token, ushort status, ushort cmd, long count)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(token); w.Write(status); w.Write(cmd); w.Write(count);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    byte[] Rpc(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        r.BaseStream.Position = SkipHeaders(data);
        ushort nameLength = r.ReadUInt16();
        string proc = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var values = new List<(string, object)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add((name, ReadValue(r)));
        }
        // Only sp_executesql, by name or procedure ID 10, runs; other procedures, like unsupported
        // parameter types, throw out of Run and close the connection instead of returning an
        // error.
        if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("RPC " + proc);
        var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2)) vars[name] = value;
        return Execute((string)values[0].Item2, vars, true);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5:
                {
                    ushort max = r.ReadUInt16();
                    if (type != 0xA5) r.ReadBytes(5);
                    byte[] bytes;
                    if (max == 0xFFFF)
                    {
                        if (r.ReadUInt64() == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        for (uint chunk; (chunk = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)chunk));
                        bytes = ms.ToArray();
                    }
                    else
                    {
                        ushort len = r.ReadUInt16();
                        if (len == 0xFFFF) return null;
                        bytes = r.ReadBytes(len);
                    }
                    if (type == 0xA5) return bytes;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
            case 0x26: case 0x68: case 0x6D:
                {
                    r.ReadByte();
                    byte len = r.ReadByte();
                    if (len == 0) return null;
                    var b = r.ReadBytes(len);
                    if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                    long v = 0;
                    for (int i = len - 1; i >= 0; i--) v = (v << 8) | b[i];
                    if (len == 4) v = (int)v; else if (len == 2) v = (short)v;
                    return v;
                }
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    byte[] Execute(string sql, Dictionary<string, object> vars, bool rpc)
    {
        var w = new BinaryWriter(new MemoryStream());
        byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            var results = engine.Run(sql, vars ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            foreach (var result in results)
            {
                if (result.Columns != null) WriteResultSet(w, result);
                w.Write(Done(doneToken, 0x11, result.Command, result.Count));
            }
            if (rpc)
            {
                w.Write((byte)0x79); w.Write(0);
                w.Write(Done(0xFE, 0, 0, 0));
            }
            else w.Write(Done(0xFD, 0, 0, 0));
        }
        catch (Exception ex)
        {
            w = new BinaryWriter(new MemoryStream());
            var error = new BinaryWriter(new MemoryStream());
            // Every failure is sent as error 50000, state 1, severity 16 with the exception text,
            // not SQL Server's own number and state.
            error.Write(50000); error.Write((byte)1); error.Write((byte)16);
            error.Write((ushort)ex.Message.Length); error.Write(Encoding.Unicode.GetBytes(ex.Message));
            error.Write(BVarChar("")); error.Write(BVarChar("")); error.Write(1);
            var bytes = ((MemoryStream)error.BaseStream).ToArray();
            w.Write((byte)0xAA); w.Write((ushort)bytes.Length); w.Write(bytes);
            w.Write(Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0));
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void WriteResultSet(BinaryWriter w, SqlResult result)
    {
        int n = result.Columns.Count;
        var kinds = new char[n];
        for (int i = 0; i < n; i++)
        {
            // Column types are guessed from the returned values, not the schema: whole numbers
            // become INT or BIGINT by range, other numbers FLOAT, BIT only when declared, and the
            // rest NVARCHAR(MAX).
            string decl = (result.Types[i] ?? "").ToUpperInvariant();
            var values = result.Rows.Select(row => row[i]).Where(v => v != null).ToList();
            if (decl.Contains("BIT")) kinds[i] = 'b';
            else if (values.Count > 0 && values.All(v => v is long)) kinds[i] = values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 'i' : 'l';
            else if (values.Count > 0 && values.All(v => v is long || v is double)) kinds[i] = 'f';
            else if (values.Count == 0 && decl.Contains("INT")) kinds[i] = 'i';
            else kinds[i] = 's';
        }
        w.Write((byte)0x81); w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            w.Write(0); w.Write((ushort)0x09);
            switch (kinds[i])
            {
                case 'b': w.Write((byte)0x68); w.Write((byte)1); break;
                case 'i': w.Write((byte)0x26); w.Write((byte)4); break;
                case 'l': w.Write((byte)0x26); w.Write((byte)8); break;
                case 'f': w.Write((byte)0x6D); w.Write((byte)8); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            w.Write(BVarChar(result.Columns[i]));
        }
        foreach (var row in result.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = row[i];
                switch (kinds[i])
                {
                    case 'b':
                        if (v == null) w.Write((byte)0); else { w.Write((byte)1); w.Write((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); }
                        break;
                    case 'i':
                        if (v == null) w.Write((byte)0); else { w.Write((byte)4); w.Write((int)(long)v); }
                        break;
                    case 'l':
                        if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write((long)v); }
                        break;
                    case 'f':
                        if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                        break;
                    default:
                        if (v == null) { w.Write(ulong.MaxValue); break; }
                        var bytes = Encoding.Unicode.GetBytes(v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                        w.Write(0);
                        break;
                }
            }
        }
    }
}
