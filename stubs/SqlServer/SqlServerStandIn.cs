// Stand-in for Microsoft SQL Server, for machines that have none. It is not SQL Server: it speaks
// the part of TDS 7.4 that the .NET SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL
// batches and sp_executesql calls) and runs the few statement shapes that the extensions send
// against tables held in memory, filled from a plain text state file (see example-state.txt).
// Start: mono SqlServerStandIn.exe <port> <state file>; it listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace SqlServerStandIn
{
    public class Server
    {
        private static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0 }; // en-US, case-insensitive

        public readonly Dictionary<string, List<Row>> Tables = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);

        private TcpListener listener;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <port> <state file>");
                return 2;
            }
            var server = new Server(File.ReadAllLines(args[1]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// "[table] column|column|..." starts a table and each line after it is a row; NULL is SQL
        /// NULL and a line starting with '#' is a comment. Every value is held as text.
        /// </summary>
        public Server(IEnumerable<string> state)
        {
            string[] columns = null;
            List<Row> rows = null;
            foreach (var line in state.Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")))
            {
                if (line.StartsWith("["))
                {
                    var end = line.IndexOf(']');
                    Tables[line.Substring(1, end - 1)] = rows = new List<Row>();
                    columns = line.Substring(end + 1).Split('|').Select(column => column.Trim()).ToArray();
                    continue;
                }
                var values = line.Split('|').Select(value => value.Trim()).ToArray();
                var row = new Row(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < columns.Length; index++)
                {
                    row[columns[index]] = index < values.Length && values[index] != "NULL" ? values[index] : null;
                }
                rows.Add(row);
            }
        }

        /// <summary>Listens on 127.0.0.1 at the port (0 takes a free one) and returns the port.</summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Read(stream, out type)) != null)
                    {
                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply);
                        switch (type)
                        {
                            case 0x12: // PRELOGIN: version, encryption not supported, no instance, no MARS
                                writer.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 13, 0, 0, 0, 0, 0, 2, 0, 0 });
                                break;
                            case 0x10: // LOGIN7: any login is accepted
                                Login(writer, message);
                                break;
                            case 0x01: // SQL batch, after its ALL_HEADERS
                                var headers = BitConverter.ToInt32(message, 0);
                                Execute(writer, () => Encoding.Unicode.GetString(message, headers, message.Length - headers), null, false);
                                break;
                            case 0x03: // RPC
                                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                Execute(writer, () => ReadExecuteSql(message, parameters), parameters, true);
                                break;
                            default:
                                // A cancel request (attention, type 6) also lands here and gets an
                                // error, whereas SQL Server acknowledges it with a DONE token that
                                // carries the attention flag.
                                Error(writer, string.Format("The stand-in does not take TDS messages of type {0}.", type));
                                Done(writer, 0xFD, 2, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] Read(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadAll(stream, header))
                {
                    type = 0;
                    return null;
                }
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadAll(stream, payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static bool ReadAll(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends a reply as tabular result packets of at most 4096 bytes.</summary>
        private static void Send(Stream stream, byte[] payload)
        {
            const int Room = 4096 - 8;
            for (int offset = 0, packetId = 1; ; offset += Room, packetId++)
            {
                var length = Math.Min(Room, payload.Length - offset);
                var last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = (byte)packetId;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last)
                {
                    return;
                }
            }
        }

        private static void Login(BinaryWriter writer, byte[] message)
        {
            // The database named in LOGIN7 is accepted without any check against sys.databases,
            // and an empty name is reported as is; SQL Server refuses a login to a missing
            // database and uses the login's default database when none is given.
            var database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
            EnvironmentChange(writer, 1, database, "master");
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            writer.Write(Collation);
            writer.Write((byte)0);
            EnvironmentChange(writer, 4, "4096", "4096");
            const string Program = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((short)(10 + 2 * Program.Length));
            writer.Write(new byte[] { 1, 0x74, 0, 0, 4 }); // SQL interface, TDS 7.4
            ByteText(writer, Program);
            writer.Write(new byte[] { 13, 0, 0, 0 });
            Done(writer, 0xFD, 0, 0, 0);
        }

        /// <summary>Reads an sp_executesql call: returns its statement and fills its parameters.</summary>
        private static string ReadExecuteSql(byte[] message, IDictionary<string, object> parameters)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(reader.ReadBytes(2 * nameLength));
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The stand-in runs no stored procedure but sp_executesql.");
            }
            reader.ReadUInt16();
            string statement = null;
            for (int index = 0; reader.BaseStream.Position < message.Length; index++)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
                reader.ReadByte();
                var value = ReadValue(reader);
                if (index == 0)
                {
                    statement = (string)value;
                }
                else if (index > 1)
                {
                    parameters[name] = value;
                }
            }
            return statement;
        }

        /// <summary>Reads an NVARCHAR or NCHAR parameter value, short or of max length.</summary>
        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            if (type != 0xE7 && type != 0xEF)
            {
                throw new NotSupportedException(string.Format("The stand-in takes no parameters of TDS type 0x{0:X2}.", type));
            }
            var maximumLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maximumLength != 0xFFFF)
            {
                var length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var text = new StringBuilder();
            for (int chunk; (chunk = reader.ReadInt32()) != 0;)
            {
                text.Append(Encoding.Unicode.GetString(reader.ReadBytes(chunk)));
            }
            return text.ToString();
        }

        private void Execute(BinaryWriter writer, Func<string> readStatement, IDictionary<string, object> parameters, bool procedure)
        {
            var status = 0;
            try
            {
                var statement = readStatement();
                Console.WriteLine("{0}{1}", statement, parameters == null ? "" : string.Concat(parameters.Select(parameter => string.Format(" {0}='{1}'", parameter.Key, parameter.Value))));
                lock (Tables)
                {
                    new Batch(this, writer, statement, parameters, procedure ? (byte)0xFF : (byte)0xFD).Run();
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("error: " + exception.Message);
                Error(writer, exception.Message);
                status = 2;
            }
            if (procedure)
            {
                writer.Write((byte)0x79);
                writer.Write(status == 0 ? 0 : 1);
            }
            Done(writer, procedure ? (byte)0xFE : (byte)0xFD, status, 0, 0);
        }

        private static void ByteText(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void EnvironmentChange(BinaryWriter writer, byte type, string value, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((short)(3 + 2 * (value.Length + oldValue.Length)));
            writer.Write(type);
            ByteText(writer, value);
            ByteText(writer, oldValue);
        }

        private static void Done(BinaryWriter writer, byte token, int status, int command, long count)
        {
            writer.Write(token);
            writer.Write((short)status);
            writer.Write((short)command);
            writer.Write(count);
        }

        private static void Error(BinaryWriter writer, string message)
        {
            const string ServerName = "stand-in";
            writer.Write((byte)0xAA);
            writer.Write((short)(14 + 2 * (message.Length + ServerName.Length)));
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((short)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            ByteText(writer, ServerName);
            writer.Write((byte)0);
            writer.Write(1);
        }

        /// <summary>
        /// Parses and runs one batch. Statements in a branch that is not taken are parsed, not run.
        /// </summary>
        private class Batch
        {
            /// <summary>
            /// Comments and semicolons are not recognised: "--" or ";" becomes a token that no
            /// statement accepts, so a batch that SQL Server would run fails here with a syntax
            /// error.
            /// </summary>
            private static readonly Regex TokenPattern = new Regex(@"N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|@?[\w.]+|<>|!=|\S");

            private readonly Server server;
            private readonly BinaryWriter writer;
            private readonly IDictionary<string, object> parameters;
            private readonly byte doneToken;
            private readonly List<string> tokens;
            private int position;

            public Batch(Server server, BinaryWriter writer, string statement, IDictionary<string, object> parameters, byte doneToken)
            {
                this.server = server;
                this.writer = writer;
                this.parameters = parameters ?? new Dictionary<string, object>();
                this.doneToken = doneToken;
                tokens = TokenPattern.Matches(statement).Cast<Match>().Select(match => match.Value).ToList();
            }

            public void Run()
            {
                while (position < tokens.Count)
                {
                    Statement(true);
                }
            }

            private void Statement(bool run)
            {
                var keyword = Next().ToUpperInvariant();
                switch (keyword)
                {
                    case "IF":
                        Expect("(");
                        var condition = Condition();
                        Expect(")");
                        Statement(run && condition(null));
                        return;
                    case "BEGIN":
                        while (!Accept("END"))
                        {
                            Statement(run);
                        }
                        return;
                    case "EXEC":
                    case "EXECUTE":
                        Configure(run);
                        return;
                    case "RECONFIGURE":
                        if (run)
                        {
                            // Every option's value is copied to value_in_use at once; SQL Server
                            // does this only for dynamic options and leaves the others pending
                            // until a restart.
                            Rows("sys.configurations").ForEach(row => Change("sys.configurations", row, "value_in_use", row["value"]));
                            Done(0, null);
                        }
                        return;
                    case "ALTER":
                        AlterDatabase(run);
                        return;
                    case "SELECT":
                        var names = new List<string>();
                        var query = Select(names);
                        if (run)
                        {
                            WriteResult(names, query());
                        }
                        return;
                    case "UPDATE":
                        Update(run);
                        return;
                }
                throw Syntax(keyword);
            }

            private void Configure(bool run)
            {
                var procedure = Next();
                if (!procedure.EndsWith("sp_configure", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", procedure));
                }
                var option = Expression();
                Expect(",");
                var value = Expression();
                if (run)
                {
                    var name = Convert.ToString(option(null));
                    // The option name must match in full; SQL Server also accepts a unique part of
                    // a name, and refuses advanced options while "show advanced options" is 0.
                    var row = Find("sys.configurations", name);
                    if (row == null)
                    {
                        throw new InvalidOperationException(string.Format("The configuration option '{0}' does not exist.", name));
                    }
                    Change("sys.configurations", row, "value", value(null));
                    Done(0, null);
                }
            }

            private void AlterDatabase(bool run)
            {
                Expect("DATABASE");
                var name = Name(Next());
                Expect("SET");
                Expect("RECOVERY");
                var model = Next().ToUpperInvariant();
                if (run)
                {
                    var row = Find("sys.databases", name);
                    if (row == null)
                    {
                        throw new InvalidOperationException(string.Format("Database '{0}' does not exist.", name));
                    }
                    // The recovery model is stored exactly as given; SQL Server accepts only FULL,
                    // SIMPLE or BULK_LOGGED.
                    Change("sys.databases", row, "recovery_model_desc", model);
                    Done(0, null);
                }
            }

            private void Update(bool run)
            {
                var table = Name(Next());
                Expect("SET");
                var assignments = new List<KeyValuePair<string, Func<Row, object>>>();
                do
                {
                    var column = Name(Next());
                    Expect("=");
                    assignments.Add(new KeyValuePair<string, Func<Row, object>>(column, Expression()));
                }
                while (Accept(","));
                var where = Accept("WHERE") ? Condition() : row => true;
                if (run)
                {
                    var rows = Rows(table).Where(where).ToList();
                    // Values are computed and stored row by row and assignment by assignment, so
                    // an unknown column in a later assignment fails after earlier changes are
                    // kept; SQL Server rejects the whole statement and changes nothing.
                    rows.ForEach(row => assignments.ForEach(assignment => Change(table, row, assignment.Key, assignment.Value(row))));
                    Done(0xC5, rows.Count);
                }
            }

            /// <summary>Parses a query after its SELECT; the function returned runs it.</summary>
            private Func<List<object[]>> Select(List<string> names)
            {
                var columns = new List<Func<Row, object>>();
                do
                {
                    var first = position;
                    columns.Add(Expression());
                    names.Add(Accept("AS") ? Name(Next()) : position == first + 1 ? Name(tokens[first]) : "");
                }
                while (Accept(","));
                Expect("FROM");
                var table = Name(Next());
                var where = Accept("WHERE") ? Condition() : row => true;
                string order = null;
                var descending = false;
                if (Accept("ORDER"))
                {
                    Expect("BY");
                    order = Name(Next());
                    descending = Accept("DESC");
                    Accept("ASC");
                }
                return () =>
                {
                    var rows = Rows(table).Where(where);
                    if (order != null)
                    {
                        var comparer = Comparer<object>.Create(Compare);
                        rows = descending ? rows.OrderByDescending(row => Value(row, order), comparer) : rows.OrderBy(row => Value(row, order), comparer);
                    }
                    return rows.Select(row => columns.Select(column => column(row)).ToArray()).ToList();
                };
            }

            /// <summary>A comparison; as in SQL, one with NULL on either side is never true.</summary>
            private Func<Row, bool> Condition()
            {
                var left = Expression();
                var comparison = Next().ToUpperInvariant();
                // A condition is a single comparison: AND, OR, NOT, IS NULL, IN, <= and >= are not
                // supported here, although SQL Server accepts all of them.
                if (!new[] { "=", "<>", "!=", "<", ">", "LIKE" }.Contains(comparison))
                {
                    throw Syntax(comparison);
                }
                var right = Expression();
                return row =>
                {
                    object first = left(row), second = right(row);
                    if (first == null || second == null)
                    {
                        return false;
                    }
                    if (comparison == "LIKE")
                    {
                        // Only % and _ act as wildcards; a bracketed character set, which is
                        // special in SQL Server LIKE, is matched literally here because
                        // Regex.Escape escapes it.
                        var pattern = "^" + Regex.Escape(second.ToString()).Replace("%", ".*").Replace("_", ".") + "$";
                        return Regex.IsMatch(first.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    }
                    var order = Compare(first, second);
                    return comparison == "=" ? order == 0 : comparison == "<" ? order < 0 : comparison == ">" ? order > 0 : order != 0;
                };
            }

            private Func<Row, object> Expression()
            {
                var token = Next();
                if (token == "(")
                {
                    Func<Row, object> inner;
                    if (Accept("SELECT"))
                    {
                        var query = Select(new List<string>());
                        // A subquery yields its first row's first value, or NULL when it has no
                        // rows; SQL Server raises an error when a subquery used this way returns
                        // more than one row.
                        inner = row => query().Select(values => values[0]).FirstOrDefault();
                    }
                    else
                    {
                        inner = Expression();
                    }
                    Expect(")");
                    return inner;
                }
                if (token.EndsWith("'"))
                {
                    var start = token.IndexOf('\'') + 1;
                    var text = token.Substring(start, token.Length - start - 1).Replace("''", "'");
                    return row => text;
                }
                if (token.StartsWith("@"))
                {
                    object value;
                    if (!parameters.TryGetValue(token, out value))
                    {
                        throw new InvalidOperationException(string.Format("Must declare the scalar variable \"{0}\".", token));
                    }
                    return row => value;
                }
                long number;
                // Only whole numbers count as literals: a token such as 1.5 is read as a column
                // name, where SQL Server takes it as a decimal.
                if (long.TryParse(token, out number))
                {
                    return row => number;
                }
                if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    return row => null;
                }
                if (Accept("("))
                {
                    var function = token.ToUpperInvariant();
                    var first = function == "CONVERT" ? null : Expression();
                    var type = function == "CONVERT" ? Next().ToUpperInvariant() : null;
                    Expect(",");
                    var second = Expression();
                    Expect(")");
                    if (function == "ISNULL")
                    {
                        return row => first(row) ?? second(row);
                    }
                    if (function == "CONVERT" && (type == "INT" || type == "BIGINT"))
                    {
                        // Text always converts to a 64-bit value, so CONVERT(INT, '3000000000')
                        // succeeds here, while SQL Server reports an overflow for INT.
                        return row => second(row) == null ? null : (object)Convert.ToInt64(second(row));
                    }
                    throw Syntax(token);
                }
                var column = Name(token);
                return row => Value(row, column);
            }

            private void WriteResult(List<string> names, List<object[]> rows)
            {
                writer.Write((byte)0x81);
                writer.Write((short)names.Count);
                foreach (var name in names)
                {
                    writer.Write(0);
                    writer.Write((short)1); // nullable
                    // Every result column is declared NVARCHAR(4000) and each value is sent as
                    // text, so a client that reads a number, for example with GetInt32, receives a
                    // string where SQL Server would send the column's own type.
                    writer.Write((byte)0xE7); // NVARCHAR(4000)
                    writer.Write((short)8000);
                    writer.Write(Collation);
                    ByteText(writer, name);
                }
                foreach (var values in rows)
                {
                    writer.Write((byte)0xD1);
                    foreach (var value in values)
                    {
                        var bytes = value == null ? null : Encoding.Unicode.GetBytes(value.ToString());
                        writer.Write((short)(bytes == null ? -1 : bytes.Length));
                        writer.Write(bytes ?? new byte[0]);
                    }
                }
                Done(0xC1, rows.Count);
            }

            private void Done(int command, long? count)
            {
                Server.Done(writer, doneToken, count.HasValue ? 0x11 : 0x01, command, count ?? 0);
            }

            private List<Row> Rows(string table)
            {
                List<Row> rows;
                if (!server.Tables.TryGetValue(table, out rows))
                {
                    throw new InvalidOperationException(string.Format("Invalid object name '{0}'.", table));
                }
                return rows;
            }

            private Row Find(string table, string name)
            {
                return Rows(table).FirstOrDefault(row => string.Equals(Convert.ToString(row["name"]), name, StringComparison.OrdinalIgnoreCase));
            }

            private static void Change(string table, Row row, string column, object value)
            {
                var text = value == null ? null : value.ToString();
                if (!Equals(Value(row, column), text))
                {
                    Console.WriteLine("{0} [{1}]: {2} {3} -> {4}", table, row.Values.First(), column, row[column] ?? "NULL", text ?? "NULL");
                }
                row[column] = text;
            }

            private static object Value(Row row, string column)
            {
                object value;
                if (row == null || !row.TryGetValue(column, out value))
                {
                    throw new InvalidOperationException(string.Format("Invalid column name '{0}'.", column));
                }
                return value;
            }

            private static int Compare(object first, object second)
            {
                if (first == null || second == null)
                {
                    return first == null ? (second == null ? 0 : -1) : 1;
                }
                return first is long || second is long
                    ? Convert.ToInt64(first).CompareTo(Convert.ToInt64(second))
                    : string.Compare(first.ToString(), second.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            private static string Name(string token)
            {
                return token.StartsWith("[") ? token.Substring(1, token.Length - 2).Replace("]]", "]") : token;
            }

            private string Next()
            {
                if (position >= tokens.Count)
                {
                    throw new InvalidOperationException("Incorrect syntax near the end of the batch.");
                }
                return tokens[position++];
            }

            private bool Accept(string word)
            {
                if (position >= tokens.Count || !tokens[position].Equals(word, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                position++;
                return true;
            }

            private void Expect(string word)
            {
                if (!Accept(word))
                {
                    throw Syntax(position < tokens.Count ? tokens[position] : word);
                }
            }

            private static Exception Syntax(string token)
            {
                return new InvalidOperationException(string.Format("Incorrect syntax near '{0}'.", token));
            }
        }
    }
}
