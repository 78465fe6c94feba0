// Stand-in for the item server's SQL Server database, which can't be had here. Speaks the part of the TDS
// protocol that this machine's SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batches, RPC calls of
// sp_executesql) on 127.0.0.1 and hands each statement to SQLite, with the seed file's tables in a database
// attached as `innovator`. Of T-SQL it adds only what the plug-in's SQL needs and SQLite lacks: ISNULL(a, b),
// EXECUTE AS User='…' and REVERT as session statements, INFORMATION_SCHEMA and sys catalog tables built from
// the seeded tables and their foreign keys, OBJECT_NAME, COL_NAME and SERVERPROPERTY('ProductVersion').
// Usage: mono SqlServer.exe <port> <seed file>
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Server
    {
        // SQL_Latin1_General_CP1_CI_AS, the collation that strings are sent with.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// EXECUTE AS User and REVERT get only a DONE in this stub and leave the session's rights
        /// unchanged, unlike SQL Server, which runs the session as that user until REVERT and fails
        /// for a user it doesn't know.
        /// </summary>
        static readonly Regex SessionStatement = new Regex(@"^\s*(EXECUTE\s+AS\s+USER\s*=\s*'[^']*'|REVERT)\s*;?\s*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// In this stub ISNULL becomes SQLite's IFNULL, whose result keeps the type of whichever
        /// argument it returns, unlike SQL Server's ISNULL, which takes the type of its first
        /// argument.
        /// </summary>
        static readonly Regex IsNull = new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex TypeName = new Regex(@"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");

        // Catalog names that OBJECT_NAME and COL_NAME give: table by object id, column by object id and column id.
        static readonly Dictionary<long, string> objectNames = new Dictionary<long, string>();
        static readonly Dictionary<Tuple<long, long>, string> columnNames = new Dictionary<Tuple<long, long>, string>();

        readonly TcpListener listener;
        readonly SqliteConnection db;

        public Server(int port, string seedFile)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            SqliteFunction.RegisterFunction(typeof(ObjectName));
            SqliteFunction.RegisterFunction(typeof(ColName));
            SqliteFunction.RegisterFunction(typeof(ServerProperty));
            // The data lives in memory, starts from the seed file on each run and goes when the
            // process ends, and every client shares this one connection and any transaction begun
            // on it, unlike SQL Server, which keeps its data and each session's transaction apart.
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            Execute(@"ATTACH DATABASE ':memory:' AS innovator; ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA; ATTACH DATABASE ':memory:' AS sys;
CREATE TABLE INFORMATION_SCHEMA.TABLES (TABLE_CATALOG nvarchar(128) COLLATE NOCASE, TABLE_SCHEMA nvarchar(128) COLLATE NOCASE, TABLE_NAME nvarchar(128) COLLATE NOCASE, TABLE_TYPE nvarchar(16));
CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_SCHEMA nvarchar(128) COLLATE NOCASE, TABLE_NAME nvarchar(128) COLLATE NOCASE, COLUMN_NAME nvarchar(128) COLLATE NOCASE, ORDINAL_POSITION int, DATA_TYPE nvarchar(128));
CREATE TABLE INFORMATION_SCHEMA.TABLE_CONSTRAINTS (CONSTRAINT_NAME nvarchar(128) COLLATE NOCASE, TABLE_SCHEMA nvarchar(128) COLLATE NOCASE, TABLE_NAME nvarchar(128) COLLATE NOCASE, CONSTRAINT_TYPE nvarchar(16));
CREATE TABLE INFORMATION_SCHEMA.ROUTINES (ROUTINE_SCHEMA nvarchar(128) COLLATE NOCASE, ROUTINE_NAME nvarchar(128) COLLATE NOCASE, ROUTINE_TYPE nvarchar(16));
CREATE TABLE sys.foreign_keys (object_id int, name nvarchar(128) COLLATE NOCASE, parent_object_id int, referenced_object_id int);
CREATE TABLE sys.foreign_key_columns (constraint_object_id int, parent_object_id int, parent_column_id int, referenced_object_id int, referenced_column_id int);");
            Execute(File.ReadAllText(seedFile));
            FillCatalog();
        }

        static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0], CultureInfo.InvariantCulture), args[1]);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1,{0}", args[0]);
            server.Run();
        }

        /// <summary>Starts listening and answers connections on background threads.</summary>
        public Server Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
            return this;
        }

        public void Run()
        {
            listener.Start();
            Loop();
        }

        public void Stop() => listener.Stop();

        void Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Execute(string sql)
        {
            using (var command = new SqliteCommand(sql, db)) command.ExecuteNonQuery();
        }

        /// <summary>The catalog of the seeded tables: one object id a table and a foreign key, column ids from 1.</summary>
        void FillCatalog()
        {
            // The catalog in this stub holds only the seeded tables, their columns and foreign
            // keys, with ids counted from 1 and keys named FK_ plus table and column. SQL Server
            // also lists primary keys, unique keys and routines, which FillCatalog never adds, and
            // it uses each constraint's own name.
            var tables = new List<string>();
            using (var command = new SqliteCommand("SELECT name FROM innovator.sqlite_master WHERE type = 'table' ORDER BY rowid", db))
            using (IDataReader reader = command.ExecuteReader())
                while (reader.Read()) tables.Add(reader.GetString(0));
            lock (objectNames)
            {
                for (int t = 0; t < tables.Count; t++)
                {
                    objectNames[t + 1] = tables[t];
                    Insert("INFORMATION_SCHEMA.TABLES", "InnovatorSolutions", "innovator", tables[t], "BASE TABLE");
                    foreach (DataRow column in Pragma("table_info", tables[t]).Rows)
                    {
                        long id = Convert.ToInt64(column["cid"], CultureInfo.InvariantCulture) + 1;
                        columnNames[Tuple.Create((long)t + 1, id)] = (string)column["name"];
                        Insert("INFORMATION_SCHEMA.COLUMNS", "innovator", tables[t], column["name"], id, TypeName.Match((string)column["type"]).Groups[1].Value.ToLowerInvariant());
                    }
                }
                long keyId = tables.Count;
                for (int t = 0; t < tables.Count; t++)
                {
                    foreach (DataRow key in Pragma("foreign_key_list", tables[t]).Rows)
                    {
                        long referenced = tables.FindIndex(n => n.Equals((string)key["table"], StringComparison.OrdinalIgnoreCase)) + 1;
                        string name = "FK_" + tables[t] + "_" + key["from"];
                        objectNames[++keyId] = name;
                        Insert("sys.foreign_keys", keyId, name, t + 1, referenced);
                        Insert("sys.foreign_key_columns", keyId, t + 1, ColumnId(t + 1, (string)key["from"]), referenced, ColumnId(referenced, (string)key["to"]));
                        Insert("INFORMATION_SCHEMA.TABLE_CONSTRAINTS", name, "innovator", tables[t], "FOREIGN KEY");
                    }
                }
            }
        }

        static long ColumnId(long table, string name) =>
            columnNames.First(c => c.Key.Item1 == table && c.Value.Equals(name, StringComparison.OrdinalIgnoreCase)).Key.Item2;

        DataTable Pragma(string pragma, string table)
        {
            var result = new DataTable();
            using (var command = new SqliteCommand("PRAGMA innovator." + pragma + "('" + table.Replace("'", "''") + "')", db))
            using (IDataReader reader = command.ExecuteReader())
                result.Load(reader);
            return result;
        }

        void Insert(string table, params object[] values)
        {
            using (var command = new SqliteCommand("INSERT INTO " + table + " VALUES (" + string.Join(", ", values.Select((v, i) => "@v" + i)) + ")", db))
            {
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@v" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        [SqliteFunction(Name = "OBJECT_NAME", Arguments = 1, FuncType = FunctionType.Scalar)]
        class ObjectName : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                lock (objectNames) return objectNames.TryGetValue(Convert.ToInt64(args[0], CultureInfo.InvariantCulture), out string name) ? name : null;
            }
        }

        [SqliteFunction(Name = "COL_NAME", Arguments = 2, FuncType = FunctionType.Scalar)]
        class ColName : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                var key = Tuple.Create(Convert.ToInt64(args[0], CultureInfo.InvariantCulture), Convert.ToInt64(args[1], CultureInfo.InvariantCulture));
                lock (objectNames) return columnNames.TryGetValue(key, out string name) ? name : null;
            }
        }

        [SqliteFunction(Name = "SERVERPROPERTY", Arguments = 1, FuncType = FunctionType.Scalar)]
        class ServerProperty : SqliteFunction
        {
            /// <summary>
            /// Only ProductVersion is answered, always with the same fixed version, and any other
            /// property gives NULL in this stub, unlike SQL Server, which reports its own version
            /// and answers many more properties.
            /// </summary>
            public override object Invoke(object[] args) => "ProductVersion".Equals(args[0] as string, StringComparison.OrdinalIgnoreCase) ? "13.0.5026.0" : null;
        }

        /// <summary>One client connection: a message in, its answer out, until the client leaves.</summary>
        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null) return;
                        var output = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        try
                        {
                            switch (type)
                            {
                                case 0x12: PreLogin(output); break;
                                case 0x10: Login(output); break;
                                case 0x01: Batch(Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), new Dictionary<string, object>(), output, false); break;
                                case 0x03: Rpc(message, output); break;
                                case 0x06: Done(output, 0xFD, 0x20, 0); break;
                                default: throw new NotSupportedException("TDS message type " + type);
                            }
                        }
                        catch (Exception e) when (e is NotSupportedException || e is EndOfStreamException || e is ArgumentException)
                        {
                            output = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                            Error(output, e.Message, 0xFD);
                        }
                        WriteMessage(stream, ((MemoryStream)output.BaseStream).ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            }
            return true;
        }

        /// <summary>A tabular result message, in packets of at most 4096 bytes.</summary>
        static void WriteMessage(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                // This size holds whatever packet size the client asked for at login, unlike SQL
                // Server, which uses the agreed size.
                int length = Math.Min(4088, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, packet++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
            stream.Flush();
        }

        static int AllHeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

        /// <summary>Version, encryption not supported, no instance, no thread id, no MARS.</summary>
        static void PreLogin(BinaryWriter output)
        {
            byte[][] options = { new byte[] { 13, 0, 0x13, 0x9A, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                output.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            output.Write((byte)0xFF);
            foreach (byte[] option in options) output.Write(option);
        }

        /// <summary>The login is taken as it comes: the collation, the acknowledgement and DONE.</summary>
        static void Login(BinaryWriter output)
        {
            // The credentials are never checked and the answer carries only the collation and a
            // fixed version, whereas SQL Server rejects a failed login and also reports its
            // database and packet size.
            output.Write((byte)0xE3);
            output.Write((ushort)(3 + Collation.Length));
            output.Write((byte)7);
            output.Write((byte)Collation.Length);
            output.Write(Collation);
            output.Write((byte)0);
            const string program = "Microsoft SQL Server";
            output.Write((byte)0xAD);
            output.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            output.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
            output.Write((byte)program.Length);
            output.Write(program.ToCharArray());
            output.Write(new byte[] { 13, 0, 0x13, 0x9A });
            Done(output, 0xFD, 0, 0);
        }

        /// <summary>A call of sp_executesql: the statement, its declarations and the values of its parameters.</summary>
        void Rpc(byte[] message, BinaryWriter output)
        {
            var input = new BinaryReader(new MemoryStream(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), Encoding.Unicode);
            ushort nameLength = input.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (input.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(input.ReadChars(nameLength));
            input.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (input.BaseStream.Position < input.BaseStream.Length)
            {
                string name = new string(input.ReadChars(input.ReadByte()));
                input.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(input)));
            }
            // Only sp_executesql runs in this stub, while SQL Server runs any stored procedure.
            // Its declaration string is skipped, so parameters keep the types they came in with,
            // and output parameters send nothing back.
            if (procedure != "sp_executesql" || values.Count < 1)
            {
                Error(output, "Could not find stored procedure '" + procedure + "'.", 0xFE);
                return;
            }
            Batch((string)values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value), output, true);
        }

        static object ReadValue(BinaryReader input)
        {
            byte type = input.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    input.ReadByte();
                    byte length = input.ReadByte();
                    if (length == 0) return DBNull.Value;
                    byte[] bytes = input.ReadBytes(length);
                    if (type == 0x26) return length == 8 ? BitConverter.ToInt64(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : length == 2 ? BitConverter.ToInt16(bytes, 0) : (object)bytes[0];
                    if (type == 0x68) return bytes[0] != 0;
                    if (type == 0x6D) return length == 8 ? BitConverter.ToDouble(bytes, 0) : BitConverter.ToSingle(bytes, 0);
                    if (type == 0x24) return new Guid(bytes).ToString().ToUpperInvariant();
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0);
                case 0x6A: case 0x6C:
                    input.ReadBytes(2);
                    byte scale = input.ReadByte();
                    length = input.ReadByte();
                    if (length == 0) return DBNull.Value;
                    bool positive = input.ReadByte() == 1;
                    bytes = input.ReadBytes(length - 1).Concat(new byte[16]).ToArray();
                    return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), !positive, scale);
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0x63:
                    int maxLength = type == 0x63 ? input.ReadInt32() : input.ReadUInt16();
                    input.ReadBytes(5);
                    Encoding encoding = type == 0xA7 || type == 0xAF ? Encoding.GetEncoding(1252) : Encoding.Unicode;
                    if (maxLength == 0xFFFF)
                    {
                        if (input.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                        var text = new MemoryStream();
                        for (int chunk; (chunk = input.ReadInt32()) != 0;) text.Write(input.ReadBytes(chunk), 0, chunk);
                        return encoding.GetString(text.ToArray());
                    }
                    int size = type == 0x63 ? input.ReadInt32() : input.ReadUInt16();
                    return size == -1 || (type != 0x63 && size == 0xFFFF) ? (object)DBNull.Value : encoding.GetString(input.ReadBytes(size));
                default:
                    // Parameter types other than those read above fail with an error in this stub,
                    // though SQL Server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Runs the text on SQLite and writes each result with its columns, rows and DONE.</summary>
        void Batch(string sql, Dictionary<string, object> parameters, BinaryWriter output, bool inProcedure)
        {
            if (SessionStatement.IsMatch(sql))
            {
                Done(output, inProcedure ? (byte)0xFE : (byte)0xFD, 0, 0);
                return;
            }
            try
            {
                var results = new List<Result>();
                int affected;
                // This lock runs batches one at a time across all clients, unlike SQL Server,
                // which runs sessions side by side.
                lock (db)
                {
                    using (var command = new SqliteCommand(IsNull.Replace(sql, "IFNULL("), db))
                    {
                        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0) results.Add(new Result(reader));
                            } while (reader.NextResult());
                            affected = reader.RecordsAffected;
                        }
                    }
                }
                foreach (Result result in results)
                {
                    result.Write(output);
                    Done(output, inProcedure ? (byte)0xFF : (byte)0xFD, 0x11, result.Rows.Count);
                }
                if (inProcedure)
                {
                    output.Write((byte)0x79);
                    output.Write(0);
                }
                Done(output, inProcedure ? (byte)0xFE : (byte)0xFD, (ushort)(results.Count == 0 && affected >= 0 ? 0x10 : 0), Math.Max(affected, 0));
            }
            catch (Exception e) when (e is SqliteException || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                Error(output, e.Message, inProcedure ? (byte)0xFE : (byte)0xFD);
            }
        }

        static void Error(BinaryWriter output, string text, byte done)
        {
            const string server = "SqlServer";
            output.Write((byte)0xAA);
            output.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            output.Write(50000);
            output.Write((byte)1);
            output.Write((byte)16);
            output.Write((ushort)text.Length);
            output.Write(text.ToCharArray());
            output.Write((byte)server.Length);
            output.Write(server.ToCharArray());
            output.Write((byte)0);
            output.Write(1);
            Done(output, done, 0x02, 0);
        }

        static void Done(BinaryWriter output, byte token, ushort status, long count)
        {
            output.Write(token);
            output.Write(status);
            output.Write((ushort)0xC1);
            output.Write(count);
        }

        /// <summary>
        /// A result read whole from SQLite. A column's SQL type is the one its table declares; a computed column's
        /// follows its values: integers bigint, other numbers float, text nvarchar.
        /// </summary>
        class Result
        {
            readonly string[] names;
            readonly string[] types;
            readonly int[] precisions, scales;
            public readonly List<object[]> Rows = new List<object[]>();

            public Result(SqliteDataReader reader)
            {
                int count = reader.FieldCount;
                names = new string[count];
                types = new string[count];
                precisions = new int[count];
                scales = new int[count];
                while (reader.Read())
                {
                    var row = new object[count];
                    reader.GetValues(row);
                    Rows.Add(row);
                }
                for (int i = 0; i < count; i++)
                {
                    names[i] = reader.GetName(i);
                    Match type = TypeName.Match(reader.GetDataTypeName(i) ?? "");
                    precisions[i] = type.Groups[2].Success ? int.Parse(type.Groups[2].Value, CultureInfo.InvariantCulture) : 18;
                    scales[i] = type.Groups[3].Success ? int.Parse(type.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
                    if (!Declared.TryGetValue(type.Groups[1].Value.ToLowerInvariant(), out types[i]))
                    {
                        // A computed column in an empty result always goes out as nvarchar here,
                        // unlike SQL Server, which types it by its expression whatever the rows
                        // hold.
                        var values = Rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList();
                        types[i] = values.Count > 0 && values.All(v => v is long || v is int) ? "bigint"
                            : values.Count > 0 && values.All(v => v is long || v is int || v is double || v is decimal) ? "float" : "nvarchar";
                    }
                }
            }

            // Declared SQL types by the type each goes out as.
            static readonly Dictionary<string, string> Declared = new Dictionary<string, string>
            {
                { "int", "int" }, { "integer", "int" }, { "smallint", "int" }, { "tinyint", "int" }, { "bigint", "bigint" },
                { "decimal", "decimal" }, { "numeric", "decimal" }, { "money", "decimal" }, { "float", "float" }, { "real", "float" }, { "bit", "bit" },
                { "datetime", "datetime" }, { "smalldatetime", "datetime" }, { "date", "datetime" },
                { "nvarchar", "nvarchar" }, { "varchar", "nvarchar" }, { "nchar", "nvarchar" }, { "char", "nvarchar" }, { "text", "nvarchar" }, { "ntext", "nvarchar" }
            };

            public void Write(BinaryWriter output)
            {
                output.Write((byte)0x81);
                output.Write((ushort)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    output.Write(0);
                    output.Write((ushort)0x0001);
                    // Smallint and tinyint go out as int, date and smalldatetime as datetime and
                    // every string type as nvarchar(max), where SQL Server sends each column's
                    // declared type and length.
                    switch (types[i])
                    {
                        case "int": output.Write(new byte[] { 0x26, 4 }); break;
                        case "bigint": output.Write(new byte[] { 0x26, 8 }); break;
                        case "decimal": output.Write(new byte[] { 0x6A, 17, (byte)precisions[i], (byte)scales[i] }); break;
                        case "float": output.Write(new byte[] { 0x6D, 8 }); break;
                        case "bit": output.Write(new byte[] { 0x68, 1 }); break;
                        case "datetime": output.Write(new byte[] { 0x6F, 8 }); break;
                        default:
                            output.Write((byte)0xE7);
                            output.Write((ushort)0xFFFF);
                            output.Write(Collation);
                            break;
                    }
                    output.Write((byte)names[i].Length);
                    output.Write(names[i].ToCharArray());
                }
                foreach (object[] row in Rows)
                {
                    output.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++) WriteValue(output, types[i], scales[i], row[i]);
                }
            }

            static void WriteValue(BinaryWriter output, string type, int scale, object value)
            {
                bool isNull = value == DBNull.Value || value == null;
                switch (type)
                {
                    case "int": case "bigint":
                        output.Write((byte)(isNull ? 0 : type == "bigint" ? 8 : 4));
                        if (type == "bigint" && !isNull) output.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                        else if (!isNull) output.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                        break;
                    case "decimal":
                        output.Write((byte)(isNull ? 0 : 17));
                        if (isNull) break;
                        decimal number = Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), scale, MidpointRounding.AwayFromZero);
                        int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(number) * (decimal)Math.Pow(10, scale)));
                        output.Write((byte)(number < 0 ? 0 : 1));
                        output.Write(bits[0]);
                        output.Write(bits[1]);
                        output.Write(bits[2]);
                        output.Write(0);
                        break;
                    case "float":
                        output.Write((byte)(isNull ? 0 : 8));
                        if (!isNull) output.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        break;
                    case "bit":
                        output.Write((byte)(isNull ? 0 : 1));
                        if (!isNull) output.Write((byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0));
                        break;
                    case "datetime":
                        output.Write((byte)(isNull ? 0 : 8));
                        if (isNull) break;
                        TimeSpan since = Convert.ToDateTime(value, CultureInfo.InvariantCulture) - new DateTime(1900, 1, 1);
                        output.Write((int)Math.Floor(since.TotalDays));
                        output.Write((uint)Math.Round((since.TotalMilliseconds - Math.Floor(since.TotalDays) * 86400000) * 0.3));
                        break;
                    default:
                        if (isNull)
                        {
                            output.Write(ulong.MaxValue);
                            break;
                        }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : value, CultureInfo.InvariantCulture));
                        output.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            output.Write(text.Length);
                            output.Write(text);
                        }
                        output.Write(0);
                        break;
                }
            }
        }
    }
}
