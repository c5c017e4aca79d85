// Stand-in for SQL Server: speaks just enough TDS 7.4 on 127.0.0.1 for System.Data.SqlClient and keeps
// each database (the login's Initial Catalog) in SQLite, <Catalog>.db, made from <Catalog>.sql when new.
// A stored procedure is a row of the database's table Procedures (Name, Condition, Body): its Body runs,
// with the call's parameters, when its Condition holds; a parameter that the call leaves out is NULL.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Session
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly object SchemaLock = new object();
    private readonly Stream stream;
    private readonly MemoryStream reply = new MemoryStream();
    private readonly BinaryWriter w;
    private SqliteConnection db;
    private byte[] request;
    private int pos;
    private int packetSize = 4096;

    public Session(Stream stream)
    {
        this.stream = stream;
        w = new BinaryWriter(reply);
    }

    public static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client.GetStream()).Run()) { IsBackground = true }.Start();
        }
    }

    private void Run()
    {
        try
        {
            while (true)
            {
                // Message types other than these four, such as an attention, leave the reply
                // empty, so Send writes nothing back; SQL Server acknowledges an attention with a
                // DONE.
                byte type = ReadMessage();
                try
                {
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT.
                        w.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 });
                    }
                    else if (type == 0x10)
                    {
                        Login();
                    }
                    else if (type == 0x01)
                    {
                        pos = BitConverter.ToInt32(request, 0);
                        var command = db.CreateCommand();
                        // The text runs as SQLite SQL, so a batch must use SQLite's syntax and
                        // functions rather than T-SQL's, unlike SQL Server.
                        command.CommandText = Encoding.Unicode.GetString(request, pos, request.Length - pos);
                        Results(command, 0xFD);
                        // This final DONE carries no row count, so SqlClient's ExecuteNonQuery
                        // gets -1 for a batch that returns no result set, where SQL Server reports
                        // the rows affected.
                        Done(0xFD, 0, 0);
                    }
                    else if (type == 0x03)
                    {
                        Rpc();
                    }
                }
                catch (Exception e) when (type != 0x12)
                {
                    Token(0xAA, () =>
                    {
                        // Every failure goes out as error number 50000, class 16, state 1, with
                        // the exception's message, where SQL Server gives its own number, such as
                        // 2812 for a stored procedure it cannot find.
                        w.Write(50000);
                        w.Write((byte)1);
                        w.Write((byte)16);
                        w.Write((ushort)e.Message.Length);
                        w.Write(Encoding.Unicode.GetBytes(e.Message));
                        Text("SqlServerStandIn");
                        Text("");
                        w.Write(1);
                    });
                    Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, 2, 0);
                }
                Send();
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            stream.Dispose();
        }
    }

    private byte ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var packet = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(packet);
            body.Write(packet);
        }
        while ((header[1] & 1) == 0);
        request = body.ToArray();
        pos = 0;
        return header[0];
    }

    private void Send()
    {
        byte[] data = reply.ToArray();
        byte id = 1;
        for (int offset = 0; offset < data.Length; id++)
        {
            int n = Math.Min(packetSize - 8, data.Length - offset);
            byte status = (byte)(offset + n == data.Length ? 1 : 0);
            stream.Write(new byte[] { 4, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id, 0 });
            stream.Write(data, offset, n);
            offset += n;
        }
        reply.SetLength(0);
    }

    private void Login()
    {
        // Only the packet size and the database name are read from the login; the user name and
        // password are never checked, unlike SQL Server.
        int size = BitConverter.ToInt32(request, 8);
        string database = Encoding.Unicode.GetString(request, BitConverter.ToUInt16(request, 68), 2 * BitConverter.ToUInt16(request, 70));
        lock (SchemaLock)
        {
            bool isNew = !File.Exists(database + ".db");
            db = new SqliteConnection("Data Source=" + database + ".db");
            db.Open();
            if (isNew)
            {
                var schema = db.CreateCommand();
                schema.CommandText = File.ReadAllText(database + ".sql");
                schema.ExecuteNonQuery();
            }
        }
        Token(0xE3, () => { w.Write((byte)1); Text(database); Text(""); });
        Token(0xE3, () => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
        Token(0xE3, () => { w.Write((byte)4); Text(size.ToString()); Text(packetSize.ToString()); });
        Token(0xAD, () => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); Text("SqlServerStandIn"); w.Write(new byte[] { 16, 0, 0, 0 }); });
        Done(0xFD, 0, 0);
        Send();
        packetSize = size;
    }

    private void Rpc()
    {
        pos = BitConverter.ToInt32(request, 0);
        int length = U16();
        string name = Encoding.Unicode.GetString(request, pos, 2 * length);
        pos += 2 * length + 2;
        var command = db.CreateCommand();
        while (pos < request.Length)
        {
            // Name, status flags, TYPE_INFO, value.
            string parameter = Encoding.Unicode.GetString(request, pos + 1, 2 * request[pos]);
            pos += 2 * parameter.Length + 2;
            command.Parameters.AddWithValue(parameter, ReadValue(ReadType(), parameter) ?? DBNull.Value);
        }
        var procedures = new List<(string Condition, string Body)>();
        var find = db.CreateCommand();
        find.CommandText = "SELECT Condition, Body FROM Procedures WHERE Name = $name COLLATE NOCASE ORDER BY rowid";
        find.Parameters.AddWithValue("$name", name.Trim('[', ']'));
        using (var reader = find.ExecuteReader())
        {
            while (reader.Read())
            {
                procedures.Add((reader.GetString(0), reader.GetString(1)));
            }
        }
        if (procedures.Count == 0)
        {
            throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
        }
        foreach (var procedure in procedures)
        {
            foreach (Match match in Regex.Matches(procedure.Condition + " " + procedure.Body, @"@\w+"))
            {
                if (!command.Parameters.Contains(match.Value))
                {
                    command.Parameters.AddWithValue(match.Value, DBNull.Value);
                }
            }
            command.CommandText = "SELECT " + procedure.Condition;
            if (command.ExecuteScalar() is long holds && holds != 0)
            {
                command.CommandText = procedure.Body;
                Results(command, 0xFF);
            }
        }
        // The return status is always 0, where SQL Server sends the value that the procedure
        // returns.
        w.Write((byte)0x79);
        w.Write(0);
        Done(0xFE, 0, 0);
    }

    private int U16()
    {
        pos += 2;
        return BitConverter.ToUInt16(request, pos - 2);
    }

    private record TypeInfo(byte Type, int Size, List<TypeInfo> Columns);

    private TypeInfo ReadType()
    {
        byte type = request[pos++];
        if (type == 0x26)
        {
            return new TypeInfo(type, request[pos++], null);
        }
        if (type != 0xF3)
        {
            int size = U16();
            pos += type == 0xA5 || type == 0xAD ? 0 : 5;
            return new TypeInfo(type, size, null);
        }
        // A table-valued parameter: database, schema and type names, then each column's metadata and an end token.
        var columns = new List<TypeInfo>();
        for (int i = 0; i < 3; i++)
        {
            pos += 1 + 2 * request[pos];
        }
        for (int i = U16(); i > 0 && i != 0xFFFF; i--)
        {
            pos += 6;
            columns.Add(ReadType());
            pos += 1 + 2 * request[pos];
        }
        pos++;
        return new TypeInfo(type, 0, columns);
    }

    private object ReadValue(TypeInfo info, string parameter)
    {
        if (info.Type == 0x26)
        {
            int n = request[pos++];
            pos += n;
            return n == 0 ? null : n == 4 ? BitConverter.ToInt32(request, pos - 4) : BitConverter.ToInt64(request, pos - 8);
        }
        if (info.Type == 0xF3)
        {
            // The rows go into the temporary table named after the parameter, columns c0, c1, ...
            string table = "temp.\"" + parameter.TrimStart('@') + "\"";
            var insert = db.CreateCommand();
            insert.CommandText = "DROP TABLE IF EXISTS " + table + "; CREATE TABLE " + table + " ("
                + string.Join(", ", info.Columns.Select((c, i) => "c" + i)) + ")";
            insert.ExecuteNonQuery();
            insert.CommandText = "INSERT INTO " + table + " VALUES (" + string.Join(", ", info.Columns.Select((c, i) => "@c" + i)) + ")";
            while (request[pos++] == 1)
            {
                insert.Parameters.Clear();
                for (int i = 0; i < info.Columns.Count; i++)
                {
                    insert.Parameters.AddWithValue("@c" + i, ReadValue(info.Columns[i], null) ?? DBNull.Value);
                }
                insert.ExecuteNonQuery();
            }
            return table;
        }
        var data = new MemoryStream();
        if (info.Size == 0xFFFF)
        {
            pos += 8;
            if (BitConverter.ToInt64(request, pos - 8) == -1)
            {
                return null;
            }
            for (int n; (n = BitConverter.ToInt32(request, pos)) != 0; pos += n)
            {
                pos += 4;
                data.Write(request, pos, n);
            }
            pos += 4;
        }
        else
        {
            int n = U16();
            if (n == 0xFFFF)
            {
                return null;
            }
            data.Write(request, pos, n);
            pos += n;
        }
        if (info.Type == 0xA5 || info.Type == 0xAD)
        {
            return data.ToArray();
        }
        return (info.Type == 0xE7 || info.Type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(data.ToArray());
    }

    // Each result set as int, nvarchar(max) or varbinary(max) columns, by the values it holds.
    private void Results(SqliteCommand command, byte done)
    {
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
            {
                continue;
            }
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            var types = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                object sample = rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull);
                string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                types[i] = sample is long || sample == null && declared.Contains("INT") ? (byte)0x26
                    : sample is byte[] || sample == null && declared == "BLOB" ? (byte)0xA5 : (byte)0xE7;
                w.Write(0);
                w.Write((ushort)1);
                w.Write(types[i]);
                if (types[i] == 0x26)
                {
                    w.Write((byte)4);
                }
                else
                {
                    w.Write((ushort)0xFFFF);
                }
                if (types[i] == 0xE7)
                {
                    w.Write(Collation);
                }
                Text(reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (types[i] == 0x26)
                    {
                        w.Write(row[i] is DBNull ? (byte)0 : (byte)4);
                        if (row[i] is not DBNull)
                        {
                            w.Write(Convert.ToInt32(row[i]));
                        }
                    }
                    else if (row[i] is DBNull)
                    {
                        w.Write(-1L);
                    }
                    else
                    {
                        byte[] bytes = row[i] as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                        // PLP: the total length, one chunk, and a zero-length chunk that ends it (the same one when empty).
                        w.Write((long)bytes.Length);
                        w.Write(bytes.Length);
                        w.Write(bytes);
                        if (bytes.Length > 0)
                        {
                            w.Write(0);
                        }
                    }
                }
            }
            Done(done, 0x11, rows.Count);
        }
        while (reader.NextResult());
    }

    private void Done(byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    private void Token(byte token, Action body)
    {
        w.Write(token);
        long start = reply.Position;
        w.Write((ushort)0);
        body();
        long end = reply.Position;
        reply.Position = start;
        w.Write((ushort)(end - start - 2));
        reply.Position = end;
    }

    private void Text(string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
