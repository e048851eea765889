// Part of the SQL Server stand-in: one TDS client connection (see Program.cs).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

public sealed class TdsSession
{
    private const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly string connectionString;
    private Executor executor;
    private int packetSize = 4096;
    private long transactionId;

    public TdsSession(TcpClient client, string connectionString)
    {
        this.client = client;
        stream = client.GetStream();
        this.connectionString = connectionString;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, body) = ReadMessage();
                if (type < 0)
                    break;
                // Only the reset flag is honoured, and only as a rollback; SQL Server also drops
                // temporary tables and restores session settings.
                if ((status & 0x08) != 0 && executor != null)
                    executor.Rollback();
                switch (type)
                {
                    case 0x12: Send(PreLoginReply()); break;
                    case 0x10: Send(Login(body)); break;
                    case 0x01: Send(Batch(body)); break;
                    case 0x03: Send(Rpc(body)); break;
                    case 0x0E: Send(TransactionRequest(body)); break;
                    // Requests finish before the next message is read, so an attention cancels
                    // nothing and just gets its DONE, unlike SQL Server, which stops the running
                    // request.
                    case 0x06: Send(new Tokens().Done(0x20, 0, 0)); break;
                    default: throw new InvalidDataException($"TDS message type {type} is not supported");
                }
            }
        }
        catch (Exception ex) when (ex is not IOException and not SocketException)
        {
            Console.Error.WriteLine(ex);
        }
        catch (Exception)
        {
        }
        finally
        {
            executor?.Dispose();
            client.Dispose();
        }
    }

    private (int type, int status, byte[] body) ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        int type = -1, status, first = -1;
        do
        {
            if (!ReadFully(header))
                return (-1, 0, null);
            type = header[0];
            status = header[1];
            if (first < 0)
                first = status;
            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadFully(payload))
                return (-1, 0, null);
            body.Write(payload);
        } while ((status & 0x01) == 0);
        // The reset-connection flags stand in the message's first packet.
        return (type, first, body.ToArray());
    }

    private bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    private void Send(Tokens tokens)
    {
        byte[] data = tokens.ToArray();
        int chunk = packetSize - 8, offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(chunk, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < data.Length);
    }

    private static Tokens PreLoginReply()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
        var t = new Tokens();
        byte[][] values = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            t.U8((byte)i).U16BE((ushort)offset).U16BE((ushort)values[i].Length);
            offset += values[i].Length;
        }
        t.U8(0xFF);
        foreach (var v in values)
            t.Bytes(v);
        return t;
    }

    private Tokens Login(byte[] body)
    {
        packetSize = Math.Clamp((int)BitConverter.ToUInt32(body, 8), 512, 32767);
        // User, password and requested database go unread: any login succeeds and the session
        // reports database cgss, where SQL Server checks credentials and opens the requested
        // database.
        executor = new Executor(connectionString);
        var t = new Tokens();
        t.EnvChange(1, Tokens.BVarChar("cgss"), Tokens.BVarChar("master"));
        t.EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
        t.EnvChange(2, Tokens.BVarChar("us_english"), Tokens.BVarChar(""));
        var ack = new Tokens().U8(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).Bytes(Tokens.BVarChar("SQL Server stand-in")).Bytes(new byte[] { 16, 0, 0, 0 }).ToArray();
        t.U8(0xAD).U16((ushort)ack.Length).Bytes(ack);
        t.EnvChange(4, Tokens.BVarChar(packetSize.ToString()), Tokens.BVarChar("4096"));
        return t.Done(0, 0, 0);
    }

    private static int SkipHeaders(byte[] body) => body.Length >= 4 ? (int)BitConverter.ToUInt32(body, 0) : 0;

    private Tokens Batch(byte[] body)
    {
        int start = SkipHeaders(body);
        string sql = Encoding.Unicode.GetString(body, start, body.Length - start);
        return Respond(() => executor.RunScript(sql, new()), false);
    }

    private Tokens Rpc(byte[] body)
    {
        var r = new Reader(body, SkipHeaders(body));
        ushort nameLength = r.U16();
        string procedure = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.U16();
        var values = new List<(string name, object value, NpgsqlDbType? type)>();
        // Only the first RPC of a message runs; SQL Server also runs RPCs batched after a
        // separator byte.
        while (r.Position < body.Length && body[r.Position] != 0x80 && body[r.Position] != 0xFF)
        {
            string name = r.Chars(r.U8());
            // The status byte is skipped, so output parameters come back with no RETURNVALUE
            // token, where SQL Server would return their values.
            r.U8();
            var (value, type) = r.TypedValue();
            values.Add((name.TrimStart('@'), value, type));
        }
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            return ErrorReply($"Only sp_executesql is supported, not {procedure}", true);
        // Like SQL Server, a request takes at most 2100 parameters.
        if (values.Count > 2100)
            return ErrorReply($"A request takes at most 2100 parameters, not {values.Count}", true);
        string sql = values[0].value as string ?? "";
        // The first two are the statement and its parameter declarations; the typed values follow.
        var parameters = values.Skip(2).ToList();
        // The declarations string is not read, so each value keeps the type it came with on the
        // wire; SQL Server converts it to the declared parameter type.
        return Respond(() => executor.RunScript(sql, parameters), true);
    }

    private Tokens Respond(Func<(List<ResultSet> sets, long affected)> run, bool rpc)
    {
        List<ResultSet> sets;
        long affected;
        try
        {
            (sets, affected) = run();
        }
        catch (Exception ex) when (ex is Npgsql.NpgsqlException or InvalidOperationException or NotSupportedException or FormatException or ArgumentException)
        {
            // PostgreSQL aborts the open transaction on any error, so later statements in it fail
            // until a rollback; under SQL Server many statement errors leave the transaction
            // usable.
            return ErrorReply(ex.Message, rpc);
        }
        var t = new Tokens();
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        foreach (var set in sets)
        {
            t.ResultSet(set);
            t.DoneToken(done, DoneMore | DoneCount, 0xC1, set.Rows.Count);
        }
        if (affected >= 0)
            t.DoneToken(done, DoneMore | DoneCount, 0xC5, affected);
        if (rpc)
            return t.U8(0x79).U32(0).DoneToken(0xFE, 0, 0xE0, 0);
        return t.Done(0, 0xC1, 0);
    }

    private static Tokens ErrorReply(string message, bool rpc)
    {
        // Every error goes out as number 50000, severity 16, state 1, so SqlException.Number shows
        // none of SQL Server's own error codes.
        var msg = new Tokens().U32(50000).U8(1).U8(16).U16((ushort)message.Length).Bytes(Encoding.Unicode.GetBytes(message))
            .Bytes(Tokens.BVarChar("stand-in")).Bytes(Tokens.BVarChar("")).U32(1).ToArray();
        var t = new Tokens().U8(0xAA).U16((ushort)msg.Length).Bytes(msg);
        return t.DoneToken(rpc ? (byte)0xFE : (byte)0xFD, DoneError, 0, 0);
    }

    private Tokens TransactionRequest(byte[] body)
    {
        var r = new Reader(body, SkipHeaders(body));
        ushort request = r.U16();
        var t = new Tokens();
        var descriptor = BitConverter.GetBytes(transactionId);
        switch (request)
        {
            case 5:
                // The isolation level in the request is not read, so the transaction takes
                // PostgreSQL's default, not the level the client asked for.
                executor.Begin();
                descriptor = BitConverter.GetBytes(++transactionId);
                t.EnvChange(8, new byte[] { 8 }.Concat(descriptor).ToArray(), new byte[] { 0 });
                break;
            case 7:
            case 8:
                try
                {
                    if (request == 7) executor.Commit(); else executor.Rollback();
                }
                catch (Npgsql.NpgsqlException ex)
                {
                    return ErrorReply(ex.Message, false);
                }
                t.EnvChange(request == 7 ? (byte)9 : (byte)10, new byte[] { 0 }, new byte[] { 8 }.Concat(descriptor).ToArray());
                break;
            default:
                return ErrorReply($"Transaction request {request} is not supported", false);
        }
        return t.Done(0, 0, 0);
    }
}

/// <summary>Reads the little-endian values of a client message.</summary>
internal sealed class Reader(byte[] data, int position)
{
    public int Position = position;
    public byte U8() => data[Position++];
    public ushort U16() { var v = BitConverter.ToUInt16(data, Position); Position += 2; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(data, Position); Position += 4; return v; }
    public ulong U64() { var v = BitConverter.ToUInt64(data, Position); Position += 8; return v; }
    public byte[] Bytes(int n) { var v = data.AsSpan(Position, n).ToArray(); Position += n; return v; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

    /// <summary>A parameter's TYPE_INFO and value, as PostgreSQL will take it.</summary>
    public (object value, NpgsqlDbType? type) TypedValue()
    {
        byte type = U8();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
            {
                U8();
                int length = U8();
                if (length == 0)
                    return (DBNull.Value, null);
                var b = Bytes(length);
                return type switch
                {
                    0x26 => length switch
                    {
                        1 => (b[0], NpgsqlDbType.Smallint),
                        2 => (BitConverter.ToInt16(b), NpgsqlDbType.Smallint),
                        4 => (BitConverter.ToInt32(b), NpgsqlDbType.Integer),
                        _ => (BitConverter.ToInt64(b), NpgsqlDbType.Bigint),
                    },
                    0x68 => (b[0] != 0, NpgsqlDbType.Boolean),
                    0x6D => (length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b), NpgsqlDbType.Double),
                    0x6F => (Tokens.FromSqlDateTime(b), NpgsqlDbType.Timestamp),
                    0x24 => (new Guid(b), NpgsqlDbType.Uuid),
                    _ => (length == 4 ? BitConverter.ToInt32(b) / 10000m : ((long)BitConverter.ToUInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m, NpgsqlDbType.Numeric),
                };
            }
            case 0x6A: case 0x6C:
            {
                U8();
                U8();
                byte scale = U8();
                int length = U8();
                if (length == 0)
                    return (DBNull.Value, null);
                bool positive = U8() == 1;
                var magnitude = new BigInteger(Bytes(length - 1), isUnsigned: true);
                decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return (positive ? value : -value, NpgsqlDbType.Numeric);
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
            {
                ushort max = U16();
                bool text = type is 0xE7 or 0xA7 or 0xEF or 0xAF;
                if (text)
                    Bytes(5);
                byte[] b;
                if (max == 0xFFFF)
                {
                    ulong total = U64();
                    if (total == ulong.MaxValue)
                        return (DBNull.Value, null);
                    var ms = new MemoryStream();
                    for (uint chunk = U32(); chunk != 0; chunk = U32())
                        ms.Write(Bytes((int)chunk));
                    b = ms.ToArray();
                }
                else
                {
                    ushort length = U16();
                    if (length == 0xFFFF)
                        return (DBNull.Value, null);
                    b = Bytes(length);
                }
                if (!text)
                    return (b, NpgsqlDbType.Bytea);
                return (type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b), null);
            }
            case 0x63: case 0x23:
            {
                U32();
                Bytes(5);
                int length = (int)U32();
                if (length == -1)
                    return (DBNull.Value, null);
                var b = Bytes(length);
                return (type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b), null);
            }
            default:
                throw new NotSupportedException($"TDS parameter type 0x{type:X2} is not supported");
        }
    }
}

/// <summary>Builds the tokens of a server reply.</summary>
internal sealed class Tokens
{
    private readonly MemoryStream ms = new();
    public byte[] ToArray() => ms.ToArray();
    public Tokens U8(byte v) { ms.WriteByte(v); return this; }
    public Tokens U16(ushort v) { ms.Write(BitConverter.GetBytes(v)); return this; }
    public Tokens U16BE(ushort v) { U8((byte)(v >> 8)); return U8((byte)v); }
    public Tokens U32(uint v) { ms.Write(BitConverter.GetBytes(v)); return this; }
    public Tokens U64(ulong v) { ms.Write(BitConverter.GetBytes(v)); return this; }
    public Tokens Bytes(byte[] v) { ms.Write(v); return this; }

    public static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    public Tokens EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        return U8(0xE3).U16((ushort)(1 + newValue.Length + oldValue.Length)).U8(type).Bytes(newValue).Bytes(oldValue);
    }

    public Tokens Done(ushort status, ushort command, long count) => DoneToken(0xFD, status, command, count);

    public Tokens DoneToken(byte token, ushort status, ushort command, long count) => U8(token).U16(status).U16(command).U64((ulong)count);

    private static readonly DateTime SqlEpoch = new(1900, 1, 1);

    public static DateTime FromSqlDateTime(byte[] b)
    {
        long ticks300 = BitConverter.ToUInt32(b, 4);
        return SqlEpoch.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(ticks300 * (TimeSpan.TicksPerSecond / 300.0)));
    }

    public void ResultSet(ResultSet set)
    {
        U8(0x81).U16((ushort)set.Columns.Count);
        foreach (var c in set.Columns)
        {
            U32(0).U16(0x0001);
            switch (c.Kind)
            {
                case ColumnKind.Int: U8(0x26).U8((byte)c.Size); break;
                case ColumnKind.Bit: U8(0x68).U8(1); break;
                case ColumnKind.Float: U8(0x6D).U8(8); break;
                case ColumnKind.DateTime: U8(0x6F).U8(8); break;
                // Every decimal column is described with precision 38, not its declared precision
                // as SQL Server would send.
                case ColumnKind.Decimal: U8(0x6A).U8(17).U8(38).U8((byte)c.Scale); break;
                // Other columns all go out as nvarchar(max) with no declared length, and uuid
                // values arrive as text rather than uniqueidentifier.
                default: U8(0xE7).U16(0xFFFF).Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            Bytes(BVarChar(c.Name));
        }
        foreach (var row in set.Rows)
        {
            U8(0xD1);
            for (int i = 0; i < row.Length; i++)
                Value(set.Columns[i], row[i]);
        }
    }

    private void Value(Column c, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Kind)
        {
            case ColumnKind.Int:
                if (isNull) { U8(0); return; }
                long n = Convert.ToInt64(v);
                U8((byte)c.Size);
                if (c.Size == 2) U16((ushort)(short)n); else if (c.Size == 4) U32((uint)(int)n); else U64((ulong)n);
                return;
            case ColumnKind.Bit:
                if (isNull) U8(0); else U8(1).U8((bool)v ? (byte)1 : (byte)0);
                return;
            case ColumnKind.Float:
                if (isNull) U8(0); else U8(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
                return;
            case ColumnKind.DateTime:
                if (isNull) { U8(0); return; }
                var d = (DateTime)v;
                // Timestamps go out as datetime rounded to 1/300 second, so a datetime2 column
                // loses the precision SQL Server would keep.
                long ticks = (long)Math.Round((d - d.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond);
                U8(8).U32((uint)(d.Date - SqlEpoch).Days).U32((uint)ticks);
                return;
            case ColumnKind.Decimal:
                if (isNull) { U8(0); return; }
                decimal m = Math.Round((decimal)v, c.Scale);
                var unscaled = BigInteger.Abs(new BigInteger(m * (decimal)BigInteger.Pow(10, c.Scale)));
                var bytes = new byte[16];
                unscaled.TryWriteBytes(bytes, out _, isUnsigned: true);
                U8(17).U8(m < 0 ? (byte)0 : (byte)1).Bytes(bytes);
                return;
            default:
                if (isNull) { U64(ulong.MaxValue); return; }
                var text = Encoding.Unicode.GetBytes(v is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : v.ToString());
                U64((ulong)text.Length);
                if (text.Length > 0)
                    U32((uint)text.Length).Bytes(text);
                U32(0);
                return;
        }
    }
}
