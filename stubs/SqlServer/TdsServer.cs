// A stand-in for the central SQL Server of the DDCDropBox module, which cannot run here. It speaks
// just enough TDS 7.4 (no TLS) for what the module does through System.Data.SqlClient: login,
// SQL batches, sp_executesql RPCs and SqlBulkCopy. It interprets almost no T-SQL: every batch, RPC
// and bulk load is appended to a journal file, SELECT COUNT(*) FROM <table> is answered from the
// schema and the rows bulk-loaded so far, a CREATE TABLE adds its table when it is missing, a
// statement naming a missing table (FROM, INTO, UPDATE) or a missing column in an INSERT column
// list is refused with error 208 or 207 as a real server refuses it, and everything else is
// answered with DONE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        const int PacketSize = 4096;
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS
        static readonly Column[] CountColumn = { new Column { Name = "", Type = "int" } };   // INT NOT NULL
        static readonly object JournalLock = new object();
        static readonly Regex CountQuery = new Regex(
            @"^\s*SELECT\s+COUNT\s*\(\s*\*\s*\)\s+FROM\s+([\w\[\]\.""]+)\s*;?\s*$", RegexOptions.IgnoreCase);
        static readonly Regex BulkMetadataQuery = new Regex(
            @"select\s+@@trancount.*?FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex InsertBulk = new Regex(@"^\s*insert\s+bulk\s+([^\s(]+)", RegexOptions.IgnoreCase);
        static readonly Regex TableReference = new Regex(
            @"\b(from|into|update)\s+([\w\[\]\.]+)(?:\s*\(([^)]*)\))?", RegexOptions.IgnoreCase);

        readonly Dictionary<string, Table> tables;
        readonly string journalPath;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        volatile bool stopped;

        public TdsServer(string schemaPath, string journalPath, int port)
        {
            tables = Schema.Load(schemaPath);
            this.journalPath = journalPath;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; }

        public void Start()
        {
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
                clients.Clear();
            }
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }   // the listener was stopped
                lock (clients)
                {
                    if (stopped) { client.Close(); return; }
                    clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // One thread per connection: read a whole message, answer it, repeat until the client leaves.
        void Serve(TcpClient client)
        {
            Table bulkTable = null;   // named by the last "insert bulk" of this connection
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(stream, out type);
                    if (message == null)
                        break;
                    byte[] answer;
                    switch (type)
                    {
                        case 0x12: answer = PreLogin(); break;
                        case 0x10: answer = Login(message); break;
                        case 0x01: answer = Batch(SqlText(message), ref bulkTable); break;
                        case 0x03: answer = Rpc(message); break;
                        case 0x07: answer = Bulk(message, bulkTable); break;
                        case 0x06: answer = new Tokens().Done(0xFD, 0x20, 0, 0).ToArray(); break;   // attention
                        default: answer = new Tokens().Done(0xFD, 0, 0, 0).ToArray(); break;
                    }
                    Send(stream, answer);
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                if (!stopped)
                    Console.Error.WriteLine("SQL Server stand-in: " + e);
            }
            finally
            {
                client.Close();
                lock (clients)
                    clients.Remove(client);
            }
        }

        // Packets: type, status (0x01 = end of message), big-endian length, spid, id, window.
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var body = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                byte[] data = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                if (data == null)
                    return null;
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                    return body.ToArray();
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(PacketSize - 8, payload.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = 0x04;   // tabular result
                packet[1] = (byte)(offset + n == payload.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
        }

        // PRELOGIN answer: VERSION, ENCRYPTION = 0x02 (not supported, so no TLS), INSTOPT, THREADID, MARS.
        static byte[] PreLogin()
        {
            byte[][] options = { new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            var header = new Tokens();
            var data = new Tokens();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                header.Byte(i).Byte((offset + data.Length) >> 8).Byte(offset + data.Length).Byte(0).Byte(options[i].Length);
                data.Raw(options[i]);
            }
            return header.Byte(0xFF).Raw(data.ToArray()).ToArray();
        }

        // LOGIN7 answer, whatever the user and password: ENVCHANGE database, collation and packet
        // size, LOGINACK for TDS 7.4, DONE.
        static byte[] Login(byte[] login)
        {
            int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
            string database = length == 0 ? "master" : Encoding.Unicode.GetString(login, offset, length * 2);
            var answer = new Tokens();
            answer.Token(0xE3, new Tokens().Byte(1).BVarChar(database).BVarChar("master"));
            answer.Token(0xE3, new Tokens().Byte(7).Byte(Collation.Length).Raw(Collation).Byte(0));
            answer.Token(0xE3, new Tokens().Byte(4).BVarChar(PacketSize.ToString()).BVarChar(PacketSize.ToString()));
            answer.Token(0xAD, new Tokens().Byte(1).Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarChar("SQL Server stand-in").Raw(new byte[] { 0x0F, 0x00, 0x07, 0xD0 }));
            return answer.Done(0xFD, 0, 0, 0).ToArray();
        }

        // SQL batch payload: ALL_HEADERS (its first DWORD is its total length), then UTF-16LE text.
        static string SqlText(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        byte[] Batch(string sql, ref Table bulkTable)
        {
            Journal("BATCH", sql);
            var answer = new Tokens();
            Match m = CountQuery.Match(sql);
            if (m.Success)
            {
                Table table = FindTable(m.Groups[1].Value);
                if (table == null)
                    return InvalidObject(m.Groups[1].Value);
                int count;
                lock (table.Rows)
                    count = table.Rows.Count;
                return answer.Metadata(CountColumn).Row(CountColumn, new object[] { count })
                    .Done(0xFD, 0x10, 0xC1, 1).ToArray();
            }
            m = BulkMetadataQuery.Match(sql);
            if (m.Success)
                return BulkMetadata(m.Groups[1].Value);
            m = InsertBulk.Match(sql);
            if (m.Success)
                bulkTable = FindTable(m.Groups[1].Value);
            lock (tables)
                foreach (Table created in Schema.Parse(sql).Values)
                    if (!tables.ContainsKey(created.Name))
                        tables[created.Name] = created;
            return Refusal(sql) ?? answer.Done(0xFD, 0, 0, 0).ToArray();
        }

        // Error 208 for a table that the statement names after FROM, INTO or UPDATE and the
        // database lacks (system views aside), 207 for a column of an INSERT column list that its
        // table lacks; null when neither. String literals are left out of the search.
        byte[] Refusal(string sql)
        {
            string code = Regex.Replace(sql, @"N?'(?:[^']|'')*'", "''");
            foreach (Match m in TableReference.Matches(code))
            {
                if (Regex.IsMatch(m.Groups[2].Value, @"^(\[?dbo\]?\.)?\[?sys", RegexOptions.IgnoreCase))
                    continue;
                Table table = FindTable(m.Groups[2].Value);
                if (table == null)
                    return InvalidObject(m.Groups[2].Value);
                if (!m.Groups[1].Value.Equals("into", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (string column in m.Groups[3].Value.Split(','))
                {
                    string name = Schema.BareName(column);
                    if (name.Length > 0 && !table.Columns.Exists(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        return Error(207, "Invalid column name '" + name + "'.");
                }
            }
            return null;
        }

        // SqlBulkCopy's first query: "select @@trancount; SET FMTONLY ON select * from [t] SET FMTONLY OFF
        // exec ..sp_tablecollations_100 N'.[t]'". Three result sets: the transaction count, the
        // table's columns (no rows), and one collation row per column, whose column 3 (the collation
        // name) is NULL so that SqlClient adds no COLLATE clause to its "insert bulk" statement.
        byte[] BulkMetadata(string tableName)
        {
            Table table = FindTable(tableName);
            if (table == null)
                return InvalidObject(tableName);
            var collationColumns = new[]
            {
                new Column { Name = "colid", Type = "int", Nullable = true },
                new Column { Name = "name", Type = "nvarchar", Length = 128, Nullable = true },
                new Column { Name = "tds_collation_100", Type = "nvarchar", Length = 128, Nullable = true },
                new Column { Name = "collation_100", Type = "nvarchar", Length = 128, Nullable = true }
            };
            var answer = new Tokens();
            answer.Metadata(CountColumn).Row(CountColumn, new object[] { 0 }).Done(0xFD, 0x11, 0xC1, 1);
            answer.Metadata(table.Columns).Done(0xFD, 0x01, 0xC1, 0);
            answer.Metadata(collationColumns);
            for (int i = 0; i < table.Columns.Count; i++)
                answer.Row(collationColumns, new object[] { i + 1, table.Columns[i].Name, null, null });
            return answer.Done(0xFD, 0x10, 0xC1, table.Columns.Count).ToArray();
        }

        // ERROR 208 (class 16, so SqlClient raises SqlException) followed by DONE with the error flag.
        static byte[] InvalidObject(string name)
        {
            return Error(208, "Invalid object name '" + Schema.BareName(name) + "'.");
        }

        static byte[] Error(int number, string message)
        {
            var error = new Tokens().Int(number).Byte(1).Byte(16)
                .UsVarChar(message)
                .BVarChar("SQL Server stand-in").BVarChar("").Int(1);
            return new Tokens().Token(0xAA, error).Done(0xFD, 0x02, 0xC1, 0).ToArray();
        }

        // RPC: ALL_HEADERS, procedure (0xFFFF + id 10 is sp_executesql, or a name), option flags,
        // then parameters: B_VARCHAR name, status byte, TYPE_INFO, value. For sp_executesql the
        // first parameter is the statement and the second the parameter declarations (not journaled).
        byte[] Rpc(byte[] message)
        {
            var r = new Reader(message, BitConverter.ToInt32(message, 0));
            int nameLength = r.UShort();
            string procedure;
            if (nameLength == 0xFFFF)
            {
                int id = r.UShort();
                procedure = id == 10 ? "sp_executesql" : "procedure #" + id;
            }
            else
                procedure = r.Unicode(nameLength);
            r.UShort();   // option flags
            bool executeSql = procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase);
            var text = new StringBuilder(executeSql ? "" : "EXEC " + procedure + "\n");
            string statement = string.Empty;
            for (int index = 0; r.More; index++)
            {
                string name = r.Unicode(r.Byte());
                r.Byte();   // status
                object value = r.Value(r.TypeInfo());
                if (executeSql && index == 0)
                    text.Append(statement = Convert.ToString(value)).Append('\n');
                else if (!executeSql || index > 1)
                    text.Append(name).Append(" = ").Append(Format(value)).Append('\n');
            }
            Journal("RPC", text.ToString());
            return Refusal(statement) ?? new Tokens().Done(0xFE, 0x10, 0xE0, 1).ToArray();
        }

        // BULK LOAD: COLMETADATA as SqlClient sends it, ROW tokens, DONE. The rows are kept under
        // the table named by the preceding "insert bulk" and journaled one line each.
        byte[] Bulk(byte[] message, Table table)
        {
            var r = new Reader(message, 0);
            var names = new List<string>();
            var types = new List<Reader.WireType>();
            var text = new StringBuilder(table == null ? "(unknown table)" : table.Name).Append('\n');
            int count = 0;
            while (r.More)
            {
                byte token = r.Byte();
                if (token == 0x81)
                {
                    for (int n = r.UShort(); n > 0; n--)
                    {
                        r.Int();      // user type
                        r.UShort();   // flags
                        types.Add(r.TypeInfo());
                        names.Add(r.Unicode(r.Byte()));
                    }
                }
                else if (token == 0xD1)
                {
                    var row = new object[types.Count];
                    var fields = new List<string>();
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = r.Value(types[i]);
                        fields.Add(names[i] + "=" + Format(row[i]));
                    }
                    text.Append(string.Join("; ", fields)).Append('\n');
                    count++;
                    if (table != null)
                        lock (table.Rows)
                            table.Rows.Add(row);
                }
                else if (token == 0xFD)
                    break;   // SqlClient ends the load with a DONE whose row count has only 4 bytes
                else
                    throw new NotSupportedException("Bulk load token 0x" + token.ToString("X2"));
            }
            Journal("BULK", text.ToString());
            return new Tokens().Done(0xFD, 0x10, 0, count).ToArray();
        }

        Table FindTable(string name)
        {
            Table table;
            lock (tables)
                return tables.TryGetValue(Schema.BareName(name), out table) ? table : null;
        }

        static string Format(object value)
        {
            if (value == null)
                return "NULL";
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // One entry per batch, RPC or bulk load; the file is opened and closed for each so that it
        // can be read while the server runs.
        void Journal(string kind, string content)
        {
            string entry = "==== " + kind + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n"
                + content + (content.EndsWith("\n") ? "" : "\n");
            lock (JournalLock)
                File.AppendAllText(journalPath, entry, new UTF8Encoding(false));
        }
    }

    // Builds a token stream (little-endian).
    sealed class Tokens
    {
        readonly MemoryStream stream = new MemoryStream();

        public int Length { get { return (int)stream.Length; } }
        public Tokens Byte(int value) { stream.WriteByte((byte)value); return this; }
        public Tokens UShort(int value) { return Raw(BitConverter.GetBytes((ushort)value)); }
        public Tokens Int(int value) { return Raw(BitConverter.GetBytes(value)); }
        public Tokens Long(long value) { return Raw(BitConverter.GetBytes(value)); }
        public Tokens Raw(byte[] bytes) { stream.Write(bytes, 0, bytes.Length); return this; }
        public Tokens BVarChar(string value) { return Byte(value.Length).Raw(Encoding.Unicode.GetBytes(value)); }
        public Tokens UsVarChar(string value) { return UShort(value.Length).Raw(Encoding.Unicode.GetBytes(value)); }
        public Tokens Token(int token, Tokens body) { return Byte(token).UShort(body.Length).Raw(body.ToArray()); }
        public Tokens Done(int token, int status, int command, long count) { return Byte(token).UShort(status).UShort(command).Long(count); }
        public byte[] ToArray() { return stream.ToArray(); }

        // COLMETADATA: int -> INTN(4), bigint -> INTN(8), datetime -> DATETIMN(8), anything else ->
        // NVARCHAR. SqlClient reads NOT NULL columns of these types as the fixed-length INT4, INT8
        // and DATETIME (no length byte before the value), so those are described that way.
        public Tokens Metadata(IList<Column> columns)
        {
            Byte(0x81).UShort(columns.Count);
            foreach (Column column in columns)
            {
                Int(0).UShort((column.Nullable ? 0x01 : 0) | (column.Identity ? 0x10 : 0));
                if (column.Type == "int")
                    Raw(column.Nullable ? new byte[] { 0x26, 4 } : new byte[] { 0x38 });
                else if (column.Type == "bigint")
                    Raw(column.Nullable ? new byte[] { 0x26, 8 } : new byte[] { 0x7F });
                else if (column.Type == "datetime")
                    Raw(column.Nullable ? new byte[] { 0x6F, 8 } : new byte[] { 0x3D });
                else
                    Byte(0xE7).UShort(column.Length < 0 ? 0xFFFF : Math.Max(column.Length, 1) * 2).Raw(TdsServer.Collation);
                BVarChar(column.Name);
            }
            return this;
        }

        // ROW with int or nvarchar(n) values, which is all the stand-in ever returns.
        public Tokens Row(IList<Column> columns, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                if (columns[i].Type == "int")
                {
                    if (!columns[i].Nullable) Int((int)values[i]);
                    else if (values[i] == null) Byte(0);
                    else Byte(4).Int((int)values[i]);
                }
                else
                {
                    if (values[i] == null) UShort(0xFFFF);
                    else UShort(((string)values[i]).Length * 2).Raw(Encoding.Unicode.GetBytes((string)values[i]));
                }
            }
            return this;
        }
    }

    // Reads a client message (little-endian), including TYPE_INFO and values of the types that
    // SqlClient sends for the module: INTN, DATETIMN, NVARCHAR/NCHAR (also as PLP) and NTEXT.
    sealed class Reader
    {
        public sealed class WireType
        {
            public byte Id;
            public int Length;
        }

        readonly byte[] data;
        int position;

        public Reader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool More { get { return position < data.Length; } }
        public byte Byte() { return data[position++]; }
        public int UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        public int Int() { position += 4; return BitConverter.ToInt32(data, position - 4); }
        public long Long() { position += 8; return BitConverter.ToInt64(data, position - 8); }
        public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }

        public byte[] Bytes(int count)
        {
            var bytes = new byte[count];
            Buffer.BlockCopy(data, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        public WireType TypeInfo()
        {
            var type = new WireType { Id = Byte() };
            switch (type.Id)
            {
                case 0x26: case 0x6F: type.Length = Byte(); break;                 // INTN, DATETIMN
                case 0xE7: case 0xEF: type.Length = UShort(); Bytes(5); break;     // NVARCHAR, NCHAR + collation
                case 0x63: type.Length = Int(); Bytes(5); break;                   // NTEXT + collation
                default: throw new NotSupportedException("TDS type 0x" + type.Id.ToString("X2"));
            }
            return type;
        }

        public object Value(WireType type)
        {
            if (type.Id == 0xE7 || type.Id == 0xEF || type.Id == 0x63)
            {
                byte[] text;
                if (type.Id == 0x63)
                {
                    int length = Int();
                    text = length == -1 ? null : Bytes(length);
                }
                else if (type.Length == 0xFFFF)
                    text = Plp();
                else
                {
                    int length = UShort();
                    text = length == 0xFFFF ? null : Bytes(length);
                }
                return text == null ? null : Encoding.Unicode.GetString(text);
            }
            int size = Byte();
            if (size == 0)
                return null;
            if (type.Id == 0x6F)
            {
                int days = Int();
                long ticks = (uint)Int();   // 1/300 second
                return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * 100000.0 / 3));
            }
            switch (size)
            {
                case 1: return (int)Byte();
                case 2: return (int)(short)UShort();
                case 4: return Int();
                default: return Long();
            }
        }

        // PLP: total length (all ones = NULL), then chunks each with a DWORD length, ended by 0.
        byte[] Plp()
        {
            if (Long() == -1)
                return null;
            var bytes = new MemoryStream();
            for (int length = Int(); length != 0; length = Int())
                bytes.Write(Bytes(length), 0, length);
            return bytes.ToArray();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var server = new TdsServer(args[0], args[1], int.Parse(args[2]));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
