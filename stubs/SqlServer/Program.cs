// STAND-IN for Microsoft SQL Server, part 1 of 2: a small TDS server (written from the MS-TDS spec) that
// takes SqlClient's logins, SQL batches and sp_executesql calls and hands them on to PostgreSQL, which holds
// the GP tables (one schema per GP database) and does all the query work. Each TDS login opens a PostgreSQL
// connection as that login. Settings: the port (first argument or TDS_PORT, default 1433) and PostgreSQL's
// PG_HOST, PG_PORT and PG_DATABASE. Listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using Npgsql;

namespace Zalvario.Stubs.SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("TDS_PORT") ?? "1433");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    public class TdsSession
    {
        private const int PacketSize = 4096;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private NpgsqlConnection _pg;

        public TdsSession(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out var type, out var message))
                {
                    // Only prelogin, login, SQL batch and RPC messages get an answer here; any
                    // other type, an attention included, is read and ignored, whereas SQL Server
                    // acknowledges an attention with a DONE token.
                    if (type == 0x12) Send(PreloginResponse());
                    else if (type == 0x10 && !Login(message)) break;
                    else if (type == 0x01) Execute(Encoding.Unicode.GetString(message, SkipAllHeaders(message), message.Length - SkipAllHeaders(message)), new Dictionary<string, object>(), false);
                    else if (type == 0x03) Rpc(message);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _pg?.Dispose();
                _client.Close();
            }
        }

        private bool ReadMessage(out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            type = 0;
            message = null;
            byte status;
            do
            {
                var header = new byte[8];
                if (!ReadExactly(header)) return false;
                type = header[0];
                status = header[1];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(payload)) return false;
                body.Write(payload, 0, payload.Length);
            } while ((status & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        private void Send(byte[] tokens)
        {
            byte packetId = 1;
            for (int offset = 0; offset < tokens.Length || offset == 0; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, tokens.Length - offset);
                var last = offset + length >= tokens.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(tokens, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        private static byte[] PreloginResponse()
        {
            // options VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, THREADID, MARS; then their data
            var options = new (byte token, byte[] data)[]
            {
                (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }),
                (0x03, new byte[0]), (0x04, new byte[] { 0 })
            };
            var ms = new MemoryStream();
            var offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                ms.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length }, 0, 5);
                offset += data.Length;
            }
            ms.WriteByte(0xFF);
            foreach (var (_, data) in options) ms.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        private static string LoginString(byte[] login, int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2) * 2;
            var bytes = new byte[length];
            Array.Copy(login, offset, bytes, 0, length);
            if (password)
                for (int i = 0; i < length; i++)
                {
                    var b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
                }
            return Encoding.Unicode.GetString(bytes);
        }

        private bool Login(byte[] login)
        {
            var user = LoginString(login, 40);
            var database = LoginString(login, 68);
            // A login that names no database gets DYNAMICS here, while SQL Server uses the login's
            // own default database.
            if (database == "") database = "DYNAMICS";
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = Environment.GetEnvironmentVariable("PG_HOST") ?? "127.0.0.1",
                Port = int.Parse(Environment.GetEnvironmentVariable("PG_PORT") ?? "5432"),
                Database = Environment.GetEnvironmentVariable("PG_DATABASE") ?? "gp",
                Username = user,
                Password = LoginString(login, 44, true),
                SearchPath = database.ToLowerInvariant() + ",public"
            };
            var w = new TokenWriter();
            try
            {
                _pg = new NpgsqlConnection(builder.ConnectionString);
                _pg.Open();
            }
            catch (Exception)
            {
                w.Error(18456, 14, "Login failed for user '" + user + "'.");
                w.Done(0xFD, 0x0002, 0, 0);
                Send(w.ToArray());
                return false;
            }
            w.EnvChange(1, database, "master");
            w.EnvChangeBytes(7, TokenWriter.Collation);
            w.EnvChange(2, "us_english", "");
            w.LoginAck();
            // The packet size is always 4096 here, whatever size the login asked for, while SQL
            // Server takes the client's requested size within its limits.
            w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            w.Done(0xFD, 0, 0, 0);
            Send(w.ToArray());
            return true;
        }

        private static int SkipAllHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private void Rpc(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = SkipAllHeaders(message);
            var nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF) r.ReadUInt16();
            else r.ReadBytes(nameLength * 2);
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name.TrimStart('@'), ReadValue(r)));
            }
            // sp_executesql: the statement, the parameters' declaration, then the parameters
            var parameters = values.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // Every RPC is treated as sp_executesql: the procedure name or id is skipped and the
            // first parameter runs as the statement, whereas SQL Server runs whichever procedure
            // the call names.
            Execute((string)values[0].Value, parameters, true);
        }

        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                {
                    r.ReadByte();
                    var length = r.ReadByte();
                    return length == 0 ? DBNull.Value : (object)r.ReadInt32();
                }
                case 0x6F: // DATETIMN
                {
                    r.ReadByte();
                    var length = r.ReadByte();
                    if (length == 0) return DBNull.Value;
                    var days = r.ReadInt32();
                    var ticks = r.ReadUInt32();
                    return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
                }
                case 0xE7: // NVARCHAR, (max) as PLP
                {
                    var maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        var length = r.ReadUInt16();
                        return length == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    var text = new MemoryStream();
                    for (uint chunk; (chunk = r.ReadUInt32()) != 0;) text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                }
                case 0x63: // NTEXT
                {
                    r.ReadUInt32();
                    r.ReadBytes(5);
                    var length = r.ReadInt32();
                    return length == -1 ? DBNull.Value : (object)Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                default:
                    // Parameters of any other TDS type are refused here, unlike SQL Server, which
                    // accepts every type it defines.
                    throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
            }
        }

        private void Execute(string tsql, Dictionary<string, object> parameters, bool rpc)
        {
            var w = new TokenWriter();
            try
            {
                var rewritten = TsqlRewriter.Rewrite(tsql);
                foreach (var set in rewritten.Sets)
                    using (var command = Command(set.Value, parameters))
                        parameters[set.Key] = command.ExecuteScalar() ?? DBNull.Value;
                using (var command = Command(rewritten.Query, parameters))
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    if (reader.FieldCount > 0)
                    {
                        var columns = Enumerable.Range(0, reader.FieldCount)
                            .Select(i => new Column(reader.GetName(i), reader.GetFieldType(i), rows.Select(row => row[i]), rewritten.Aliases)).ToList();
                        w.ColMetadata(columns);
                        foreach (var row in rows) w.Row(columns, row);
                    }
                    if (rpc)
                    {
                        w.Done(0xFF, 0x0011, 0xC1, rows.Count);
                        w.ReturnStatus();
                        w.Done(0xFE, 0, 0xE0, 0);
                    }
                    else w.Done(0xFD, (ushort)(reader.FieldCount > 0 ? 0x0010 : 0), 0xC1, rows.Count);
                }
            }
            catch (Exception e)
            {
                // Every failure is reported as error 50000 with severity 16, unlike SQL Server,
                // which gives each error its own number and severity.
                w.Error(50000, 16, e is PostgresException p ? p.MessageText : e.Message);
                w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
            }
            Send(w.ToArray());
        }

        private NpgsqlCommand Command(string sql, Dictionary<string, object> parameters)
        {
            var command = new NpgsqlCommand(sql, _pg);
            foreach (var p in parameters) command.Parameters.AddWithValue(p.Key, p.Value);
            return command;
        }
    }

    public class Column
    {
        public string Name;
        public Type Type;
        public byte Scale;

        public Column(string name, Type type, IEnumerable<object> values, Dictionary<string, string> aliases)
        {
            Name = aliases.TryGetValue(name, out var spelling) ? spelling : name;
            Type = type;
            // The decimal scale comes from the largest scale among the returned values, or 0 when
            // there are none, and ColMetadata pairs it with precision 38. SQL Server sends the
            // column's declared precision and scale instead.
            if (type == typeof(decimal))
                Scale = values.OfType<decimal>().Select(v => (byte)((decimal.GetBits(v)[3] >> 16) & 0xFF)).DefaultIfEmpty((byte)0).Max();
        }
    }

    // Writes TDS response tokens (little-endian)
    public class TokenWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;

        public TokenWriter()
        {
            _w = new BinaryWriter(_ms);
        }

        public byte[] ToArray() => _ms.ToArray();

        private static byte[] BVarchar(string s)
        {
            var bytes = Encoding.Unicode.GetBytes(s);
            return new[] { (byte)s.Length }.Concat(bytes).ToArray();
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            EnvChangeBytes(type, BVarchar(newValue).Concat(BVarchar(oldValue)).ToArray(), true);
        }

        public void EnvChangeBytes(byte type, byte[] value, bool raw = false)
        {
            var data = raw ? value : new[] { (byte)value.Length }.Concat(value).Concat(new byte[] { 0 }).ToArray();
            _w.Write((byte)0xE3);
            _w.Write((ushort)(data.Length + 1));
            _w.Write(type);
            _w.Write(data);
        }

        public void LoginAck()
        {
            var name = BVarchar("Microsoft SQL Server");
            _w.Write((byte)0xAD);
            _w.Write((ushort)(1 + 4 + name.Length + 4));
            _w.Write((byte)1);
            _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            _w.Write(name);
            _w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void Error(int number, byte severity, string message)
        {
            var server = BVarchar("SqlServerStandIn");
            var text = Encoding.Unicode.GetBytes(message);
            _w.Write((byte)0xAA);
            _w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            _w.Write(number);
            _w.Write((byte)1);
            _w.Write(severity);
            _w.Write((ushort)message.Length);
            _w.Write(text);
            _w.Write(server);
            _w.Write((byte)0);
            _w.Write(1);
        }

        public void Done(byte token, ushort status, ushort command, long rows)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write(command);
            _w.Write(rows);
        }

        public void ReturnStatus()
        {
            _w.Write((byte)0x79);
            _w.Write(0);
        }

        public void ColMetadata(List<Column> columns)
        {
            _w.Write((byte)0x81);
            _w.Write((ushort)columns.Count);
            foreach (var c in columns)
            {
                _w.Write(0u);
                _w.Write((ushort)0x0001); // nullable
                // Only INTN, DECIMAL(38,s), DATETIMN and NVARCHAR(4000) are described here. Long
                // values go out as 4-byte ints, and every other type, booleans included, goes out
                // as text. SQL Server instead describes each column by its declared type, for
                // example bigint as an 8-byte INTN and bit as BIT.
                if (c.Type == typeof(short)) _w.Write(new byte[] { 0x26, 2 });
                else if (c.Type == typeof(int) || c.Type == typeof(long)) _w.Write(new byte[] { 0x26, 4 });
                else if (c.Type == typeof(decimal)) _w.Write(new byte[] { 0x6A, 17, 38, c.Scale });
                else if (c.Type == typeof(DateTime)) _w.Write(new byte[] { 0x6F, 8 });
                else
                {
                    _w.Write((byte)0xE7);
                    _w.Write((ushort)8000);
                    _w.Write(Collation);
                }
                _w.Write(BVarchar(c.Name));
            }
        }

        public void Row(List<Column> columns, object[] row)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                var v = row[i];
                if (c.Type == typeof(short)) WriteN(v, () => _w.Write(Convert.ToInt16(v)), 2);
                else if (c.Type == typeof(int) || c.Type == typeof(long)) WriteN(v, () => _w.Write(Convert.ToInt32(v)), 4);
                else if (c.Type == typeof(decimal)) WriteN(v, () => WriteDecimal((decimal)v, c.Scale), 17);
                else if (c.Type == typeof(DateTime)) WriteN(v, () => WriteDateTime((DateTime)v), 8);
                else if (v is DBNull) _w.Write((ushort)0xFFFF);
                else
                {
                    var bytes = Encoding.Unicode.GetBytes(Convert.ToString(v));
                    _w.Write((ushort)Math.Min(bytes.Length, 8000));
                    _w.Write(bytes, 0, Math.Min(bytes.Length, 8000));
                }
            }
        }

        private void WriteN(object v, Action write, byte length)
        {
            if (v is DBNull)
            {
                _w.Write((byte)0);
                return;
            }
            _w.Write(length);
            write();
        }

        private void WriteDecimal(decimal v, byte scale)
        {
            var bits = decimal.GetBits(Math.Round(v, scale));
            var mantissa = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
            mantissa *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
            _w.Write((byte)(bits[3] < 0 ? 0 : 1));
            var bytes = new byte[16];
            var magnitude = mantissa.ToByteArray();
            Array.Copy(magnitude, bytes, Math.Min(16, magnitude.Length));
            _w.Write(bytes);
        }

        private void WriteDateTime(DateTime v)
        {
            _w.Write((v.Date - new DateTime(1900, 1, 1)).Days);
            _w.Write((uint)Math.Round(v.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
        }
    }
}
