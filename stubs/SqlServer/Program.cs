// SQL Server stand-in for the JALSATIX tests and start: SQL Server can't run on these machines.
// It is not SQL Server. It listens on 127.0.0.1 at the port given first on its command line, keeps
// each database as an SQLite file (NAME.mdf) in the folder given second, speaks the part of TDS
// that the System.Data.SqlClient shipped with Mono uses, and runs the T-SQL that src/Database.cs
// sends (Engine.cs). Any other statement answers a SQL error.
//   dotnet run --project stubs/SqlServer -- 14330 /tmp/jalsatix-data
using System.Net;
using System.Net.Sockets;
using System.Text;
using SqlServerStandIn;

// Accepts TDS connections on loopback only and serves each one on its own background thread,
// numbering sessions from 51. Every request from every connection then runs one at a time under a
// lock on the shared Server, whereas SQL Server runs sessions side by side.
var server = new Server(args[1]);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, data in {server.Dir}");
int sessions = 50;
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    client.NoDelay = true; // as SQL Server does: each reply goes out at once
    int id = Interlocked.Increment(ref sessions);
    new Thread(() => new Connection(server, client, id).Serve()) { IsBackground = true }.Start();
}

/// <summary>One TDS connection: PRELOGIN, LOGIN7, SQL batches and RPC requests.</summary>
class Connection
{
    const int PacketSize = 4096;
    readonly Server server;
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly int id;
    Session session;

    public Connection(Server server, TcpClient client, int id)
    {
        this.server = server;
        this.client = client;
        stream = client.GetStream();
        this.id = id;
    }

    public void Serve()
    {
        try
        {
            while (Read(out byte type) is byte[] data)
            {
                var w = new TokenWriter();
                if (type == 0x12) PreLoginReply(w);
                else if (type == 0x10) Login(data, w);
                else if (type == 0x06) w.Done(0xFD, 0x20, 0);
                else if (type == 0x01 || type == 0x03)
                {
                    bool rpc = type == 0x03;
                    try
                    {
                        List<ResultSet> results;
                        lock (server) results = rpc ? Rpc(data) : session.Batch(Encoding.Unicode.GetString(data, Headers(data), data.Length - Headers(data)));
                        foreach (ResultSet rs in results) w.Results(rs);
                        w.Done((byte)(rpc ? 0xFE : 0xFD), 0, 0);
                    }
                    catch (Exception e)
                    {
                        w.Error(e is SqlError se ? se.Number : 50000, e.Message);
                        w.Done((byte)(rpc ? 0xFE : 0xFD), 0x02, 0);
                    }
                }
                else w.Done(0xFD, 0, 0);
                Send(w.ToArray());
            }
        }
        catch (IOException) { }
        finally
        {
            lock (server) session?.Dispose();
            client.Dispose();
        }
    }

    /// <summary>Reads one message, joining its packets; null when the client has gone.</summary>
    byte[] Read(out byte type)
    {
        type = 0;
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (!Fill(header)) return null;
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(body)) return null;
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    bool Fill(byte[] buffer)
    {
        for (int n = 0, got; n < buffer.Length; n += got)
            if ((got = stream.Read(buffer, n, buffer.Length - n)) == 0) return false;
        return true;
    }

    void Send(byte[] payload)
    {
        byte packet = 1;
        for (int offset = 0; offset < payload.Length || offset == 0; offset += PacketSize - 8)
        {
            int n = Math.Min(PacketSize - 8, payload.Length - offset);
            bool last = offset + n >= payload.Length;
            byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packet++, 0 };
            stream.Write(header);
            stream.Write(payload, offset, n);
            if (last) break;
        }
    }

    static int Headers(byte[] data) => BitConverter.ToInt32(data, 0);

    static void PreLoginReply(TokenWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
        byte[][] options = { new byte[] { 9, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Bytes((byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
            offset += options[i].Length;
        }
        w.Bytes(0xFF);
        foreach (byte[] o in options) w.Bytes(o);
    }

    void Login(byte[] data, TokenWriter w)
    {
        string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
        // Only the database name is taken from LOGIN7. The user name and password are never read,
        // so every login succeeds once the database opens, unlike SQL Server, which checks them.
        string db = Field(68);
        try
        {
            lock (server) session = new Session(server, id, db == "" ? "master" : db);
        }
        catch (SqlError e)
        {
            w.Error(e.Number, e.Message);
            w.Done(0xFD, 0x02, 0);
            return;
        }
        w.EnvChange(1, session.Db, "master");
        // The packet size is always reported as 4096, whatever the client asked for, where SQL
        // Server grants the requested size within its limits.
        w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        w.Bytes(0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0); // the collation, as in COLMETADATA
        byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Bytes(0xAD);
        w.U16(1 + 4 + 1 + name.Length + 4);
        w.Bytes(1, 0x74, 0, 0, 4, (byte)(name.Length / 2));
        w.Bytes(name);
        w.Bytes(9, 0, 0, 0);
        if ((data[27] & 0x10) != 0) w.Bytes(0xAE, 0xFF);
        w.Done(0xFD, 0, 0);
    }

    List<ResultSet> Rpc(byte[] data)
    {
        var r = new TdsReader(data, Headers(data));
        int length = r.U16();
        // A procedure given by number is accepted only for sp_executesql, where SQL Server also
        // takes the other numbered system procedures.
        string name = length == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : throw new SqlError("The stand-in knows only sp_executesql by number."))
            : r.Chars(length);
        r.U16();
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (r.More)
        {
            string key = r.Chars(r.Byte()).TrimStart('@');
            r.Byte();
            object value = r.Value();
            parameters[key == "" ? "#" + parameters.Count : key] = value;
        }
        return session.Procedure(name, parameters);
    }
}

/// <summary>Reads the typed parameter values of an RPC request.</summary>
class TdsReader
{
    readonly byte[] d;
    int p;
    public TdsReader(byte[] data, int start) { d = data; p = start; }
    public bool More => p < d.Length;
    public byte Byte() => d[p++];
    public int U16() { p += 2; return BitConverter.ToUInt16(d, p - 2); }
    public string Chars(int n) { p += n * 2; return Encoding.Unicode.GetString(d, p - n * 2, n * 2); }
    byte[] Take(int n) { p += n; return d[(p - n)..p]; }

    public object Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6F: // INTN, BITN, DATETIMN
                Byte();
                byte[] v = Take(Byte());
                if (v.Length == 0) return null;
                if (type == 0x6F)
                    return Session.DateText(new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0)));
                return v.Length switch { 1 => (long)v[0], 2 => (long)BitConverter.ToInt16(v), 4 => (long)BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
            case 0xE7: // NVARCHAR
                int max = U16();
                p += 5;
                byte[] bytes;
                if (max == 0xFFFF)
                {
                    if (BitConverter.ToUInt64(Take(8)) == ulong.MaxValue) return null;
                    var all = new MemoryStream();
                    for (int n; (n = BitConverter.ToInt32(Take(4))) > 0;) all.Write(Take(n));
                    bytes = all.ToArray();
                }
                else
                {
                    int n = U16();
                    if (n == 0xFFFF) return null;
                    bytes = Take(n);
                }
                return Encoding.Unicode.GetString(bytes);
            default:
                throw new SqlError($"The stand-in does not take parameters of TDS type 0x{type:X2}.");
        }
    }
}

/// <summary>Writes the tokens of a server response.</summary>
class TokenWriter
{
    readonly MemoryStream m = new();
    public byte[] ToArray() => m.ToArray();
    public void Bytes(params byte[] b) => m.Write(b);
    public void U16(int v) => Bytes((byte)v, (byte)(v >> 8));
    public void I32(int v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Bytes((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string now, string before)
    {
        Bytes(0xE3);
        U16(3 + 2 * (now.Length + before.Length));
        Bytes(type);
        BVarChar(now);
        BVarChar(before);
    }

    public void Done(byte token, int status, long count)
    {
        Bytes(token);
        U16(status);
        U16(0xC1);
        Bytes(BitConverter.GetBytes(count));
    }

    public void Error(int number, string message)
    {
        const string serverName = "STANDIN";
        Bytes(0xAA);
        U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + serverName.Length * 2 + 1 + 4);
        I32(number);
        Bytes(1, 16);
        U16(message.Length);
        Bytes(Encoding.Unicode.GetBytes(message));
        BVarChar(serverName);
        BVarChar("");
        I32(1);
    }

    public void Results(ResultSet rs)
    {
        Bytes(0x81);
        U16(rs.Names.Length);
        for (int i = 0; i < rs.Names.Length; i++)
        {
            I32(0);
            U16(0x0001);
            switch (rs.Types[i])
            {
                case "int": Bytes(0x26, 4); break;
                case "bigint": Bytes(0x26, 8); break;
                case "bit": Bytes(0x68, 1); break;
                case "datetime": Bytes(0x6F, 8); break;
                default: Bytes(0xE7); U16(8000); Bytes(0x09, 0x04, 0xD0, 0x00, 0x34); break;
            }
            BVarChar(rs.Names[i]);
        }
        foreach (object[] row in rs.Rows)
        {
            Bytes(0xD1);
            for (int i = 0; i < row.Length; i++) Value(rs.Types[i], row[i]);
        }
        Done(0xFD, 0x11, rs.Rows.Count);
    }

    void Value(string type, object v)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (v == null) { if (type == "nvarchar") U16(0xFFFF); else Bytes(0); return; }
        switch (type)
        {
            case "int": Bytes(4); I32(Convert.ToInt32(v)); break;
            case "bigint": Bytes(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(v))); break;
            case "bit": Bytes(1, (byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); break;
            case "datetime":
                DateTime t = DateTime.Parse(Convert.ToString(v, inv), inv);
                Bytes(8);
                I32((t.Date - new DateTime(1900, 1, 1)).Days);
                I32((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v, inv));
                U16(b.Length);
                Bytes(b);
                break;
        }
    }
}
