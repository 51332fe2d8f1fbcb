/*
 * Part of the SQL Server stand-in: the TDS 7.4 messages it reads and writes, and the few T-SQL
 * forms it turns into SQLite's.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

static class Tds
{
    public static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    // One message, whatever number of packets it spans; null when the client has gone.
    public static (byte Type, byte[] Payload)? Read(Stream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
                return null;
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            payload.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], payload.ToArray());
    }

    // A tabular result, cut into packets of at most 4096 bytes.
    public static void Send(Stream stream, byte[] payload)
    {
        byte id = 1;
        // Packets here are never more than 4096 bytes and no packet-size ENVCHANGE is sent. SQL
        // Server uses the packet size agreed at login.
        for (int at = 0; at == 0 || at < payload.Length; at += 4088, id++)
        {
            int length = Math.Min(4088, payload.Length - at);
            bool last = at + length == payload.Length;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0]);
            stream.Write(payload, at, length);
        }
    }

    public static string Text(byte[] payload, int at, int bytes) => Encoding.Unicode.GetString(payload, at, bytes);

    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bint IDENTITY\(1,1\)", "INTEGER", RegexOptions.IgnoreCase);
        // Only these three rewrites are made. Any other T-SQL form reaches SQLite as written.
        return Regex.Replace(sql, @"\(max\)", "", RegexOptions.IgnoreCase);
    }

    // The bytes that write puts out.
    public static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        return stream.ToArray();
    }

    public static byte[] Done(byte token, int status, long rows)
    {
        return Bytes(w =>
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(rows);
        });
    }

    // An ERROR token and the DONE that ends the reply with its error bit.
    public static byte[] Error(int number, byte severity, string message, byte done)
    {
        return Token(0xAA, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, Environment.MachineName);
            BVarChar(w, "");
            // The line number is always 1 and the procedure name is empty. SQL Server reports
            // where the error was raised.
            w.Write(1);
        }).Concat(Done(done, 0x02, 0)).ToArray();
    }

    // ENVCHANGE for the database and the collation, LOGINACK, DONE.
    public static byte[] LoginReply(string database)
    {
        return Token(0xE3, w => { w.Write((byte)1); BVarChar(w, database); BVarChar(w, ""); })
            .Concat(Token(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); }))
            .Concat(Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "SqlServer stand-in"); w.Write(new byte[] { 16, 0, 0, 0 }); }))
            .Concat(Done(0xFD, 0, 0)).ToArray();
    }

    // The procedure (its name, or its number as text) and its parameters, typed as this client sends them.
    public static (string Procedure, List<(string Name, object Value)> Parameters) ReadRpc(byte[] payload)
    {
        var r = new BinaryReader(new MemoryStream(payload));
        r.ReadBytes(r.ReadInt32() - 4);
        ushort nameLength = r.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? r.ReadUInt16().ToString() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var parameters = new List<(string, object)>();
        while (r.BaseStream.Position < payload.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            byte type = r.ReadByte();
            object value;
            if (type == 0x26) // INTN
            {
                r.ReadByte();
                int length = r.ReadByte();
                value = length == 0 ? null : length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
            }
            else if (type == 0x6F) // DATETIMN
            {
                r.ReadByte();
                value = r.ReadByte() == 0 ? null : Epoch.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3)).ToString(TimeFormat);
            }
            else if (type == 0xE7) // NVARCHAR, or NVARCHAR(MAX) as chunks
            {
                bool max = r.ReadUInt16() == 0xFFFF;
                r.ReadBytes(5);
                if (!max)
                {
                    ushort length = r.ReadUInt16();
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                else if (r.ReadUInt64() == ulong.MaxValue)
                    value = null;
                else
                {
                    var text = new MemoryStream();
                    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                        text.Write(r.ReadBytes((int)chunk));
                    value = Encoding.Unicode.GetString(text.ToArray());
                }
            }
            else
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            parameters.Add((name, value));
        }
        return (procedure, parameters);
    }

    // COLMETADATA: int columns as INTN(4), datetime as DATETIMN, the rest as NVARCHAR(MAX).
    public static void ColumnMetadata(BinaryWriter w, string[] types, string[] names)
    {
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            w.Write(0);
            w.Write((ushort)1);
            // A column that is neither an integer nor datetime is described as NVARCHAR(MAX). SQL
            // Server describes each column by its own type.
            if (types[i].Contains("int"))
                w.Write(new byte[] { 0x26, 4 });
            else if (types[i] == "datetime")
                w.Write(new byte[] { 0x6F, 8 });
            else
            {
                w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                w.Write(Collation);
            }
            BVarChar(w, names[i]);
        }
    }

    public static void Value(BinaryWriter w, string type, object value)
    {
        bool isNull = value is DBNull;
        if (type.Contains("int"))
        {
            // Integer values always go out as 4 bytes. SQL Server sends a bigint column as 8.
            w.Write((byte)(isNull ? 0 : 4));
            if (!isNull) w.Write(Convert.ToInt32(value));
        }
        else if (type == "datetime")
        {
            w.Write((byte)(isNull ? 0 : 8));
            if (isNull) return;
            DateTime time = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), Us);
            w.Write((time.Date - Epoch).Days);
            w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else if (isNull)
            w.Write(ulong.MaxValue);
        else
        {
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            w.Write((ulong)text.Length);
            if (text.Length > 0)
            {
                w.Write(text.Length);
                w.Write(text);
            }
            w.Write(0);
        }
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static byte[] Token(byte type, Action<BinaryWriter> body)
    {
        byte[] bytes = Bytes(body);
        return new[] { type, (byte)bytes.Length, (byte)(bytes.Length >> 8) }.Concat(bytes).ToArray();
    }
}
