// Stand-in for Microsoft SQL Server, used only to run this project here (SQL Server cannot be had on
// this machine). The part of TDS 7.4 that System.Data.SqlClient uses: PRELOGIN (no encryption),
// LOGIN7, SQL batches, RPC (sp_executesql), ATTENTION; results as
// COLMETADATA / ROW / DONE tokens split into packets of the negotiated size.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>
/// Writes results, errors and environment changes as TDS tokens and serves one client per TdsConn,
/// whose reader thread queues incoming messages and flags ATTENTION at once while Run answers them
/// in order.
/// </summary>
class TdsOut : Sink
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public MemoryStream Ms = new();
    readonly BinaryWriter w;
    long lastDone = -1;
    public TdsOut() { w = new BinaryWriter(Ms); }

    public void U8(int v) => w.Write((byte)v);
    public void U16(int v) => w.Write((ushort)v);
    public void U32(int v) => w.Write(v);
    void BVar(string s) { s ??= ""; U8(s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVar(string s) { U16(s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    public void Env(int type, string nv, string ov)
    {
        U8(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); U8(type); BVar(nv); BVar(ov);
    }
    public void EnvCollation() { U8(0xE3); U16(8); U8(7); U8(5); w.Write(Collation); U8(0); }
    public void LoginAck()
    {
        const string prog = "Microsoft SQL Server";
        U8(0xAD); U16(1 + 4 + 1 + 2 * prog.Length + 4); U8(1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVar(prog); w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
    }

    public override void Db(string nv, string ov) => Env(1, nv, ov);
    public override void Return(int value) { U8(0x79); U32(value); }

    public override void Done(int token, ushort status, ushort cmd, long count)
    {
        lastDone = Ms.Position; U8(token); U16(status); U16(cmd); w.Write(count);
    }

    public override void Error(int num, string msg, string proc)
    {
        msg ??= ""; proc ??= "";
        U8(0xAA); U16(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * 7 + 1 + 2 * proc.Length + 4);
        U32(num); U8(1); U8(16); UsVar(msg); BVar("MILAVIO"); BVar(proc); U32(1);
    }

    /// <summary>The answer as one message: the last DONE loses its MORE bit (or a final DONE is added).</summary>
    public byte[] Finish(bool addDone = true)
    {
        if (lastDone >= 0 && lastDone + 13 == Ms.Length) { var b = Ms.GetBuffer(); b[lastDone + 1] &= 0xFE; }
        else if (addDone) Done(0xFD, 0, 0, 0);
        return Ms.ToArray();
    }

    static void TypeInfo(BinaryWriter w, Col c)
    {
        // Types are coarser than SQL Server's: Dt always goes out as 8-byte datetime, even for
        // date values, Dec always with precision 38, Bin always as varbinary(max) and anything
        // else as nvarchar in one fixed collation.
        switch (c.Type)
        {
            case CT.I2: case CT.I4: case CT.I8: w.Write((byte)0x26); w.Write((byte)(c.Type == CT.I2 ? 2 : c.Type == CT.I4 ? 4 : 8)); break;
            case CT.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
            case CT.F4: case CT.F8: w.Write((byte)0x6D); w.Write((byte)(c.Type == CT.F4 ? 4 : 8)); break;
            case CT.Dec: w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write((byte)c.Scale); break;
            case CT.Dt: w.Write((byte)0x6F); w.Write((byte)8); break;
            case CT.Bin: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
            default: w.Write((byte)0xE7); w.Write((ushort)(c.Max ? 0xFFFF : 8000)); w.Write(Collation); break;
        }
    }

    public override void Table(Col[] cols, List<object[]> rows)
    {
        U8(0x81); U16(cols.Length);
        // Every column is announced nullable with user type 0, where SQL Server reports each
        // column's real nullability.
        foreach (var c in cols) { U32(0); U16(1); TypeInfo(w, c); BVar(c.Name); }
        foreach (var row in rows)
        {
            U8(0xD1);
            for (int i = 0; i < cols.Length; i++) Value(cols[i], row[i]);
        }
    }

    public void ReturnValue(int ordinal, string name, SqlT ty, object v)
    {
        var c = new Col { Name = name, Type = ty.Db switch {
            NpgsqlDbType.Smallint => ty.Bit ? CT.Bit : CT.I2, NpgsqlDbType.Integer => CT.I4, NpgsqlDbType.Bigint => CT.I8, NpgsqlDbType.Real => CT.F4,
            NpgsqlDbType.Double => CT.F8, NpgsqlDbType.Numeric => CT.Dec, NpgsqlDbType.Timestamp or NpgsqlDbType.Date => CT.Dt, NpgsqlDbType.Bytea => CT.Bin, _ => CT.Str } };
        if (v is decimal d) c.Scale = (decimal.GetBits(d)[3] >> 16) & 0xFF;
        if (c.Type == CT.Str) { v = v?.ToString(); c.Max = v != null && ((string)v).Length > 4000; }
        U8(0xAC); U16(ordinal); BVar(name); U8(1); U32(0); U16(1); TypeInfo(w, c); Value(c, v);
    }

    void Value(Col c, object v)
    {
        switch (c.Type)
        {
            case CT.I2: case CT.I4: case CT.I8:
                if (v == null) { U8(0); break; }
                long l = Convert.ToInt64(v);
                if (c.Type == CT.I2) { U8(2); w.Write((short)l); } else if (c.Type == CT.I4) { U8(4); w.Write((int)l); } else { U8(8); w.Write(l); }
                break;
            case CT.Bit: if (v == null) U8(0); else { U8(1); U8(v is bool b ? (b ? 1 : 0) : Convert.ToInt64(v) != 0 ? 1 : 0); } break;
            case CT.F4: if (v == null) U8(0); else { U8(4); w.Write(Convert.ToSingle(v)); } break;
            case CT.F8: if (v == null) U8(0); else { U8(8); w.Write(Convert.ToDouble(v)); } break;
            case CT.Dec:
                {
                    if (v == null) { U8(0); break; }
                    decimal d = Convert.ToDecimal(v);
                    var bits = decimal.GetBits(d);
                    var mag = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                    mag *= BigInteger.Pow(10, c.Scale - ((bits[3] >> 16) & 0xFF));
                    var mb = mag.ToByteArray(); var o = new byte[16];
                    Array.Copy(mb, o, Math.Min(16, mb.Length));
                    U8(17); U8(d < 0 ? 0 : 1); w.Write(o);
                    break;
                }
            case CT.Dt:
                {
                    if (v == null) { U8(0); break; }
                    var dt = (DateTime)v;
                    int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                    long t = (long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
                    if (t >= 25920000) { days++; t = 0; }
                    U8(8); w.Write(days); w.Write((uint)t);
                    break;
                }
            case CT.Bin: Plp(v as byte[]); break;
            default:
                if (c.Max) Plp(v == null ? null : Encoding.Unicode.GetBytes((string)v));
                else if (v == null) U16(0xFFFF);
                else { var b = Encoding.Unicode.GetBytes((string)v); U16(b.Length); w.Write(b); }
                break;
        }
    }

    void Plp(byte[] b)
    {
        if (b == null) { w.Write(ulong.MaxValue); return; }
        w.Write((ulong)b.Length);
        for (int i = 0; i < b.Length; i += 8000) { int n = Math.Min(8000, b.Length - i); U32(n); w.Write(b, i, n); }
        U32(0);
    }
}

class TdsConn
{
    static int spids = 50;
    readonly TcpClient client;
    readonly NetworkStream ns;
    Session s;
    int packetSize = 4096, spid = Interlocked.Increment(ref spids);

    public TdsConn(TcpClient c) { client = c; ns = c.GetStream(); }

    public void Run()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<(int, int, byte[])>();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var m = Read();
                    if (m.Item3 == null) break;
                    if (m.Item1 == 0x06) s?.Cancel();
                    queue.Add(m);
                }
            }
            catch { }
            queue.CompleteAdding();
        }) { IsBackground = true }.Start();
        try
        {
            foreach (var (type, status, data) in queue.GetConsumingEnumerable())
            {
                try
                {
                    switch (type)
                    {
                        case 0x12: Prelogin(); break;
                        case 0x10: if (!Login(data)) return; break;
                        case 0x01: case 0x03:
                            if (s == null) return;
                            if ((status & 0x18) != 0) s.Reset();
                            var o = new TdsOut(); s.Out = o;
                            if (type == 0x01) { s.Batch(Encoding.Unicode.GetString(data, Skip(data), data.Length - Skip(data))); Send(o.Finish()); }
                            else Send(Rpc(data, o));
                            break;
                        case 0x06: { if (s != null) s.Attn = false; var a = new TdsOut(); a.Done(0xFD, 0x20, 0, 0); Send(a.Finish(false)); break; }
                        // Other message types, such as the transaction manager request SqlClient
                        // sends for BeginTransaction, get error 50000 here instead of being
                        // served.
                        default: { var e = new TdsOut(); e.Error(50000, $"TDS message type 0x{type:X2} is not supported by the stand-in.", null); e.Done(0xFD, 2, 0, 0); Send(e.Finish(false)); break; }
                    }
                }
                catch (Exception ex) when (ex is not IOException)
                {
                    Console.Error.WriteLine($"[spid {spid}] {ex}");
                    var e = new TdsOut(); e.Error(50000, ex.Message, null); e.Done(0xFD, 2, 0, 0); Send(e.Finish(false));
                }
            }
        }
        catch (IOException) { }
        catch (Exception ex) { Console.Error.WriteLine($"[spid {spid}] {ex}"); }
        finally { s?.Dispose(); client.Close(); }
    }

    static int Skip(byte[] d) => d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;

    (int, int, byte[]) Read()
    {
        var msg = new MemoryStream(); var h = new byte[8]; int type = 0, status0 = -1;
        while (true)
        {
            if (!Fill(h, 8)) return (0, 0, null);
            int len = (h[2] << 8) | h[3];
            var body = new byte[Math.Max(0, len - 8)];
            if (!Fill(body, body.Length)) return (0, 0, null);
            msg.Write(body); type = h[0]; if (status0 < 0) status0 = h[1];
            if ((h[1] & 1) != 0) return (type, status0, msg.ToArray());
        }
    }

    bool Fill(byte[] b, int n)
    {
        for (int o = 0; o < n;) { int r = ns.Read(b, o, n - o); if (r <= 0) return false; o += r; }
        return true;
    }

    void Send(byte[] payload, byte type = 4)
    {
        int max = packetSize - 8, id = 1, o = 0;
        do
        {
            int n = Math.Min(max, payload.Length - o);
            var p = new byte[n + 8];
            p[0] = type; p[1] = (byte)(o + n >= payload.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = (byte)id++;
            Array.Copy(payload, o, p, 8, n); ns.Write(p); o += n;
        } while (o < payload.Length);
    }

    void Prelogin()
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS
        Send(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
    }

    /// <summary>
    /// Only the packet size and database are read from LOGIN7: user name and password are ignored,
    /// so any login to an existing database succeeds, unlike SQL Server, which checks them.
    /// </summary>
    bool Login(byte[] d)
    {
        string Str(int at) { int ib = BitConverter.ToUInt16(d, at), cch = BitConverter.ToUInt16(d, at + 2); return Encoding.Unicode.GetString(d, ib, cch * 2); }
        int size = BitConverter.ToInt32(d, 8);
        string db = Str(68);
        var o = new TdsOut();
        try
        {
            s = new Session(new Sink());
            if (db.Length == 0) db = "master";
            s.Use(db);
            db = s.Db; s.LoginDb = db;
        }
        catch (Exception ex)
        {
            s?.Dispose(); s = null;
            o.Error(ex is SqlError se ? 4060 : 18456, ex is SqlError ? $"Cannot open database \"{db}\" requested by the login. The login failed." : "Login failed: " + ex.Message, null);
            o.Done(0xFD, 2, 0, 0); Send(o.Finish(false));
            return false;
        }
        o.Env(1, db, "master");
        o.EnvCollation();
        if (size >= 512 && size <= 32767) { o.Env(4, size.ToString(), packetSize.ToString()); }
        o.LoginAck();
        o.Done(0xFD, 0, 0, 0);
        Send(o.Finish(false));
        if (size >= 512 && size <= 32767) packetSize = size;
        return true;
    }

    byte[] Rpc(byte[] d, TdsOut o)
    {
        int p = Skip(d);
        while (p < d.Length)
        {
            int nl = BitConverter.ToUInt16(d, p); p += 2;
            string name;
            // Only procedure id 10, sp_executesql, is known; other ids SQL Server serves, such as
            // sp_prepexec, get error 50000.
            if (nl == 0xFFFF) { int id = BitConverter.ToUInt16(d, p); p += 2; name = id == 10 ? "sp_executesql" : "sp#" + id; }
            else { name = Encoding.Unicode.GetString(d, p, nl * 2); p += nl * 2; }
            p += 2; // option flags
            var ps = new List<Session.RpcParam>();
            while (p < d.Length && d[p] != 0x80 && d[p] != 0xFF)
            {
                int l = d[p++]; string pn = Encoding.Unicode.GetString(d, p, l * 2); p += l * 2;
                int flags = d[p++];
                var (ty, v) = Param(d, ref p);
                ps.Add(new Session.RpcParam(pn, ty, v, (flags & 1) != 0));
            }
            if (p < d.Length) p++;
            if (name.StartsWith("sp#")) { o.Error(50000, $"RPC procedure id {name[3..]} is not supported by the stand-in.", null); o.Done(0xFE, 2, 0, 0); continue; }
            var (outs, ret) = s.Rpc(name, ps);
            int ord = 0;
            foreach (var (n, ty, v) in outs) o.ReturnValue(ord++, n, ty, v);
            o.Return(ret);
            o.Done(0xFE, (ushort)(p < d.Length ? 1 : 0), 0xE0, 0);
        }
        return o.Finish(false);
    }

    /// <summary>TYPE_INFO and value of one RPC parameter.</summary>
    static (SqlT, object) Param(byte[] d, ref int p)
    {
        int t = d[p++];
        int U16(ref int q) { int v = BitConverter.ToUInt16(d, q); q += 2; return v; }
        switch (t)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: // INTN BITN FLTN MONEYN DATETIMN
                {
                    int max = d[p++], len = d[p++]; int at = p; p += len;
                    SqlT ty = t == 0x26 ? (max == 8 ? SqlT.BigInt : max == 4 ? SqlT.Int : SqlT.Small) : t == 0x68 ? SqlT.BitT
                        : t == 0x6D ? (max == 4 ? SqlT.Real : SqlT.Float) : t == 0x6E ? SqlT.Num : SqlT.Stamp;
                    if (len == 0) return (ty, null);
                    object v = t switch
                    {
                        0x26 => len == 1 ? (short)d[at] : len == 2 ? BitConverter.ToInt16(d, at) : len == 4 ? BitConverter.ToInt32(d, at) : BitConverter.ToInt64(d, at),
                        0x68 => (short)(d[at] != 0 ? 1 : 0),
                        0x6D => len == 4 ? BitConverter.ToSingle(d, at) : BitConverter.ToDouble(d, at),
                        0x6E => len == 4 ? BitConverter.ToInt32(d, at) / 10000m : (((long)BitConverter.ToInt32(d, at) << 32) | BitConverter.ToUInt32(d, at + 4)) / 10000m,
                        _ => len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, at)).AddMinutes(BitConverter.ToUInt16(d, at + 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, at)).AddTicks((long)Math.Round(BitConverter.ToUInt32(d, at + 4) * 10000000.0 / 300)),
                    };
                    return (ty, v);
                }
            case 0x6A: case 0x6C: // DECIMALN NUMERICN
                {
                    p++; p++; int scale = d[p++], len = d[p++];
                    if (len == 0) return (SqlT.Num, null);
                    bool neg = d[p] == 0; var mag = new BigInteger(d.AsSpan(p + 1, len - 1), isUnsigned: true); p += len;
                    return (SqlT.Num, (neg ? -1 : 1) * (decimal)mag / (decimal)BigInteger.Pow(10, scale));
                }
            case 0x28: // DATEN
                { int len = d[p++]; if (len == 0) return (SqlT.Date, null); int days = d[p] | d[p + 1] << 8 | d[p + 2] << 16; p += 3; return (SqlT.Date, new DateTime(1, 1, 1).AddDays(days)); }
            case 0x2A: // DATETIME2N
                {
                    int scale = d[p++], len = d[p++];
                    if (len == 0) return (SqlT.Stamp, null);
                    long units = 0; for (int i = len - 4; i >= 0; i--) units = units << 8 | d[p + i];
                    int days = d[p + len - 3] | d[p + len - 2] << 8 | d[p + len - 1] << 16; p += len;
                    return (SqlT.Stamp, new DateTime(1, 1, 1).AddDays(days).AddTicks(units * (long)Math.Pow(10, 7 - scale)));
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // (N)VARCHAR (N)CHAR VARBINARY BINARY
                {
                    int max = U16(ref p); bool bin = t == 0xA5 || t == 0xAD, uni = t == 0xE7 || t == 0xEF;
                    if (!bin) p += 5;
                    byte[] raw;
                    if (max == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(d, p); p += 8;
                        if (total == ulong.MaxValue) raw = null;
                        else { var m = new MemoryStream(); int n; while ((n = BitConverter.ToInt32(d, p)) != 0) { m.Write(d, p + 4, n); p += 4 + n; } p += 4; raw = m.ToArray(); }
                    }
                    else { int len = U16(ref p); if (len == 0xFFFF) raw = null; else { raw = d.AsSpan(p, len).ToArray(); p += len; } }
                    if (bin) return (SqlT.Bin, raw);
                    // Non-Unicode text is decoded as Latin-1 whatever collation the client sent,
                    // where SQL Server uses that collation's code page.
                    return (SqlT.Text, raw == null ? null : uni ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw));
                }
        }
        // Other types SQL Server accepts, such as uniqueidentifier, time, datetimeoffset or
        // table-valued parameters, end here with error 50000.
        throw new SqlError(50000, $"RPC parameter type 0x{t:X2} is not supported by the stand-in.");
    }
}
