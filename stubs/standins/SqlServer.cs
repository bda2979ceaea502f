// Stand-in for SQL Server: speaks the part of TDS 7.4 that System.Data.SqlClient uses for UpDet (PRELOGIN without
// encryption, LOGIN7, RPC with int and nvarchar parameters) and keeps its tables as JSON files (an array of rows
// each) in the data folder's sql/. It knows UpDet's stored procedures and the one SELECT form that mapping sends;
// anything else gets a TDS error naming what it doesn't support.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns
{
    public class SqlServer
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, TabularResult = 0x04;
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        private readonly string folder;
        private readonly object tablesLock = new object();

        public SqlServer(string folder)
        {
            this.folder = folder;
        }

        public async Task RunAsync(int port)
        {
            // Listens only on the loopback address, so unlike SQL Server it accepts no connections
            // from other machines.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        (byte type, byte[] message) = ReadMessage(stream);
                        var answer = new Tokens();
                        if (type == PreLogin)
                            WritePreLogin(answer);
                        else if (type == Login7)
                            WriteLoginAck(answer);
                        else
                        {
                            try
                            {
                                if (type != Rpc)
                                    throw new NotSupportedException($"TDS message type 0x{type:X2}");
                                ExecuteRpc(new RpcReader(message), answer);
                            }
                            catch (Exception ex)
                            {
                                answer.Error(ex is NotSupportedException ? "The SQL Server stand-in does not support " + ex.Message : ex.Message);
                            }
                        }
                        WriteMessage(stream, answer.ToArray());
                    }
                }
                catch (IOException) // the client closed the connection
                {
                }
            }
        }

        // A message is one or more packets: an 8-byte header (type, status, big-endian length, ...) and the payload;
        // status bit 0x01 marks the last packet.
        private static (byte, byte[]) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        private static void WriteMessage(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                int size = length + 8;
                stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)(size >> 8), (byte)size, 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
            stream.Flush();
        }

        // VERSION and ENCRYPTION options: encryption is not supported, so the client logs in and works in clear.
        private static void WritePreLogin(Tokens answer)
        {
            answer.Bytes(0x00, 0x00, 11, 0x00, 6, 0x01, 0x00, 17, 0x00, 1, 0xFF);
            answer.Bytes(15, 0, 0x07, 0xD0, 0, 0);
            answer.Bytes(0x02);
        }

        /// <summary>
        /// The LOGIN7 payload is never read: any user name and password is accepted and no database
        /// is chosen, where SQL Server checks the login and sets the database.
        /// </summary>
        private static void WriteLoginAck(Tokens answer)
        {
            answer.EnvChange(7, w => { w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            answer.EnvChange(4, w => { Tokens.BVarChar(w, PacketSize.ToString()); Tokens.BVarChar(w, PacketSize.ToString()); });
            answer.Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                Tokens.BVarChar(w, "UpDet SQL Server stand-in");
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            answer.Done(0, 0);
        }

        /// <summary>
        /// Every procedure call ends with a plain DONE token, after a result set where there is
        /// one. SQL Server ends a procedure call with RETURNSTATUS and DONEPROC, so no return value
        /// reaches the client here.
        /// </summary>
        private void ExecuteRpc(RpcReader rpc, Tokens answer)
        {
            (string name, List<(string Name, object Value)> parameters) = rpc.Read();
            var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameters)
                named[parameter.Name] = parameter.Value;
            // One lock runs all calls one at a time across connections. Each call rereads and
            // rewrites whole JSON files, without the transactions SQL Server has.
            lock (tablesLock)
            {
                switch (name.ToLowerInvariant())
                {
                    case "sp_tpa_insertservicelog":
                        {
                            JsonArray log = Table("ServiceLog");
                            int id = log.Select(r => (int)r["Id"]).DefaultIfEmpty(0).Max() + 1;
                            log.Add(new JsonObject { ["Id"] = id, ["RequestUri"] = (string)named["@RequestUri"], ["RequestMessage"] = (string)named["@RequestMessage"], ["ResMessage"] = null });
                            Save("ServiceLog", log);
                            answer.Result(new[] { "Id" }, new List<JsonNode[]> { new JsonNode[] { id } });
                            break;
                        }
                    case "sp_updatelogs":
                        {
                            JsonArray log = Table("ServiceLog");
                            var rows = log.Where(r => (long)r["Id"] == Convert.ToInt64(named["@Id"])).ToList();
                            rows.ForEach(r => r["ResMessage"] = (string)named["@ResMessage"]);
                            Save("ServiceLog", log);
                            answer.Done(0x10, rows.Count);
                            break;
                        }
                    case "sp_getlettercode":
                        {
                            var rows = Table("LetterCode").Where(r => Matches(r["cover"], named["@cover"]));
                            answer.Result(new[] { "LetterCode" }, rows.Select(r => new[] { r["LetterCode"]?.DeepClone() }).ToList());
                            break;
                        }
                    case "sp_executesql":
                        Select((string)parameters[0].Value, named, answer);
                        break;
                    default:
                        throw new NotSupportedException("the procedure " + name);
                }
            }
        }

        private static readonly Regex SelectForm = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+\*\s+FROM\s+(?:\[?\w+\]?\.)*\[?(\w+)\]?\s+WHERE\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\[?(\w+)\]?\s*(=|LIKE)\s*(?:'((?:[^']|'')*)'|(@\w+))$", RegexOptions.IgnoreCase);

        // SELECT TOP n * FROM [db].[schema].[table] WHERE column = 'text' AND column LIKE @param
        private void Select(string statement, Dictionary<string, object> parameters, Tokens answer)
        {
            Match select = SelectForm.Match(statement);
            if (!select.Success)
                throw new NotSupportedException("the statement " + statement);
            JsonArray table = Table(select.Groups[2].Value);
            IEnumerable<JsonNode> rows = table;
            foreach (string part in Regex.Split(select.Groups[3].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match condition = Condition.Match(part.Trim());
                if (!condition.Success)
                    throw new NotSupportedException("the condition " + part);
                string column = condition.Groups[1].Value;
                string value = condition.Groups[3].Success ? condition.Groups[3].Value.Replace("''", "'") : parameters[condition.Groups[4].Value]?.ToString();
                rows = rows.Where(r => Matches(r[column], value, condition.Groups[2].Value.ToUpperInvariant() == "LIKE")).ToList();
            }
            // Columns come from the first row stored in the table's file, not from a schema. A
            // table with no rows gives a result with no columns, and keys missing from that first
            // row are never returned.
            string[] columns = table.Count > 0 ? table[0].AsObject().Select(p => p.Key).ToArray() : new string[0];
            answer.Result(columns, rows.Take(int.Parse(select.Groups[1].Value)).Select(r => columns.Select(c => r[c]?.DeepClone()).ToArray()).ToList());
        }

        // Compares as SQL Server's case-insensitive collation does; LIKE takes % and _.
        private static bool Matches(JsonNode cell, object value, bool like = false)
        {
            if (cell == null || value == null)
                return false;
            string text = cell.GetValueKind() == JsonValueKind.String ? (string)cell : cell.ToJsonString();
            if (!like)
                return string.Equals(text, value.ToString(), StringComparison.OrdinalIgnoreCase);
            // Square brackets and ESCAPE are not LIKE syntax here: Regex.Escape makes "[" literal,
            // while SQL Server reads [a-c] as a set of characters.
            string pattern = "^" + Regex.Escape(value.ToString()).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private JsonArray Table(string name)
        {
            string file = Path.Combine(folder, name + ".json");
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsArray() : new JsonArray();
        }

        private void Save(string name, JsonArray rows)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".json"), rows.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        // An RPC request: ALL_HEADERS, the procedure's name (or 0xFFFF and its id), option flags, then the parameters.
        private class RpcReader
        {
            private readonly BinaryReader reader;

            public RpcReader(byte[] message)
            {
                reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                reader.BaseStream.Position = reader.ReadInt32();
            }

            public (string, List<(string, object)>) Read()
            {
                ushort nameLength = reader.ReadUInt16();
                string name = nameLength != 0xFFFF ? Text(nameLength * 2)
                    : reader.ReadUInt16() is var id && id == 10 ? "sp_executesql" : throw new NotSupportedException($"the procedure id {id}");
                reader.ReadUInt16();
                var parameters = new List<(string, object)>();
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string parameter = Text(reader.ReadByte() * 2);
                    // The parameter's status byte is skipped, so output parameters are read as
                    // inputs. No RETURNVALUE tokens are sent back for them as SQL Server would
                    // send.
                    reader.ReadByte();
                    parameters.Add((parameter, Value(reader.ReadByte())));
                }
                return (name, parameters);
            }

            private object Value(byte type)
            {
                if (type == 0x26) // INTN
                {
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    return length == 0 ? null : length == 4 ? reader.ReadInt32() : length == 8 ? reader.ReadInt64() : throw new NotSupportedException($"an integer of {length} bytes");
                }
                if (type != 0xE7) // NVARCHAR
                    throw new NotSupportedException($"the parameter type 0x{type:X2}");
                ushort maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    ushort length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : Text(length);
                }
                // nvarchar(max): the total length, then chunks each led by its length, ended by an empty one.
                if (reader.ReadUInt64() == ulong.MaxValue)
                    return null;
                var text = new MemoryStream();
                for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                    text.Write(reader.ReadBytes((int)chunk));
                return Encoding.Unicode.GetString(text.ToArray());
            }

            private string Text(int bytes) => Encoding.Unicode.GetString(reader.ReadBytes(bytes));
        }

        // The tokens of a tabular result.
        private class Tokens
        {
            private readonly MemoryStream stream = new MemoryStream();
            private readonly BinaryWriter writer;

            public Tokens()
            {
                writer = new BinaryWriter(stream, Encoding.Unicode);
            }

            public static void BVarChar(BinaryWriter w, string text)
            {
                w.Write((byte)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
            }

            public void Bytes(params byte[] bytes) => writer.Write(bytes);

            public void Token(byte token, Action<BinaryWriter> body)
            {
                var content = new MemoryStream();
                body(new BinaryWriter(content, Encoding.Unicode));
                writer.Write(token);
                writer.Write((ushort)content.Length);
                writer.Write(content.ToArray());
            }

            public void EnvChange(byte type, Action<BinaryWriter> values) => Token(0xE3, w => { w.Write(type); values(w); });

            public void Done(ushort status, long count)
            {
                writer.Write((byte)0xFD);
                writer.Write(status);
                writer.Write((ushort)0);
                writer.Write(count);
            }

            public void Error(string message)
            {
                Token(0xAA, w =>
                {
                    // Every error carries number 50000, state 1 and severity 16, whatever went
                    // wrong, where SQL Server sends the number and severity of the actual error.
                    w.Write(50000);
                    w.Write((byte)1);
                    w.Write((byte)16);
                    w.Write((ushort)message.Length);
                    w.Write(Encoding.Unicode.GetBytes(message));
                    BVarChar(w, "localhost");
                    BVarChar(w, "");
                    w.Write(1);
                });
                Done(0x02, 0);
            }

            // COLMETADATA, a ROW for each row and DONE. A column whose first value is a number is an int,
            // any other an nvarchar(max).
            public void Result(string[] columns, List<JsonNode[]> rows)
            {
                bool[] isInt = columns.Select((c, i) => rows.Select(r => r[i]).FirstOrDefault(v => v != null)?.GetValueKind() == JsonValueKind.Number).ToArray();
                writer.Write((byte)0x81);
                writer.Write((ushort)columns.Length);
                for (int i = 0; i < columns.Length; i++)
                {
                    writer.Write(0);
                    writer.Write((ushort)0x0001);
                    if (isInt[i])
                        writer.Write(new byte[] { 0x26, 4 });
                    else
                    {
                        writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                        writer.Write(Collation);
                    }
                    BVarChar(writer, columns[i]);
                }
                foreach (JsonNode[] row in rows)
                {
                    writer.Write((byte)0xD1);
                    for (int i = 0; i < columns.Length; i++)
                    {
                        if (isInt[i])
                        {
                            writer.Write((byte)(row[i] == null ? 0 : 4));
                            if (row[i] != null)
                                writer.Write((int)row[i]);
                        }
                        else if (row[i] == null)
                            writer.Write(ulong.MaxValue);
                        else
                        {
                            byte[] text = Encoding.Unicode.GetBytes(row[i].GetValueKind() == JsonValueKind.String ? (string)row[i] : row[i].ToJsonString());
                            writer.Write((ulong)text.Length);
                            if (text.Length > 0)
                            {
                                writer.Write(text.Length);
                                writer.Write(text);
                            }
                            writer.Write(0);
                        }
                    }
                }
                Done(0x10, rows.Count);
            }

            public byte[] ToArray() => stream.ToArray();
        }
    }
}
