/*
 * Stands in for SQL Server on machines that lack it. A small TDS 7.4 server that takes PRELOGIN
 * (encryption not supported, so no TLS), LOGIN7 (any login), SQL batches and sp_executesql RPCs,
 * and hands the SQL to SQLite through Microsoft.Data.Sqlite. Each database is the file
 * <data>/<name>.db, created from DeviceService.sql when a login first names it.
 * Options: --port N (1433), --data DIR (the current folder), -m (single user: while one
 * connection is open, another login is refused).
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

int port = 1433;
string data = ".";
bool singleUser = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--data") data = args[++i];
    else if (args[i] == "-m") singleUser = true;
}
int open = 0;
var gate = new object();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
    SqliteConnection db = null;
    bool loggedIn = false;
    try
    {
        using NetworkStream stream = client.GetStream();
        for (var message = Tds.Read(stream); message != null; message = Tds.Read(stream))
        {
            byte[] payload = message.Value.Payload;
            switch (message.Value.Type)
            {
                case 0x12: // PRELOGIN: VERSION, then ENCRYPTION = not supported
                    Tds.Send(stream, [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
                    break;
                case 0x10: // LOGIN7
                    lock (gate)
                    {
                        loggedIn = !singleUser || open == 0;
                        if (loggedIn) open++;
                    }
                    if (!loggedIn)
                    {
                        Tds.Send(stream, Tds.Error(18461, 14, "Login failed. Reason: Server is in single user mode. Only one administrator can connect at this time.", 0xFD));
                        return;
                    }
                    string database = Tds.Text(payload, BitConverter.ToUInt16(payload, 68), BitConverter.ToUInt16(payload, 70) * 2);
                    db = OpenDatabase(database);
                    Tds.Send(stream, Tds.LoginReply(database));
                    break;
                case 0x01: // SQL batch, after its headers
                    int headers = BitConverter.ToInt32(payload, 0);
                    Tds.Send(stream, Execute(db, Tds.Text(payload, headers, payload.Length - headers), [], 0xFD, 0xFD));
                    break;
                case 0x03: // RPC: only sp_executesql
                    var (procedure, parameters) = Tds.ReadRpc(payload);
                    Tds.Send(stream, procedure == "10" || procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)
                        ? Execute(db, (string)parameters[0].Value, parameters.Skip(2), 0xFF, 0xFE)
                        : Tds.Error(2812, 16, "Could not find stored procedure '" + procedure + "'.", 0xFE));
                    break;
            }
        }
    }
    catch (Exception e)
    {
        // A client that goes away ends its connection quietly; anything else is told, and ends it too.
        if (e is not IOException)
            Console.Error.WriteLine(e);
    }
    finally
    {
        if (loggedIn)
            lock (gate) open--;
        db?.Dispose();
        client.Close();
    }
}

SqliteConnection OpenDatabase(string name)
{
    string file = Path.Combine(data, name + ".db");
    bool created = !File.Exists(file);
    var db = new SqliteConnection("Pooling=False;Data Source=" + file);
    db.Open();
    db.CreateFunction("sqldatetime", (string value) => value == null ? null : DateTime.Parse(value, Tds.Us).ToString(Tds.TimeFormat));
    if (created)
        Run(db, Tds.Translate(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DeviceService.sql"))));
    // Values take their column's type as SQL Server converts them: a datetime given as text, such as
    // "12/16/2026 02:54:26", is stored in one sortable form, like one given as a datetime.
    var triggers = new List<string>();
    using (var query = new SqliteCommand("SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND lower(p.type) = 'datetime'", db))
    using (var reader = query.ExecuteReader())
        while (reader.Read())
            triggers.Add($"CREATE TEMP TRIGGER \"{reader.GetString(0)}_{reader.GetString(1)}\" AFTER INSERT ON main.\"{reader.GetString(0)}\" BEGIN UPDATE \"{reader.GetString(0)}\" SET \"{reader.GetString(1)}\" = sqldatetime(NEW.\"{reader.GetString(1)}\") WHERE rowid = NEW.rowid; END;");
    triggers.ForEach(trigger => Run(db, trigger));
    return db;
}

void Run(SqliteConnection db, string sql)
{
    using var command = new SqliteCommand(sql, db);
    command.ExecuteNonQuery();
}

// Runs the SQL and answers with its result sets and row counts, or with the error it raised.
byte[] Execute(SqliteConnection db, string sql, IEnumerable<(string Name, object Value)> parameters, byte inner, byte final)
{
    try
    {
        using var command = new SqliteCommand(Tds.Translate(sql), db);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        return Tds.Bytes(reply =>
        {
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToLowerInvariant()).ToArray();
                Tds.ColumnMetadata(reply, types, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray());
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    reply.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++)
                        Tds.Value(reply, types[i], reader.GetValue(i));
                }
                reply.Write(Tds.Done(inner, 0x11, rows));
            } while (reader.NextResult());
            reply.Write(Tds.Done(final, reader.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(reader.RecordsAffected, 0)));
        });
    }
    catch (Exception e)
    {
        return Tds.Error(50000, 16, e.Message, final);
    }
}
