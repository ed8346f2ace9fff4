// Stand-in for Microsoft SQL Server. It speaks TDS on 127.0.0.1 (port: first argument, else
// 1433) as far as the project's SqlClient calls need it, and hands every statement to
// PostgreSQL through Npgsql: one TDS connection is one PostgreSQL connection, to the database
// of the login's initial catalog (lower-cased), with the login's user and password.
// PostgreSQL's host and port come from PGHOST and PGPORT (default 127.0.0.1:5432).
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

static class Program
{
    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
        }
    }
}

class TdsSession
{
    // Turkish_CI_AS (LCID 0x041F): VarChar parameters come in code page 1254.
    public static readonly byte[] Collation = { 0x1F, 0x04, 0xD0, 0x00, 0x00 };
    readonly TcpClient client;
    readonly NetworkStream stream;
    NpgsqlConnection pg;
    int packetSize = 4096;
    bool inTransaction;
    long transactionId;

    public TdsSession(TcpClient client) { this.client = client; stream = client.GetStream(); }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = ReadMessage();
                if (data == null) break;
                // A reset-connection flag here only rolls back an open PostgreSQL transaction. SQL
                // Server also resets the rest of the session state, such as temporary tables and
                // SET options.
                if ((status & 0x18) != 0 && inTransaction) { Execute("ROLLBACK"); inTransaction = false; }
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: TransactionRequest(data); break;
                    // An attention (cancel) message is swallowed with no reply. SQL Server
                    // acknowledges it with a DONE token carrying the attention flag.
                    case 0x06: break;
                    default: throw new InvalidDataException("TDS packet type " + type);
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { pg?.Dispose(); client.Close(); }
    }

    (byte, byte, byte[]) ReadMessage()
    {
        var data = new MemoryStream();
        byte type = 0, status = 0, first = 0;
        bool firstPacket = true;
        var header = new byte[8];
        do
        {
            if (!ReadExactly(header)) return (0, 0, null);
            type = header[0]; status = header[1];
            if (firstPacket) { first = status; firstPacket = false; }
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) return (0, 0, null);
            data.Write(body);
        } while ((status & 0x01) == 0);
        return (type, first, data.ToArray());
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    void Send(TokenWriter reply, byte type = 0x04)
    {
        var data = reply.ToArray();
        int max = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - offset);
            bool last = offset + n == data.Length;
            var packet = new byte[n + 8];
            packet[0] = type; packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8); packet[6] = id++;
            Array.Copy(data, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    void PreLogin()
    {
        var w = new TokenWriter();
        // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, MARS
        byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        // The reply always refuses encryption, so login and data travel unencrypted. SQL Server
        // can negotiate TLS at this step.
        byte[] tokens = { 0, 1, 2, 4 };
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            w.Byte(tokens[i]); w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte(0); w.Byte((byte)values[i].Length);
            offset += values[i].Length;
        }
        w.Byte(0xFF);
        foreach (var v in values) w.Bytes(v);
        Send(w);
    }

    void Login(byte[] d)
    {
        string Field(int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(d, at), length = BitConverter.ToUInt16(d, at + 2) * 2;
            var bytes = new byte[length];
            Array.Copy(d, offset, bytes, 0, length);
            if (password)
                for (int i = 0; i < length; i++) { int b = bytes[i] ^ 0xA5; bytes[i] = (byte)((b >> 4) | ((b & 0x0F) << 4)); }
            return Encoding.Unicode.GetString(bytes);
        }
        int requested = BitConverter.ToInt32(d, 8);
        string user = Field(40), password = Field(44, true), database = Field(68);
        var w = new TokenWriter();
        try
        {
            var cs = new NpgsqlConnectionStringBuilder
            {
                Host = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1",
                Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"),
                Database = database.ToLowerInvariant(), Username = user, Password = password, Pooling = false
            };
            pg = new NpgsqlConnection(cs.ConnectionString);
            pg.Open();
        }
        catch (Exception e)
        {
            w.Error(18456, "Login failed for user '" + user + "'. " + e.Message);
            w.Done(0xFD, 0x02, 0);
            Send(w);
            return;
        }
        w.EnvChange(1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes("master"), true);
        w.EnvChange(7, Collation, new byte[0], false);
        var ack = new TokenWriter();
        ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        // The server name and version are fixed, whatever PostgreSQL server is behind the stub.
        // SQL Server reports its own build.
        ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        w.Byte(0xAD); w.UShort(ack.Length); w.Bytes(ack.ToArray());
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        w.EnvChange(4, Encoding.Unicode.GetBytes(packetSize.ToString()), Encoding.Unicode.GetBytes("4096"), true);
        w.Done(0xFD, 0, 0);
        Send(w);
    }

    static int SkipHeaders(byte[] d) => BitConverter.ToInt32(d, 0);

    void Batch(byte[] d)
    {
        int at = SkipHeaders(d);
        string sql = Encoding.Unicode.GetString(d, at, d.Length - at);
        var w = new TokenWriter();
        Run(w, sql, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), 0xFD);
        Send(w);
    }

    void Rpc(byte[] d)
    {
        var r = new TokenReader(d, SkipHeaders(d));
        // The procedure name or id is read past and ignored. Every RPC runs as sp_executesql
        // would: the first value is the statement, the second (the parameter declarations) is
        // dropped, and the rest are bound by name. SQL Server runs the procedure actually named
        // and also returns output parameters.
        int nameLength = r.UShort();
        if (nameLength == 0xFFFF) r.UShort(); else r.Skip(nameLength * 2);
        r.UShort();
        var values = new List<(string, string)>();
        while (!r.End)
        {
            string name = r.BVarChar();
            r.Byte();
            values.Add((name.TrimStart('@'), r.TypedValue()));
        }
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
        var w = new TokenWriter();
        bool ok = Run(w, values[0].Item2, parameters, 0xFF);
        w.Byte(0x79); w.Int(ok ? 0 : 1);
        w.Done(0xFE, ok ? 0 : 0x02, 0);
        Send(w);
    }

    void TransactionRequest(byte[] d)
    {
        var r = new TokenReader(d, SkipHeaders(d));
        // Only begin (5), commit (7) and rollback (8) do anything. Any other request, such as a
        // save point, just gets a DONE, whereas SQL Server carries it out.
        int request = r.UShort();
        var w = new TokenWriter();
        var id = BitConverter.GetBytes(transactionId);
        try
        {
            if (request == 5)
            {
                Execute("BEGIN");
                inTransaction = true;
                id = BitConverter.GetBytes(++transactionId);
                w.EnvChange(8, id, new byte[0], false);
            }
            else if (request == 7 || request == 8)
            {
                Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                inTransaction = false;
                w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], id, false);
            }
            w.Done(0xFD, 0, 0);
        }
        catch (Exception e)
        {
            w.Error(50000, e.Message);
            w.Done(0xFD, 0x02, 0);
        }
        Send(w);
    }

    void Execute(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.ExecuteNonQuery();
    }

    // Runs each statement; replies with its rows and a DONE (or DONEINPROC) token apiece.
    bool Run(TokenWriter w, string batch, Dictionary<string, string> parameters, byte doneToken)
    {
        try
        {
            var statements = TSql.Split(batch);
            for (int s = 0; s < statements.Count; s++)
            {
                var names = new List<string>();
                using var cmd = new NpgsqlCommand(TSql.Rewrite(statements[s], names), pg);
                foreach (var name in names)
                {
                    parameters.TryGetValue(name, out var value);
                    cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = (object)value ?? DBNull.Value });
                }
                int more = doneToken == 0xFF || s < statements.Count - 1 ? 0x01 : 0;
                using var reader = cmd.ExecuteReader();
                if (reader.FieldCount > 0)
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    w.Rows(reader, rows);
                    w.Done(doneToken, 0x10 | more, rows.Count);
                }
                else
                {
                    int count = reader.RecordsAffected;
                    w.Done(doneToken, (count >= 0 ? 0x10 : 0) | more, Math.Max(count, 0));
                }
            }
            if (statements.Count == 0) w.Done(doneToken, 0, 0);
            return true;
        }
        catch (Exception e)
        {
            // Every failure becomes error 50000, severity 16, with PostgreSQL's message text, and
            // the remaining statements are not run. SQL Server reports its own error numbers.
            w.Error(50000, e.Message);
            w.Done(doneToken, 0x02, 0);
            return false;
        }
    }
}

class TokenReader
{
    readonly byte[] d;
    int at;
    public TokenReader(byte[] d, int at) { this.d = d; this.at = at; }
    public bool End => at >= d.Length;
    public byte Byte() => d[at++];
    public int UShort() { int v = BitConverter.ToUInt16(d, at); at += 2; return v; }
    public void Skip(int n) => at += n;
    byte[] Take(int n) { var b = new byte[n]; Array.Copy(d, at, b, 0, n); at += n; return b; }
    public string BVarChar() { int n = Byte(); return Encoding.Unicode.GetString(Take(n * 2)); }

    // One parameter's TYPE_INFO and value, as text for PostgreSQL to convert (null for NULL).
    public string TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    Byte();
                    int n = Byte();
                    return n == 0 ? null : Fixed(type, Take(n));
                }
            case 0x6A: case 0x6C:
                {
                    Byte(); Byte();
                    int scale = Byte(), n = Byte();
                    if (n == 0) return null;
                    int sign = Byte();
                    var digits = new BigInteger(Take(n - 1), isUnsigned: true).ToString().PadLeft(scale + 1, '0');
                    string text = scale == 0 ? digits : digits.Insert(digits.Length - scale, ".");
                    return (sign == 0 ? "-" : "") + text;
                }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    int max = UShort();
                    Skip(5);
                    byte[] bytes;
                    if (max == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(d, at); at += 8;
                        if (total == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        for (int n; (n = BitConverter.ToInt32(d, at)) != 0; ) { at += 4; ms.Write(Take(n)); }
                        at += 4;
                        bytes = ms.ToArray();
                    }
                    else
                    {
                        int n = UShort();
                        if (n == 0xFFFF) return null;
                        bytes = Take(n);
                    }
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1254).GetString(bytes);
                }
            case 0x23: case 0x63:
                {
                    Skip(4 + 5);
                    int n = BitConverter.ToInt32(d, at); at += 4;
                    if (n == -1) return null;
                    var bytes = Take(n);
                    return type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1254).GetString(bytes);
                }
            default:
                throw new InvalidDataException("TDS parameter type " + type);
        }
    }

    static string Fixed(byte type, byte[] b)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        switch (type)
        {
            case 0x68: return b[0] != 0 ? "1" : "0";
            case 0x6D: return b.Length == 8 ? BitConverter.ToDouble(b, 0).ToString("R", inv) : BitConverter.ToSingle(b, 0).ToString("R", inv);
            case 0x6F:
                {
                    var date = new DateTime(1900, 1, 1);
                    if (b.Length == 4) return date.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)).ToString("yyyy-MM-dd HH:mm:ss", inv);
                    return date.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff", inv);
                }
            default:
                return b.Length == 1 ? b[0].ToString() : b.Length == 2 ? BitConverter.ToInt16(b, 0).ToString() : b.Length == 4 ? BitConverter.ToInt32(b, 0).ToString() : BitConverter.ToInt64(b, 0).ToString();
        }
    }
}

class TokenWriter
{
    readonly MemoryStream ms = new MemoryStream();
    public int Length => (int)ms.Length;
    public byte[] ToArray() => ms.ToArray();
    public void Byte(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b);
    public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    void USVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, byte[] value, byte[] old, bool unicode)
    {
        int div = unicode ? 2 : 1;
        Byte(0xE3); UShort(3 + value.Length + old.Length);
        Byte(type); Byte((byte)(value.Length / div)); Bytes(value); Byte((byte)(old.Length / div)); Bytes(old);
    }

    public void Done(byte token, int status, long count)
    {
        Byte(token); UShort(status); UShort(0xC1); Bytes(BitConverter.GetBytes(count));
    }

    public void Error(int number, string message)
    {
        var e = new TokenWriter();
        e.Int(number); e.Byte(1); e.Byte(16); e.USVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
        e.BVarChar("SqlServer"); e.BVarChar(""); e.Int(1);
        Byte(0xAA); UShort(e.Length); Bytes(e.ToArray());
    }

    // COLMETADATA and ROW tokens for a buffered result, typed as ../shared/PROJECT.md says.
    public void Rows(NpgsqlDataReader reader, List<object[]> rows)
    {
        int count = reader.FieldCount;
        var types = new Type[count];
        var scales = new int[count];
        Byte(0x81); UShort(count);
        for (int c = 0; c < count; c++)
        {
            types[c] = reader.GetFieldType(c);
            Int(0); UShort(0x0001);
            if (types[c] == typeof(int) || types[c] == typeof(long) || types[c] == typeof(short))
            { Byte(0x26); Byte((byte)(types[c] == typeof(int) ? 4 : types[c] == typeof(long) ? 8 : 1)); }
            else if (types[c] == typeof(double) || types[c] == typeof(float)) { Byte(0x6D); Byte(8); }
            else if (types[c] == typeof(DateTime)) { Byte(0x6F); Byte(8); }
            else if (types[c] == typeof(bool)) { Byte(0x68); Byte(1); }
            else if (types[c] == typeof(decimal))
            {
                // Decimal columns are declared as decimal(38, s), with s taken from the values
                // actually returned. SQL Server sends the column's declared precision and scale
                // instead.
                scales[c] = DecimalScale(rows.Select(r => r[c]).OfType<decimal>());
                Byte(0x6A); Byte(17); Byte(38); Byte((byte)scales[c]);
            }
            else { types[c] = typeof(string); Byte(0xE7); UShort(8000); Bytes(TdsSession.Collation); }
            BVarChar(reader.GetName(c));
        }
        foreach (var row in rows)
        {
            Byte(0xD1);
            for (int c = 0; c < count; c++)
            {
                object v = row[c];
                if (types[c] == typeof(string))
                {
                    if (v is DBNull) { UShort(0xFFFF); continue; }
                    string s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                    if (s.Length > 4000) s = s.Substring(0, 4000);
                    UShort(s.Length * 2); Bytes(Encoding.Unicode.GetBytes(s));
                }
                else if (v is DBNull) Byte(0);
                else if (v is int i) { Byte(4); Int(i); }
                else if (v is long l) { Byte(8); Bytes(BitConverter.GetBytes(l)); }
                else if (v is short sh) { Byte(1); Byte((byte)sh); }
                else if (v is double || v is float) { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); }
                else if (v is bool b) { Byte(1); Byte((byte)(b ? 1 : 0)); }
                else if (v is DateTime dt)
                {
                    Byte(8); Int((dt.Date - new DateTime(1900, 1, 1)).Days);
                    Bytes(BitConverter.GetBytes((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3)));
                }
                else if (v is decimal m)
                {
                    var unscaled = new BigInteger(Math.Round(Math.Abs(m), scales[c]) * Pow10(scales[c]));
                    var magnitude = new byte[16];
                    unscaled.TryWriteBytes(magnitude, out _, isUnsigned: true);
                    Byte(17); Byte((byte)(m < 0 ? 0 : 1)); Bytes(magnitude);
                }
            }
        }
    }

    static decimal Pow10(int n) { decimal p = 1; while (n-- > 0) p *= 10; return p; }

    // The largest scale of the values that still leaves every value inside System.Decimal.
    static int DecimalScale(IEnumerable<decimal> values)
    {
        int scale = 0, digits = 1;
        foreach (var v in values)
        {
            scale = Math.Max(scale, (decimal.GetBits(v)[3] >> 16) & 0xFF);
            digits = Math.Max(digits, Math.Truncate(Math.Abs(v)).ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
        }
        return Math.Max(0, Math.Min(scale, 28 - digits));
    }
}
