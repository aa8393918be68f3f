// A stand-in for SQL Server, not SQL Server: just enough TDS 7.4 on 127.0.0.1 for
// Microsoft.Data.SqlClient connecting with Encrypt=false.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>Listens on 127.0.0.1 and serves each connection as one session of <see cref="SqlEngine"/>.</summary>
public sealed class StandInServer : IAsyncDisposable
{
    private const byte Reply = 0x04, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    /// <summary>Latin1_General CI_AS, the collation sent at login and with every nvarchar.</summary>
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly TcpListener _listener;
    private readonly SqlEngine _engine = new();

    public StandInServer(int port) => _listener = new TcpListener(IPAddress.Loopback, port);

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Runs the GO batches of a script into the named database, as at start.</summary>
    public void RunScript(string database, string sql)
    {
        var session = _engine.Open(database);
        try { _engine.Execute(session, sql, [], []); }
        finally { _engine.Close(session); }
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public ValueTask DisposeAsync()
    {
        _listener.Stop();
        return ValueTask.CompletedTask;
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        Session? session = null;
        var packetSize = 4096;
        try
        {
            while (await ReadMessageAsync(stream) is (byte type, byte[] body))
            {
                using var buffer = new MemoryStream();
                var w = new BinaryWriter(buffer, Encoding.Unicode);
                switch (type)
                {
                    case 0x12: // PRELOGIN: version, encryption not supported, no instance, no MARS
                        w.Write((byte[])[0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0]);
                        break;
                    case 0x10: // LOGIN7
                        // No login is checked and an unknown database is created empty, whereas
                        // SQL Server checks the credentials and refuses a database that does not
                        // exist.
                        var database = Text(body, BitConverter.ToUInt16(body, 68), BitConverter.ToUInt16(body, 70)) is { Length: > 0 } named ? named : "master";
                        session = _engine.Open(database);
                        packetSize = BitConverter.ToInt32(body, 8);
                        EnvChange(w, 1, b => { BVarChar(b, database); BVarChar(b, "master"); });
                        EnvChange(w, 7, b => { b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
                        Token(w, 0xAD, b =>
                        {
                            b.Write((byte)1);
                            b.Write((byte[])[0x74, 0, 0, 4]); // TDS 7.4
                            BVarChar(b, "SQL Server stand-in");
                            b.Write((byte[])[16, 0, 0, 0]);
                        });
                        EnvChange(w, 4, b => { BVarChar(b, packetSize.ToString()); BVarChar(b, "4096"); });
                        WriteDone(w, Done, 0, 0);
                        break;
                    case 0x01: // SQL batch
                        var headers = BitConverter.ToInt32(body, 0);
                        Execute(w, session!, Text(body, headers, (body.Length - headers) / 2), [], rpc: false);
                        break;
                    case 0x03: // RPC: sp_executesql
                        Rpc(w, session!, body);
                        break;
                    case 0x0E: // transaction manager request
                        Transaction(w, session!, body);
                        break;
                    default:
                        // An attention packet, which a client sends to cancel a request, also
                        // lands here and ends the connection, whereas SQL Server acknowledges it.
                        throw new IOException($"TDS packet type {type} is not supported.");
                }
                await SendAsync(stream, buffer.ToArray(), packetSize);
            }
        }
        catch (IOException) { }
        finally
        {
            if (session is not null) _engine.Close(session);
        }
    }

    private void Rpc(BinaryWriter w, Session session, byte[] body)
    {
        var pos = BitConverter.ToInt32(body, 0);
        // The client calls sp_executesql by its number, 10.
        if (BitConverter.ToUInt32(body, pos) != 0x000AFFFF) throw new IOException("Only RPC calls of sp_executesql are supported.");
        pos += 6; // procedure number, option flags

        var values = new List<(string Name, object? Value)>();
        while (pos < body.Length)
        {
            var name = Text(body, pos + 1, body[pos]);
            pos += 1 + body[pos] * 2 + 1; // name, status flags
            values.Add((name, ReadValue(body, ref pos)));
        }
        // The statement first, then the declaration of the parameters, then their values.
        var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value);
        // Output parameters are never sent back here; only a return status of 0 follows a
        // successful call.
        Execute(w, session, (string)values[0].Value!, parameters, rpc: true);
    }

    /// <summary>Reads one parameter value of the types the client sends for strings and ints.</summary>
    private static object? ReadValue(byte[] body, ref int pos)
    {
        var type = body[pos++];
        switch (type)
        {
            case 0x26: // INTN
                var length = body[pos + 1];
                pos += 2;
                object? number = length switch
                {
                    0 => null,
                    1 => body[pos],
                    2 => BitConverter.ToInt16(body, pos),
                    4 => BitConverter.ToInt32(body, pos),
                    _ => BitConverter.ToInt64(body, pos),
                };
                pos += length;
                return number;
            case 0xE7 when BitConverter.ToUInt16(body, pos) != 0xFFFF: // NVARCHAR up to 4000 characters
                var size = BitConverter.ToUInt16(body, pos + 2 + Collation.Length);
                pos += 4 + Collation.Length;
                if (size == 0xFFFF) return null;
                pos += size;
                return Text(body, pos - size, size / 2);
            default:
                throw new IOException($"TDS parameter type 0x{type:X2} is not supported.");
        }
    }

    private void Transaction(BinaryWriter w, Session session, byte[] body)
    {
        var request = BitConverter.ToUInt16(body, BitConverter.ToInt32(body, 0));
        // The isolation level and the transaction name carried by the request are ignored here.
        if (request == 5) // begin
        {
            var id = _engine.Begin(session);
            EnvChange(w, 8, b => { b.Write((byte)8); b.Write(id); b.Write((byte)0); });
        }
        else // 7 commit, 8 rollback
        {
            // Any request other than begin or commit, such as a savepoint, is handled as a
            // rollback here.
            var id = _engine.End(session, commit: request == 7);
            EnvChange(w, request == 7 ? (byte)9 : (byte)10, b => { b.Write((byte)0); b.Write((byte)8); b.Write(id); });
        }
        WriteDone(w, Done, 0, 0);
    }

    private void Execute(BinaryWriter w, Session session, string sql, Dictionary<string, object?> parameters, bool rpc)
    {
        var output = new List<object>();
        SqlError? error = null;
        try { _engine.Execute(session, sql, parameters, output); }
        catch (SqlError e) { error = e; }

        foreach (var item in output)
        {
            if (item is ResultSet set)
            {
                ColumnMetadata(w, set);
                foreach (var row in set.Rows) Row(w, set, row);
            }
            var count = item is ResultSet result ? result.Rows.Count : (int)item;
            WriteDone(w, rpc ? DoneInProc : Done, 0x11, count); // more, count
        }
        if (error is not null) WriteError(w, error);
        else if (rpc) { w.Write((byte)0x79); w.Write(0); } // return status
        WriteDone(w, rpc ? DoneProc : Done, error is null ? (ushort)0 : (ushort)0x02, 0);
    }

    private static void ColumnMetadata(BinaryWriter w, ResultSet set)
    {
        w.Write((byte)0x81);
        w.Write((ushort)set.Names.Length);
        for (var i = 0; i < set.Names.Length; i++)
        {
            w.Write(0u); // user type
            w.Write((ushort)1); // nullable
            switch (set.Types[i])
            {
                case SqlDataTypeOption.Int: w.Write((byte[])[0x26, 4]); break;
                case SqlDataTypeOption.TinyInt: w.Write((byte[])[0x26, 1]); break;
                // Text columns are always declared as nvarchar(4000) with this collation, whatever
                // the table declares.
                default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
            }
            BVarChar(w, set.Names[i]);
        }
    }

    private static void Row(BinaryWriter w, ResultSet set, object?[] row)
    {
        w.Write((byte)0xD1);
        for (var i = 0; i < row.Length; i++)
        {
            var value = row[i];
            switch (set.Types[i])
            {
                case SqlDataTypeOption.Int when value is null:
                case SqlDataTypeOption.TinyInt when value is null:
                    w.Write((byte)0);
                    break;
                case SqlDataTypeOption.Int: w.Write((byte)4); w.Write(Convert.ToInt32(value)); break;
                case SqlDataTypeOption.TinyInt: w.Write((byte)1); w.Write(Convert.ToByte(value)); break;
                default:
                    if (value is null) { w.Write(ushort.MaxValue); break; }
                    var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                    break;
            }
        }
    }

    private static void WriteError(BinaryWriter w, SqlError e) => Token(w, 0xAA, b =>
    {
        // Every error goes out with state 1, class 16 and the same server name, whereas SQL
        // Server's state and class vary by error.
        b.Write(e.Number);
        b.Write((byte)1); // state
        b.Write((byte)16); // class: raised as SqlException
        b.Write((ushort)e.Message.Length);
        b.Write(Encoding.Unicode.GetBytes(e.Message));
        BVarChar(b, "stand-in");
        BVarChar(b, "");
        b.Write(1); // line
    });

    private static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    private static void EnvChange(BinaryWriter w, byte type, Action<BinaryWriter> values) =>
        Token(w, 0xE3, b => { b.Write(type); values(b); });

    /// <summary>Writes a token with a two-byte length before its body.</summary>
    private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        using var part = new MemoryStream();
        body(new BinaryWriter(part, Encoding.Unicode));
        w.Write(token);
        w.Write((ushort)part.Length);
        w.Write(part.ToArray());
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    private static string Text(byte[] body, int offset, int chars) => Encoding.Unicode.GetString(body, offset, chars * 2);

    /// <summary>Reads packets up to the one marked end of message; null when the client has gone.</summary>
    private static async Task<(byte Type, byte[] Body)?> ReadMessageAsync(NetworkStream stream)
    {
        using var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try { await stream.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return null; }
            var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(data);
            body.Write(data);
            if ((header[1] & 0x01) != 0) return (header[0], body.ToArray());
        }
    }

    private static async Task SendAsync(NetworkStream stream, byte[] message, int packetSize)
    {
        var offset = 0;
        byte id = 1;
        do
        {
            var size = Math.Min(packetSize - 8, message.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = Reply;
            packet[1] = (byte)(offset + size == message.Length ? 1 : 0); // end of message
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = id++;
            message.AsSpan(offset, size).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet);
            offset += size;
        }
        while (offset < message.Length);
    }
}
