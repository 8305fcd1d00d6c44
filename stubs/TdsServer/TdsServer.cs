// Stand-in database server for DbPatrol's SQL Server and Oracle types, as neither server can be had here.
// It is neither: it speaks the part of TDS (the SQL Server protocol) that System.Data.SqlClient uses, on
// 127.0.0.1:1433 (SQL Server) and 127.0.0.1:1521 (Oracle, reached through stubs/Oracle.ManagedDataAccess),
// and answers DbPatrol's preset queries from its own live state: the connections it holds. It keeps no tables,
// transactions or parameters, so those presets come back with their columns and no rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Session {
    public int Id;
    public string Login, Host, Program, Database;
}

static class TdsServer {
    const string Version = "DBPatrol TDS stand-in 1.0";
    static readonly List<Session> sessions = new List<Session>();
    static int nextId = 51;

    static void Main() {
        foreach (int port in new[] { 1433, 1521 }) {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => {
                while (true) {
                    TcpClient c = listener.AcceptTcpClient();
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }).Start();
        }
        Console.WriteLine("TdsServer: listening on 127.0.0.1:1433 and 127.0.0.1:1521");
    }

    static void Serve(TcpClient client) {
        var me = new Session();
        try {
            using (client) {
                Stream s = client.GetStream();
                byte type;
                byte[] msg;
                while ((msg = Read(s, out type)) != null) {
                    if (type == 0x12) Send(s, PreloginReply());
                    else if (type == 0x10) { Login(me, msg); Send(s, LoginReply()); }
                    else if (type == 0x01) {
                        int skip = BitConverter.ToInt32(msg, 0); // ALL_HEADERS
                        Send(s, Batch(me, Encoding.Unicode.GetString(msg, skip, msg.Length - skip)));
                    }
                }
            }
        } catch (IOException) { }
        lock (sessions) sessions.Remove(me);
    }

    // one message: packets up to the one whose status has bit 0x01 (last) set
    static byte[] Read(Stream s, out byte type) {
        var body = new MemoryStream();
        byte[] h = new byte[8];
        type = 0;
        do {
            if (!Fill(s, h)) return null;
            type = h[0];
            byte[] p = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(s, p)) return null;
            body.Write(p, 0, p.Length);
        } while ((h[1] & 1) == 0);
        return body.ToArray();
    }

    static bool Fill(Stream s, byte[] b) {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = s.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    static void Send(Stream s, MemoryStream m) {
        byte[] d = m.ToArray();
        int at = 0;
        byte id = 1;
        do {
            // Each packet carries at most 4088 bytes of data plus the 8-byte header, whatever
            // packet size the client named at login, where SQL Server keeps to the negotiated
            // size.
            int n = Math.Min(4088, d.Length - at);
            byte[] h = { 0x04, (byte)(at + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 };
            s.Write(h, 0, 8);
            s.Write(d, at, n);
            at += n;
        } while (at < d.Length);
    }

    static MemoryStream PreloginReply() {
        // VERSION, ENCRYPTION (0x02: not supported, so no TLS follows), INSTOPT, THREADID (empty), MARS
        byte[][] opts = { new byte[] { 1, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        var m = new MemoryStream();
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++) {
            m.Write(new byte[] { (byte)i, (byte)(off >> 8), (byte)off, 0, (byte)opts[i].Length }, 0, 5);
            off += opts[i].Length;
        }
        m.WriteByte(0xFF);
        foreach (byte[] o in opts) m.Write(o, 0, o.Length);
        return m;
    }

    /// <summary>
    /// Takes any user name and password without checking them, where SQL Server refuses a wrong
    /// password, so a failed login cannot be produced here.
    /// </summary>
    static void Login(Session me, byte[] p) {
        // from byte 36: (offset, length in characters) of host name, user name, password, program name, ... database
        Func<int, string> field = i => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 36 + 4 * i), 2 * BitConverter.ToUInt16(p, 38 + 4 * i));
        me.Host = field(0); me.Login = field(1); me.Program = field(3);
        me.Database = field(8) == "" ? "master" : field(8);
        lock (sessions) { me.Id = nextId++; sessions.Add(me); }
    }

    /// <summary>
    /// Replies with LOGINACK and DONE only, leaving out the ENVCHANGE tokens for database, language
    /// and packet size that SQL Server sends.
    /// </summary>
    static MemoryStream LoginReply() {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        byte[] name = Encoding.Unicode.GetBytes("TdsServer");
        w.Write((byte)0xAD); w.Write((ushort)(10 + name.Length));
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 });
        w.Write((byte)(name.Length / 2)); w.Write(name);
        w.Write(new byte[] { 1, 0, 0, 0 });
        Done(w, 0, 0, 0);
        return m;
    }

    static void Done(BinaryWriter w, int status, int curcmd, long count) {
        w.Write((byte)0xFD); w.Write((ushort)status); w.Write((ushort)curcmd); w.Write(count);
    }

    static void BStr(BinaryWriter w, string v) {
        w.Write((byte)v.Length); w.Write(Encoding.Unicode.GetBytes(v));
    }

    static MemoryStream Batch(Session me, string sql) {
        string q = sql.ToLowerInvariant();
        List<Session> all;
        lock (sessions) all = sessions.OrderBy(x => x.Id).ToList();
        var dbs = all.Select(x => x.Database).Distinct();
        var none = new object[0][];
        string[] cols;
        IEnumerable<object[]> rows;
        // Picks the answer by a substring of the lowercased text, with the first match winning,
        // and runs nothing, where SQL Server would execute the statement.
        if (q.Contains("open_transaction_count")) { cols = new[] { "session_id", "open_transaction_count" }; rows = none; }
        else if (q.Contains("v$transaction")) { cols = new[] { "sid", "serial#", "status", "start_time" }; rows = none; }
        else if (q.Contains("sys.tables")) { cols = new[] { "tbl", "kb" }; rows = none; }
        else if (q.Contains("dba_segments")) { cols = new[] { "owner", "tbl", "mb" }; rows = none; }
        else if (q.Contains("v$parameter")) { cols = new[] { "name", "value" }; rows = none; }
        else if (q.Contains("@@servername")) { cols = new[] { "server", "version" }; rows = new[] { new object[] { Environment.MachineName, Version } }; }
        else if (q.Contains("@@version")) { cols = new[] { "version" }; rows = new[] { new object[] { Version } }; }
        else if (q.Contains("v$version")) { cols = new[] { "banner" }; rows = new[] { new object[] { Version } }; }
        else if (q.Contains("sys.dm_exec_connections")) { cols = new[] { "connections" }; rows = new[] { new object[] { all.Count } }; }
        else if (q.Contains("sys.master_files")) { cols = new[] { "db", "size_mb" }; rows = dbs.Select(d => new object[] { d, "0" }); }
        else if (q.Contains("dba_data_files")) { cols = new[] { "tblsp", "size_mb" }; rows = dbs.Select(d => new object[] { d, 0 }); }
        else if (q.Contains("sys.dm_exec_sessions")) {
            cols = new[] { "session_id", "login_name", "status", "host_name" };
            rows = all.Select(x => new object[] { x.Id, x.Login, x == me ? "running" : "sleeping", x.Host });
        } else if (q.Contains("v$session")) {
            var ses = all.Select(x => new object[] { x.Id, 1, x.Login, x == me ? "ACTIVE" : "INACTIVE", x.Program });
            if (q.Contains("count(*)")) { cols = new[] { "active" }; rows = new[] { new object[] { ses.Count(r => (string)r[3] == "ACTIVE") } }; }
            else { cols = new[] { "sid", "serial#", "USER", "status", "program" }; rows = ses; }
        } else return Error("TdsServer does not know this query: " + sql);
        return Result(cols, rows.ToList());
    }

    static MemoryStream Result(string[] cols, List<object[]> rows) {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write((byte)0x81); w.Write((ushort)cols.Length);
        for (int i = 0; i < cols.Length; i++) {
            w.Write(0); w.Write((ushort)0);
            // A column's type comes from the first row only, int or nvarchar, so every column of
            // an empty result is nvarchar, unlike SQL Server, which reports the real types.
            if (rows.Count > 0 && rows[0][i] is int) w.Write((byte)0x38);
            else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); }
            BStr(w, cols[i]);
        }
        foreach (object[] r in rows) {
            w.Write((byte)0xD1);
            foreach (object v in r) {
                if (v is int) { w.Write((int)v); continue; }
                byte[] b = Encoding.Unicode.GetBytes((string)v);
                w.Write((ushort)b.Length); w.Write(b);
            }
        }
        Done(w, 0x10, 0xC1, rows.Count);
        return m;
    }

    static MemoryStream Error(string text) {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        byte[] msg = Encoding.Unicode.GetBytes(text), server = Encoding.Unicode.GetBytes(Environment.MachineName);
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length + 1 + server.Length + 1 + 4));
        // Every error carries the same number, state and class whatever went wrong, unlike SQL
        // Server.
        w.Write(208); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)(msg.Length / 2)); w.Write(msg);
        BStr(w, Environment.MachineName); BStr(w, "");
        w.Write(1);
        Done(w, 0x02, 0xC1, 0);
        return m;
    }
}
