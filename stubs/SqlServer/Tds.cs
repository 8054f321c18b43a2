// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 for the agent's System.Data.SqlClient
// (Data Source 127.0.0.1,<port>), handing every statement on to SQLite (Mono.Data.Sqlite), one
// file per database in its data folder (<name>.db). The login runs in the clear (no encryption
// offered) and MARS is answered as off, so the client keeps to one request at a time. Supports
// SQL batches, sp_executesql RPCs with the parameter types SqlParameter sends, transactions
// through the transaction manager requests, and the T-SQL forms of Translator.cs.
// Usage: mono SqlServer.exe <port> <data folder> [edition, e.g. Express]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    public class SqlError : Exception
    {
        public int Number { get; }
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class ResultSet
    {
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>What one statement gave: a result set, or a row count (-1 for none).</summary>
    public class StatementResult
    {
        public ResultSet Set;
        public long Count = -1;
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var engine = new Engine(args[1], args.Length > 2 ? args[2] : "Developer");
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1," + args[0]);
            var spid = 51;
            while (true)
            {
                var client = listener.AcceptTcpClient();
                var session = new Session(client, engine, spid++);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    public class Session
    {
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Engine engine;
        private readonly int spid;
        private int packetSize = 4096;
        private byte packetId;
        private Database database;

        public Session(TcpClient client, Engine engine, int spid)
        {
            this.client = client;
            stream = client.GetStream();
            this.engine = engine;
            this.spid = spid;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var (type, status, message) = ReadMessage();
                    if (message == null) break;
                    if ((status & 0x08) != 0 || (status & 0x10) != 0) database?.Reset();
                    switch (type)
                    {
                        case 0x12: Send(PreLoginAnswer()); break;
                        case 0x10: Send(Login(message)); break;
                        case 0x01: Send(Batch(message)); break;
                        case 0x03: Send(Rpc(message)); break;
                        case 0x0E: Send(TransactionManager(message)); break;
                        case 0x06: Send(Done(0xFD, 0x0020, 0)); break;
                        default: Send(Failure(0xFD, new SqlError(4000, "Unsupported TDS message type " + type))); break;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                database?.Dispose();
                client.Close();
            }
        }

        private (byte, byte, byte[]) ReadMessage()
        {
            var body = new MemoryStream();
            byte type = 0, firstStatus = 0;
            var first = true;
            while (true)
            {
                var header = ReadExactly(8);
                if (header == null) return (0, 0, null);
                if (first) { type = header[0]; firstStatus = header[1]; first = false; }
                var length = (header[2] << 8) | header[3];
                var payload = ReadExactly(length - 8);
                if (payload == null) return (0, 0, null);
                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0) return (type, firstStatus, body.ToArray());
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private void Send(byte[] message)
        {
            var offset = 0;
            do
            {
                var chunk = Math.Min(packetSize - 8, message.Length - offset);
                var last = offset + chunk >= message.Length;
                var packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = ++packetId;
                Buffer.BlockCopy(message, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < message.Length);
            stream.Flush();
        }

        private static byte[] PreLoginAnswer()
        {
            // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT ok, THREADID empty, MARS off.
            var options = new (byte Token, byte[] Data)[]
            {
                (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 })
            };
            var w = new MemoryStream();
            var offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                w.WriteByte(option.Token);
                w.WriteByte((byte)(offset >> 8)); w.WriteByte((byte)offset);
                w.WriteByte((byte)(option.Data.Length >> 8)); w.WriteByte((byte)option.Data.Length);
                offset += option.Data.Length;
            }
            w.WriteByte(0xFF);
            foreach (var option in options) w.Write(option.Data, 0, option.Data.Length);
            return w.ToArray();
        }

        private static string LoginString(byte[] login, int at)
        {
            var offset = BitConverter.ToUInt16(login, at);
            var chars = BitConverter.ToUInt16(login, at + 2);
            return Encoding.Unicode.GetString(login, offset, chars * 2);
        }

        private byte[] Login(byte[] login)
        {
            // Neither the user name nor the password in the login record is checked, so any
            // credentials connect; SQL Server authenticates them and refuses a failed login with
            // error 18456.
            var requested = BitConverter.ToInt32(login, 8);
            var catalog = LoginString(login, 68);
            // An empty catalog always opens master here, whereas SQL Server falls back to the
            // login's own default database.
            if (catalog == "") catalog = "master";
            var w = new TokenWriter();
            try
            {
                database = engine.Open(catalog);
            }
            catch (SqlError)
            {
                w.Error(4060, 11, $"Cannot open database \"{catalog}\" requested by the login. The login failed.");
                w.Error(18456, 14, $"Login failed for user '{LoginString(login, 40)}'.");
                w.Done(0xFD, 0x0002, 0);
                return w.ToArray();
            }
            w.LoginAck();
            w.EnvChange(1, catalog, "master");
            w.EnvCollation();
            w.EnvChange(2, "us_english", "");
            if (requested >= 512 && requested <= 32767) packetSize = requested;
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0);
            return w.ToArray();
        }

        private static int SkipAllHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

        private byte[] Batch(byte[] message)
        {
            var start = SkipAllHeaders(message);
            var sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            return Run(sql, new Dictionary<string, object>(), false);
        }

        private byte[] Rpc(byte[] message)
        {
            var r = new TdsReader(message, SkipAllHeaders(message));
            var nameLength = r.UShort();
            // A procedure sent by name is never looked up. Its name is skipped and the call runs
            // as if it were sp_executesql, with the first parameter taken as the statement text.
            if (nameLength != 0xFFFF) r.Bytes(nameLength * 2);
            else if (r.UShort() != 10) return Failure(0xFE, new SqlError(2812, "Only sp_executesql is supported."));
            r.UShort();
            var values = new List<(string Name, object Value)>();
            while (!r.End)
            {
                var name = r.BVarChar();
                // The parameter status flags are read and dropped, so output parameters never get
                // a value back, unlike SQL Server, which returns them after the call.
                r.Byte();
                values.Add((name, r.TypedValue()));
            }
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The declaration string in the second parameter is skipped and never checked against
            // the values sent, as SQL Server does for sp_executesql.
            foreach (var value in values.Skip(2)) parameters[value.Name] = value.Value;
            return Run((string)values[0].Value, parameters, true);
        }

        private byte[] Run(string sql, Dictionary<string, object> parameters, bool rpc)
        {
            var w = new TokenWriter();
            var done = rpc ? 0xFF : 0xFD;
            try
            {
                var results = engine.Execute(database, sql, parameters);
                foreach (var result in results)
                {
                    if (result.Set != null) w.ResultSet(result.Set);
                    var count = result.Set?.Rows.Count ?? result.Count;
                    w.Done(done, (ushort)(0x0001 | (count >= 0 ? 0x0010 : 0)), count < 0 ? 0 : count, result.Set != null ? 0xC1 : 0);
                }
                if (rpc)
                {
                    w.ReturnStatus(0);
                    w.Done(0xFE, 0, 0);
                }
                else
                {
                    w.Done(0xFD, 0, 0);
                }
                return w.ToArray();
            }
            catch (Exception e)
            {
                return Failure(rpc ? 0xFE : 0xFD, e as SqlError ?? new SqlError(50000, e.Message));
            }
        }

        private static byte[] Failure(int doneToken, SqlError error)
        {
            var w = new TokenWriter();
            // Every error goes out with severity 16 and state 1 whatever its number, where SQL
            // Server gives each error its own severity and state.
            w.Error(error.Number, 16, error.Message);
            w.Done(doneToken, 0x0002, 0);
            return w.ToArray();
        }

        private byte[] TransactionManager(byte[] message)
        {
            var request = BitConverter.ToUInt16(message, SkipAllHeaders(message));
            var w = new TokenWriter();
            try
            {
                switch (request)
                {
                    // The transaction descriptor is always 1, and anything after the request type
                    // is ignored. Other requests, such as a save point, fail with error 4000,
                    // while SQL Server carries them out and gives each transaction its own
                    // descriptor.
                    case 5: database.Begin(); w.EnvTransaction(8, true); break;
                    case 7: database.Commit(); w.EnvTransaction(9, false); break;
                    case 8: database.Rollback(); w.EnvTransaction(10, false); break;
                    default: throw new SqlError(4000, "Unsupported transaction request " + request);
                }
            }
            catch (Exception e)
            {
                return Failure(0xFD, e as SqlError ?? new SqlError(50000, e.Message));
            }
            w.Done(0xFD, 0, 0);
            return w.ToArray();
        }

        private static byte[] Done(int token, ushort status, long count)
        {
            var w = new TokenWriter();
            w.Done(token, status, count);
            return w.ToArray();
        }
    }

    public class TdsReader
    {
        private readonly byte[] data;
        private int at;

        public TdsReader(byte[] data, int at)
        {
            this.data = data;
            this.at = at;
        }

        public bool End => at >= data.Length;
        public byte Byte() => data[at++];
        public ushort UShort() { var v = BitConverter.ToUInt16(data, at); at += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(data, at); at += 4; return v; }
        public ulong ULong() { var v = BitConverter.ToUInt64(data, at); at += 8; return v; }
        public byte[] Bytes(int count) { var v = new byte[count]; Buffer.BlockCopy(data, at, v, 0, count); at += count; return v; }
        public string BVarChar() => Encoding.Unicode.GetString(Bytes(Byte() * 2));

        private byte[] Plp()
        {
            var total = ULong();
            if (total == ulong.MaxValue) return null;
            var value = new MemoryStream();
            for (var chunk = Int(); chunk != 0; chunk = Int())
                value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }

        /// <summary>Reads a TYPE_INFO and the value after it, as an RPC parameter carries them.</summary>
        public object TypedValue()
        {
            var type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    var bytes = Bytes(length);
                    switch (type)
                    {
                        case 0x26: return length == 1 ? bytes[0] : length == 2 ? BitConverter.ToInt16(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                        case 0x68: return bytes[0] != 0;
                        case 0x6D: return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                        case 0x24: return new Guid(bytes).ToString();
                        default:
                            var days = BitConverter.ToInt32(bytes, 0);
                            var ticks = length == 8 ? BitConverter.ToUInt32(bytes, 4) * 10000000L / 300 : BitConverter.ToUInt16(bytes, 2) * 600000000L;
                            return new DateTime(1900, 1, 1).AddDays(days).AddTicks(ticks);
                    }
                }
                case 0x6A: case 0x6C:
                {
                    Byte(); Byte();
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    var sign = Byte();
                    var magnitude = Bytes(length - 1);
                    var value = 0m;
                    for (var i = magnitude.Length - 1; i >= 0; i--) value = value * 256 + magnitude[i];
                    for (var i = 0; i < scale; i++) value /= 10;
                    return sign == 1 ? value : -value;
                }
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    var max = UShort();
                    var text = type == 0xA7 || type == 0xAF || type == 0xE7 || type == 0xEF;
                    if (text) Bytes(5);
                    byte[] bytes;
                    if (max == 0xFFFF) bytes = Plp();
                    else
                    {
                        var length = UShort();
                        bytes = length == 0xFFFF ? null : Bytes(length);
                    }
                    if (bytes == null) return DBNull.Value;
                    if (type == 0xE7 || type == 0xEF) return Encoding.Unicode.GetString(bytes);
                    // varchar and text values are always decoded as code page 1252, whatever
                    // collation the client sent with them.
                    if (text) return Encoding.GetEncoding(1252).GetString(bytes);
                    return bytes;
                }
                case 0x63: case 0x23: case 0x22:
                {
                    Int();
                    if (type != 0x22) Bytes(5);
                    var length = Int();
                    if (length == -1) return DBNull.Value;
                    var bytes = Bytes(length);
                    return type == 0x63 ? Encoding.Unicode.GetString(bytes) : type == 0x23 ? Encoding.GetEncoding(1252).GetString(bytes) : (object)bytes;
                }
            }
            // Parameter types not handled above, such as date, time, datetime2 or money, fail
            // here, although SQL Server accepts them.
            throw new SqlError(8016, $"Unsupported parameter type 0x{type:X2}.");
        }
    }

    public class TokenWriter
    {
        private readonly MemoryStream w = new MemoryStream();

        public byte[] ToArray() => w.ToArray();
        private void Byte(int v) => w.WriteByte((byte)v);
        private void Raw(byte[] v) => w.Write(v, 0, v.Length);
        private void UShort(int v) => Raw(BitConverter.GetBytes((ushort)v));
        private void Int(int v) => Raw(BitConverter.GetBytes(v));
        private void Long(long v) => Raw(BitConverter.GetBytes(v));
        private void BVarChar(string v) { Byte(v.Length); Raw(Encoding.Unicode.GetBytes(v)); }
        private void UsVarChar(string v) { UShort(v.Length); Raw(Encoding.Unicode.GetBytes(v)); }
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private void Token(int token, Action<TokenWriter> body)
        {
            var inner = new TokenWriter();
            body(inner);
            var bytes = inner.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Raw(bytes);
        }

        public void LoginAck() => Token(0xAD, t =>
        {
            t.Byte(1);
            t.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            t.BVarChar("Microsoft SQL Server");
            t.Raw(new byte[] { 15, 0, 0x07, 0xD0 });
        });

        public void EnvChange(int type, string value, string old) => Token(0xE3, t => { t.Byte(type); t.BVarChar(value); t.BVarChar(old); });

        public void EnvCollation() => Token(0xE3, t => { t.Byte(7); t.Byte(5); t.Raw(Collation); t.Byte(0); });

        public void EnvTransaction(int type, bool begin) => Token(0xE3, t =>
        {
            t.Byte(type);
            var descriptor = BitConverter.GetBytes(1L);
            if (begin) { t.Byte(8); t.Raw(descriptor); t.Byte(0); }
            else { t.Byte(0); t.Byte(8); t.Raw(descriptor); }
        });

        public void Error(int number, int severity, string message) => Token(0xAA, t =>
        {
            t.Int(number);
            t.Byte(1);
            t.Byte(severity);
            t.UsVarChar(message);
            t.BVarChar("stand-in");
            t.BVarChar("");
            t.Int(1);
        });

        public void Done(int token, ushort status, long count, int command = 0)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        private enum Kind { Integer, Real, Text, Blob }

        public void ResultSet(ResultSet set)
        {
            var kinds = new Kind[set.Columns.Count];
            var max = new bool[set.Columns.Count];
            for (var c = 0; c < kinds.Length; c++)
            {
                var values = set.Rows.Select(r => r[c]).Where(v => v != null && v != DBNull.Value).ToList();
                var sample = values.FirstOrDefault();
                // Column types come from the first non-null value in each column, not from a
                // declared schema. Integers and bools go out as bigint, reals including decimal as
                // float, byte arrays as varbinary, and all else, including an all-null column, as
                // nvarchar. Every column is marked nullable, where SQL Server reports each
                // column's declared type and nullability.
                kinds[c] = sample is long || sample is int || sample is bool ? Kind.Integer : sample is double || sample is float || sample is decimal ? Kind.Real : sample is byte[] ? Kind.Blob : Kind.Text;
                max[c] = kinds[c] == Kind.Blob ? values.Any(v => ((byte[])v).Length > 8000) : kinds[c] == Kind.Text && values.Any(v => Convert.ToString(v).Length > 4000);
            }

            Byte(0x81);
            UShort(set.Columns.Count);
            for (var c = 0; c < kinds.Length; c++)
            {
                Int(0);
                UShort(0x0001);
                switch (kinds[c])
                {
                    case Kind.Integer: Byte(0x26); Byte(8); break;
                    case Kind.Real: Byte(0x6D); Byte(8); break;
                    case Kind.Text: Byte(0xE7); UShort(max[c] ? 0xFFFF : 8000); Raw(Collation); break;
                    case Kind.Blob: Byte(0xA5); UShort(max[c] ? 0xFFFF : 8000); break;
                }
                BVarChar(set.Columns[c]);
            }

            foreach (var row in set.Rows)
            {
                Byte(0xD1);
                for (var c = 0; c < kinds.Length; c++)
                {
                    var value = row[c];
                    var isNull = value == null || value == DBNull.Value;
                    switch (kinds[c])
                    {
                        case Kind.Integer:
                            if (isNull) Byte(0); else { Byte(8); Long(Convert.ToInt64(value)); }
                            break;
                        case Kind.Real:
                            if (isNull) Byte(0); else { Byte(8); Raw(BitConverter.GetBytes(Convert.ToDouble(value))); }
                            break;
                        default:
                            var bytes = isNull ? null : kinds[c] == Kind.Blob ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value));
                            if (max[c])
                            {
                                if (bytes == null) { Long(-1); break; }
                                Long(bytes.Length);
                                if (bytes.Length > 0) { Int(bytes.Length); Raw(bytes); }
                                Int(0);
                            }
                            else if (bytes == null) UShort(0xFFFF);
                            else { UShort(bytes.Length); Raw(bytes); }
                            break;
                    }
                }
            }
        }
    }
}
