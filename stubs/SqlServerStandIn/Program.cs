/*
 * STAND-IN FOR SQL SERVER, not a database engine. SQL Server can't be had on these machines, so
 * this small TDS 7.4 listener lets SQLTempo's own code run unchanged through the real
 * Microsoft.Data.SqlClient. It answers each batch from the first entry of its instance file whose
 * match text occurs in the batch, else the few queries whose values it can compute itself (SELECT 1,
 * version, current time, time zone, uptime, the user-database list); any other batch gets a TDS
 * error of class 16, as a real server gives for a view it lacks.
 * Usage: SqlServerStandIn PORT INSTANCE.json CERT.pem KEY.pem
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    internal class Program
    {
        // tempdb's create_date: the uptime is counted from the stand-in's own start.
        static readonly DateTime StartTime = DateTime.Now;
        static JsonElement Instance;
        static X509Certificate2 Certificate;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Instance = JsonDocument.Parse(File.ReadAllText(args[1])).RootElement;
            Certificate = X509Certificate2.CreateFromPemFile(args[2], args[3]);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SqlServerStandIn {Text("version")} listening on 127.0.0.1:{port}");
            // Each connection is served on its own, since the client keeps several pooled
            // connections open at once.
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        static string Text(string name) => Instance.GetProperty(name).GetString();

        /// <summary>
        /// One connection: PRELOGIN (with TLS where the client asks for it), LOGIN7, then SQL
        /// batches until the client closes the socket.
        /// </summary>
        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    string database = "master";
                    while (true)
                    {
                        var (type, body) = ReadMessage(stream);
                        switch (type)
                        {
                            case 0x12: // PRELOGIN
                                bool encrypt = PreloginEncryption(body) is 0x01 or 0x03;
                                WriteMessage(stream, PreloginReply(encrypt));
                                if (encrypt)
                                {
                                    var wrapper = new PreloginTlsStream(stream);
                                    var tls = new SslStream(wrapper);
                                    // TLS 1.2, as for TDS 7.x: a TLS 1.3 server sends its session tickets after
                                    // the client has left the PRELOGIN wrapping.
                                    tls.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                                    wrapper.HandshakeDone = true;
                                    stream = tls;
                                }
                                break;
                            case 0x10: // LOGIN7: the database pair is at 68-71; the SSPI token is accepted unchecked.
                                int offset = BitConverter.ToUInt16(body, 68), length = BitConverter.ToUInt16(body, 70);
                                if (length > 0) database = Encoding.Unicode.GetString(body, offset, length * 2);
                                WriteMessage(stream, Concat(LoginAck(), Done(0x0000, 0)));
                                break;
                            case 0x01: // SQL batch: ALL_HEADERS first, whose first 4 bytes are its own length.
                                int headers = BitConverter.ToInt32(body, 0);
                                WriteMessage(stream, Answer(Encoding.Unicode.GetString(body, headers, body.Length - headers), database));
                                break;
                            default:
                                WriteMessage(stream, Concat(Error(40000, $"Message type 0x{type:X2} is not served by the stand-in."), Done(0x0002, 0)));
                                break;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
            {
                // The client closed the connection.
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Connection ended: {ex}");
            }
        }

        /// <summary>
        /// Reads packets up to the one marked last (status 0x01) and joins their bodies.
        /// </summary>
        static (byte type, byte[] body) ReadMessage(Stream stream)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(data);
                body.Write(data);
            } while ((header[1] & 0x01) == 0);
            return (header[0], body.ToArray());
        }

        /// <summary>
        /// Sends a reply (type 0x04, or PRELOGIN 0x12 for the TLS handshake) in packets of at most
        /// 4096 bytes, the last one marked with status 0x01.
        /// </summary>
        static void WriteMessage(Stream stream, byte[] body, byte type = 0x04)
        {
            const int Payload = 4096 - 8;
            int packetId = 1, sent = 0;
            do
            {
                int size = Math.Min(Payload, body.Length - sent);
                bool last = sent + size == body.Length;
                var packet = new byte[size + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = (byte)packetId++;
                Array.Copy(body, sent, packet, 8, size);
                stream.Write(packet);
                sent += size;
            } while (sent < body.Length);
            stream.Flush();
        }

        /// <summary>
        /// The client's ENCRYPTION option (token 0x01) from the PRELOGIN option table.
        /// </summary>
        static byte PreloginEncryption(byte[] body)
        {
            for (int i = 0; body[i] != 0xFF; i += 5)
            {
                if (body[i] == 0x01) return body[(body[i + 1] << 8) | body[i + 2]];
            }
            return 0x02;
        }

        /// <summary>
        /// VERSION, ENCRYPTION (0x01 ON, or 0x02 NOT_SUP so that no TLS follows), INSTOPT,
        /// THREADID (empty) and MARS.
        /// </summary>
        static byte[] PreloginReply(bool encrypt)
        {
            byte[] version = Version();
            byte[][] data = { new byte[] { version[0], version[1], version[2], version[3], 0, 0 }, new byte[] { (byte)(encrypt ? 0x01 : 0x02) }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var table = new MemoryStream();
            var values = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int token = 0; token < data.Length; token++)
            {
                table.Write(new byte[] { (byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)data[token].Length });
                values.Write(data[token]);
                offset += data[token].Length;
            }
            table.WriteByte(0xFF);
            return Concat(table.ToArray(), values.ToArray());
        }

        /// <summary>
        /// The instance's version as major, minor and the build number's two bytes.
        /// </summary>
        static byte[] Version()
        {
            string[] parts = Text("version").Split('.');
            int build = int.Parse(parts[2]);
            return new byte[] { byte.Parse(parts[0]), byte.Parse(parts[1]), (byte)(build >> 8), (byte)build };
        }

        static byte[] LoginAck()
        {
            var token = new BinaryWriter(new MemoryStream());
            token.Write((byte)0x01);
            token.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(token, "SqlServerStandIn");
            token.Write(Version());
            return Token(0xAD, token);
        }

        static byte[] Error(int number, string message)
        {
            var token = new BinaryWriter(new MemoryStream());
            token.Write(number);
            token.Write((byte)1);
            token.Write((byte)16);
            token.Write((ushort)message.Length);
            token.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(token, Environment.MachineName);
            WriteBVarChar(token, "");
            token.Write(1);
            return Token(0xAA, token);
        }

        static byte[] Done(ushort status, long rowCount)
        {
            var token = new BinaryWriter(new MemoryStream());
            token.Write((byte)0xFD);
            token.Write(status);
            token.Write((ushort)0xC1);
            token.Write(rowCount);
            return ((MemoryStream)token.BaseStream).ToArray();
        }

        /// <summary>
        /// COLMETADATA with every column as nullable NVARCHAR, a ROW per row, then DONE with the
        /// row count.
        /// </summary>
        static byte[] ResultSet(string[] columns, List<string[]> rows)
        {
            var tokens = new BinaryWriter(new MemoryStream());
            tokens.Write((byte)0x81);
            tokens.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                tokens.Write(0u);
                tokens.Write((ushort)0x0001);
                tokens.Write((byte)0xE7);
                tokens.Write((ushort)8000);
                tokens.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                WriteBVarChar(tokens, column);
            }
            foreach (string[] row in rows)
            {
                tokens.Write((byte)0xD1);
                foreach (string value in row)
                {
                    byte[] bytes = value == null ? null : Encoding.Unicode.GetBytes(value);
                    tokens.Write((ushort)(bytes?.Length ?? 0xFFFF));
                    if (bytes != null) tokens.Write(bytes);
                }
            }
            return Concat(((MemoryStream)tokens.BaseStream).ToArray(), Done(0x0010, rows.Count));
        }

        static byte[] Single(string column, string value) => ResultSet(new[] { column }, new List<string[]> { new[] { value } });

        /// <summary>
        /// The reply to one SQL batch, from the instance's own state or its instance file.
        /// </summary>
        static byte[] Answer(string batch, string database)
        {
            // An entry comes first, so an instance file can also replace a computed answer.
            foreach (JsonElement entry in Instance.GetProperty("entries").EnumerateArray())
            {
                if (!batch.Contains(entry.GetProperty("match").GetString(), StringComparison.OrdinalIgnoreCase)) continue;
                if (entry.TryGetProperty("database", out JsonElement entryDatabase)
                    && !string.Equals(entryDatabase.GetString(), database, StringComparison.OrdinalIgnoreCase)) continue;

                var columns = new List<string>();
                foreach (JsonElement column in entry.GetProperty("columns").EnumerateArray()) columns.Add(column.GetString());
                var rows = new List<string[]>();
                foreach (JsonElement row in entry.GetProperty("rows").EnumerateArray())
                {
                    var values = new List<string>();
                    foreach (JsonElement value in row.EnumerateArray()) values.Add(value.ValueKind == JsonValueKind.Null ? null : value.ToString());
                    rows.Add(values.ToArray());
                }
                return ResultSet(columns.ToArray(), rows);
            }

            if (batch.Trim().TrimEnd(';') == "SELECT 1") return Single("", "1");
            if (batch.Contains("SERVERPROPERTY('productversion')", StringComparison.OrdinalIgnoreCase))
                return Single("", $"{Text("version")} {Text("level")} {Text("edition")}");
            if (batch.Contains("SYSDATETIMEOFFSET()", StringComparison.OrdinalIgnoreCase))
                return Single("", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz"));
            if (batch.Contains("CURRENT_TIMEZONE()", StringComparison.OrdinalIgnoreCase))
                return Single("", TimeZoneInfo.Local.DisplayName);
            if (batch.Contains("NAME='tempdb'", StringComparison.OrdinalIgnoreCase))
            {
                int minutes = (int)(DateTime.Now - StartTime).TotalMinutes;
                string upTime = (minutes / 1440 > 0 ? $"{minutes / 1440} day(s), " : "")
                    + ((minutes % 1440) / 60 > 0 ? $"{(minutes % 1440) / 60} hour(s), " : "")
                    + $"{minutes % 60}min";
                return Single("UpTime", upTime);
            }
            if (batch.Contains("state_desc='ONLINE'", StringComparison.OrdinalIgnoreCase))
            {
                // The user databases, numbered from 5 up as database_id>4 implies.
                var rows = new List<string[]>();
                foreach (JsonElement db in Instance.GetProperty("databases").EnumerateArray())
                {
                    rows.Add(new[] { db.GetProperty("name").GetString(), (rows.Count + 5).ToString(), db.GetProperty("create_date").GetString() });
                }
                return ResultSet(new[] { "name", "database_id", "create_date" }, rows);
            }

            // No entry: the first object the batch reads from is named as missing.
            Match from = Regex.Match(batch, @"FROM\s+([\w.\[\]#]+)", RegexOptions.IgnoreCase);
            return Concat(Error(208, $"Invalid object name '{(from.Success ? from.Groups[1].Value : "?")}'."), Done(0x0002, 0));
        }

        static byte[] Token(byte type, BinaryWriter token)
        {
            byte[] data = ((MemoryStream)token.BaseStream).ToArray();
            return Concat(new byte[] { type, (byte)data.Length, (byte)(data.Length >> 8) }, data);
        }

        static void WriteBVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (byte[] part in parts) all.Write(part);
            return all.ToArray();
        }

        /// <summary>
        /// Carries the TLS handshake inside PRELOGIN packets both ways; once HandshakeDone is set
        /// the TLS records go over the socket directly.
        /// </summary>
        class PreloginTlsStream : Stream
        {
            readonly Stream inner;
            byte[] pending = new byte[0];
            int pendingOffset;
            public bool HandshakeDone;

            public PreloginTlsStream(Stream inner) { this.inner = inner; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (HandshakeDone) return inner.Read(buffer, offset, count);
                if (pendingOffset == pending.Length)
                {
                    pending = ReadMessage(inner).body;
                    pendingOffset = 0;
                }
                int size = Math.Min(count, pending.Length - pendingOffset);
                Array.Copy(pending, pendingOffset, buffer, offset, size);
                pendingOffset += size;
                return size;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (HandshakeDone) inner.Write(buffer, offset, count);
                else WriteMessage(inner, buffer[offset..(offset + count)], 0x12);
            }

            public override void Flush() => inner.Flush();
            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
