// Part of the SQL Server stand-in (see Program.cs): one client connection, speaking TDS 7.4
// (MS-TDS): PRELOGIN without encryption, LOGIN7, SQL batches, RPC (sp_executesql and stored
// procedures) and transaction manager requests.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Serves one client connection: Run reads each whole TDS message, sends it by type to a handler
/// that builds the reply tokens in memory, and sends the reply in packets of at most 4096 bytes
/// until the client disconnects, when the engine is disposed and the socket closed.
/// </summary>
sealed class TdsSession
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const ushort SpExecuteSql = 10;
    private const int PacketSize = 4096;

    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly SqlEngine engine;
    private long transaction;

    public TdsSession(TcpClient client, SqlEngine engine)
    {
        this.client = client;
        this.engine = engine;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                (byte type, byte status, byte[] payload) = ReadMessage();
                // RESETCONNECTION: the client took this connection again from its pool.
                if ((status & 0x08) != 0)
                    engine.Reset();

                var reader = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
                var response = new BinaryWriter(new MemoryStream(), Encoding.Unicode);

                switch (type)
                {
                    case PreLogin: WritePreLogin(response); break;
                    case Login7: WriteLogin(response); break;
                    case SqlBatch: RunBatch(reader, response); break;
                    case Rpc: RunRpc(reader, response); break;
                    case TransactionManager: RunTransaction(reader, response); break;
                    // Only acknowledges the attention. Each request has already run to its end
                    // before the next message is read, so there is nothing left to cancel, whereas
                    // SQL Server stops the running request.
                    case Attention: WriteDone(response, Done, DoneAttention, 0, 0); break;
                    default: throw new NotSupportedException("TDS message type " + type);
                }

                Send(((MemoryStream)response.BaseStream).ToArray());
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            engine.Dispose();
            client.Close();
        }
    }

    #region Packets

    private (byte Type, byte Status, byte[] Payload) ReadMessage()
    {
        var payload = new MemoryStream();
        byte[] header = new byte[8];

        while (true)
        {
            stream.ReadExactly(header);
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            payload.Write(data);

            if ((header[1] & 0x01) != 0)
                return (header[0], header[1], payload.ToArray());
        }
    }

    private void Send(byte[] data)
    {
        int offset = 0;
        byte id = 1;

        do
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    #endregion

    #region Login

    /// <summary>
    /// Gives the same PRELOGIN answer whatever the client sent, with encryption not supported,
    /// unlike SQL Server, which can negotiate TLS when the client asks for encryption.
    /// </summary>
    private static void WritePreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT and MARS, each as token, offset and length.
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0, 1, 2, 4 };
        int offset = options.Length * 5 + 1;

        for (int i = 0; i < options.Length; i++)
        {
            w.Write(tokens[i]);
            w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }

        w.Write((byte)0xFF);
        foreach (byte[] option in options)
            w.Write(option);
    }

    /// <summary>
    /// Accepts any LOGIN7 without reading it. User, password, database and requested packet size
    /// are ignored, and master and 4096 are always reported, whereas SQL Server checks the login
    /// and uses the database and packet size asked for.
    /// </summary>
    private static void WriteLogin(BinaryWriter w)
    {
        WriteEnvChange(w, 1, BVarChar("master"), BVarChar("master"));
        WriteEnvChange(w, 7, BVarByte(TdsType.Collation), BVarByte(Array.Empty<byte>()));
        WriteEnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));

        byte[] name = BVarChar("Microsoft SQL Server");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write((byte)1);
        // TDS 7.4, high byte first; then the server's version 15.0.2000.
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write(name);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });

        WriteDone(w, Done, 0, 0, 0);
    }

    #endregion

    #region Requests

    private static void SkipAllHeaders(BinaryReader r)
    {
        int length = r.ReadInt32();
        r.ReadBytes(length - 4);
    }

    private void RunBatch(BinaryReader r, BinaryWriter w)
    {
        SkipAllHeaders(r);
        string sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
        var results = new List<Result>();

        Exception error = Try(() => engine.Execute(sql, new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase), results));

        WriteResults(w, results, Done, error == null);
        if (error != null)
        {
            WriteError(w, error);
            WriteDone(w, Done, DoneError, 0, 0);
        }
    }

    private void RunRpc(BinaryReader r, BinaryWriter w)
    {
        SkipAllHeaders(r);
        ushort nameLength = r.ReadUInt16();
        string name = nameLength == 0xFFFF ? null : new string(r.ReadChars(nameLength));
        ushort procId = nameLength == 0xFFFF ? r.ReadUInt16() : (ushort)0;
        r.ReadUInt16();

        var parameters = new List<Variable>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var parameter = new Variable { Name = new string(r.ReadChars(r.ReadByte())) };
            parameter.IsOutput = (r.ReadByte() & 0x01) != 0;
            parameter.Type = TdsType.Read(r);
            parameter.Value = parameter.Type.ReadValue(r);
            parameters.Add(parameter);
        }

        var results = new List<Result>();
        int status = 0;
        Exception error;

        if (procId == SpExecuteSql || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            // @stmt, @params, then the parameters themselves.
            var variables = parameters.Skip(2).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            error = Try(() => engine.Execute((string)parameters[0].Value, variables, results));
        }
        else
            error = Try(() => status = engine.Call(name, parameters, results));

        WriteResults(w, results, DoneInProc, true);
        if (error != null)
        {
            WriteError(w, error);
            WriteDone(w, DoneProc, DoneError, 0, 0);
            return;
        }

        w.Write((byte)0x79);
        w.Write(status);

        for (int i = 0; i < parameters.Count; i++)
        {
            if (!parameters[i].IsOutput)
                continue;

            // RETURNVALUE: ordinal, name, status 1 (output parameter), user type, flags, type and value.
            TdsType type = parameters[i].Type.ForResult();
            w.Write((byte)0xAC);
            w.Write((ushort)i);
            w.Write(BVarChar(parameters[i].Name));
            w.Write((byte)1);
            w.Write(0u);
            w.Write((ushort)1);
            type.Write(w);
            type.WriteValue(w, SqlEngine.ToSqlite(parameters[i].Value));
        }

        WriteDone(w, DoneProc, 0, 0, 0);
    }

    private void RunTransaction(BinaryReader r, BinaryWriter w)
    {
        SkipAllHeaders(r);
        ushort request = r.ReadUInt16();
        Func<string> name = () => Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte()));

        Exception error = Try(() =>
        {
            switch (request)
            {
                case 5:
                    // TM_BEGIN_XACT: the client learns the new transaction from the ENVCHANGE.
                    engine.Begin();
                    WriteEnvChange(w, 8, BVarByte(BitConverter.GetBytes(++transaction)), BVarByte(Array.Empty<byte>()));
                    break;
                case 7:
                    engine.Commit();
                    WriteEnvChange(w, 9, BVarByte(Array.Empty<byte>()), BVarByte(BitConverter.GetBytes(transaction)));
                    break;
                case 8:
                    // TM_ROLLBACK_XACT: to a savepoint when it names one, else the whole transaction.
                    engine.Rollback(name());
                    if (!engine.InTransaction)
                        WriteEnvChange(w, 10, BVarByte(Array.Empty<byte>()), BVarByte(BitConverter.GetBytes(transaction)));
                    break;
                case 9:
                    engine.Save(name());
                    break;
                default:
                    throw new NotSupportedException("Transaction manager request " + request);
            }
        });

        if (error != null)
            WriteError(w, error);
        WriteDone(w, Done, error == null ? (ushort)0 : DoneError, 0, 0);
    }

    private static Exception Try(Action action)
    {
        try
        {
            action();
            return null;
        }
        catch (Exception e)
        {
            return e;
        }
    }

    #endregion

    #region Tokens

    /// <summary>Each result, then its DONE; the last DONE of a request goes without DONE_MORE.</summary>
    private static void WriteResults(BinaryWriter w, List<Result> results, byte done, bool last)
    {
        if (results.Count == 0 && done == Done && last)
            WriteDone(w, Done, 0, 0, 0);

        for (int i = 0; i < results.Count; i++)
        {
            Result result = results[i];

            if (result.Columns != null)
                WriteResultSet(w, result);

            ushort status = (ushort)((result.Count >= 0 ? DoneCount : 0) | (i < results.Count - 1 || !last || done != Done ? DoneMore : 0));
            WriteDone(w, done, status, result.Command, Math.Max(result.Count, 0));
        }
    }

    private static void WriteResultSet(BinaryWriter w, Result result)
    {
        List<Column> columns = result.Columns;

        // COLMETADATA: user type, flags (nullable, updatable unknown, key), type and name of each column.
        w.Write((byte)0x81);
        w.Write((ushort)columns.Count);
        foreach (Column column in columns)
        {
            w.Write(0u);
            w.Write((ushort)((column.Nullable ? 0x01 : 0) | (column.BaseTable != null ? 0x08 : 0) | (column.IsKey && result.KeyInfo ? 0x4000 : 0)));
            column.Type.Write(w);
            w.Write(BVarChar(column.Name));
        }

        if (result.KeyInfo)
        {
            // TABNAME and COLINFO tell the client each column's table and key.
            List<string> tables = columns.Where(c => c.BaseTable != null).Select(c => c.BaseTable).Distinct().ToList();
            var names = new MemoryStream();
            foreach (string table in tables)
            {
                names.WriteByte(1);
                names.Write(BitConverter.GetBytes((ushort)table.Length));
                names.Write(Encoding.Unicode.GetBytes(table));
            }
            w.Write((byte)0xA4);
            w.Write((ushort)names.Length);
            w.Write(names.ToArray());

            var info = new MemoryStream();
            for (int i = 0; i < columns.Count; i++)
            {
                Column column = columns[i];
                bool renamed = column.BaseColumn != null && column.BaseColumn != column.Name;
                info.WriteByte((byte)(i + 1));
                info.WriteByte((byte)(tables.IndexOf(column.BaseTable) + 1));
                info.WriteByte((byte)((column.BaseTable == null ? 0x04 : 0) | (column.IsKey ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                if (renamed)
                    info.Write(BVarChar(column.BaseColumn));
            }
            w.Write((byte)0xA5);
            w.Write((ushort)info.Length);
            w.Write(info.ToArray());
        }

        foreach (object[] row in result.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
                columns[i].Type.WriteValue(w, row[i]);
        }
    }

    private static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    private static void WriteError(BinaryWriter w, Exception error)
    {
        string message = error.Message;
        byte[] server = BVarChar("standin");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write(server);
        w.Write((byte)0);
        w.Write(1);
    }

    private static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    private static byte[] BVarChar(string text)
    {
        return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }

    private static byte[] BVarByte(byte[] data)
    {
        return new[] { (byte)data.Length }.Concat(data).ToArray();
    }

    #endregion
}
