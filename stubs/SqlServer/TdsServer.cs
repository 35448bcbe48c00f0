// A stand-in for SQL Server, for this library's tests and example only; no SQL Server can run
// here. It speaks the part of TDS that System.Data.SqlClient 4.8.6 uses on 127.0.0.1 (no
// encryption, one login) and hands every statement to an in-memory SQLite database
// (Database.cs), which does the real work.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly string databaseName, user, password;
        readonly Database database = new Database();

        public TdsServer(string databaseName, string user, string password)
        {
            this.databaseName = databaseName;
            this.user = user;
            this.password = password;
        }

        // dotnet run -- <port> <database> <user> <password> [script.sql ...]
        public static void Main(string[] args)
        {
            var server = new TdsServer(args[1], args[2], args[3]);
            foreach (string script in args.Skip(4))
            {
                server.RunScript(script);
            }
            Console.WriteLine("Listening on 127.0.0.1:{0}", server.Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Runs a script whose batches are split on lines that are just GO.</summary>
        public void RunScript(string path)
        {
            string script = Regex.Replace(File.ReadAllText(path), @"^\s*--.*$", "", RegexOptions.Multiline);
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    database.Execute(batch.Trim(), new Reply(), false, false);
                }
            }
        }

        /// <summary>Listens on 127.0.0.1 (port 0: a free port) and returns the port.</summary>
        public int Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    var reply = new Reply();
                    bool loggedIn = true;
                    switch (type)
                    {
                        // Only the ENCRYPTION option goes back, where SQL Server also returns its
                        // version and other options.
                        case 0x12: // PRELOGIN: the one option ENCRYPTION = not supported
                            reply.Writer.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                            break;
                        case 0x10:
                            loggedIn = Login(message, reply);
                            break;
                        case 0x01:
                            Batch(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), reply);
                            break;
                        case 0x03:
                            Rpc(message, reply);
                            break;
                    }
                    reply.Send(stream);
                    if (!loggedIn)
                    {
                        return;
                    }
                }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    return null;
                }
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, payload))
                {
                    return null;
                }
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0); // status 0x01 ends the message; 0x08 (reset) is ignored
            return message.ToArray();
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            return stream.ReadAtLeast(buffer, buffer.Length, false) == buffer.Length;
        }

        bool Login(byte[] message, Reply reply)
        {
            string Field(int at, Func<byte, byte> decode = null)
            {
                int offset = BitConverter.ToUInt16(message, at), length = BitConverter.ToUInt16(message, at + 2) * 2;
                byte[] bytes = message.Skip(offset).Take(length).Select(decode ?? (b => b)).ToArray();
                return Encoding.Unicode.GetString(bytes);
            }
            string loginUser = Field(40), loginDatabase = Field(68);
            string loginPassword = Field(44, b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4));

            // One login only, checked against the constructor's user and password.
            if (loginUser != user || loginPassword != password)
            {
                reply.Error(18456, 14, String.Format("Login failed for user '{0}'.", loginUser));
            }
            else if (loginDatabase.Length > 0 && !loginDatabase.Equals(databaseName, StringComparison.OrdinalIgnoreCase))
            {
                reply.Error(4060, 11, String.Format("Cannot open database \"{0}\" requested by the login. The login failed.", loginDatabase));
                reply.Error(18456, 14, String.Format("Login failed for user '{0}'.", loginUser));
            }
            else
            {
                // Only the collation is reported; SQL Server's login reply also carries database,
                // language and packet size changes.
                reply.Writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 }); // ENVCHANGE collation
                reply.Writer.Write(Collation);
                reply.Writer.Write((byte)0x00);
                reply.Token(0xAD, w =>
                {
                    w.Write((byte)1);
                    w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    Reply.WriteBVarChar(w, "SqlServerStandIn");
                    w.Write(new byte[] { 1, 0, 0, 0 });
                });
                reply.Done(0xFD, 0, 0, 0);
                return true;
            }
            reply.Done(0xFD, 0x0002, 0, 0);
            return false;
        }

        void Batch(string text, Reply reply)
        {
            // SqlClient's schema reads wrap the statement in SET FMTONLY and SET NO_BROWSETABLE.
            bool metadataOnly = text.Contains("SET FMTONLY ON;"), browse = text.Contains("SET NO_BROWSETABLE ON;");
            // Only FMTONLY and NO_BROWSETABLE are understood; any other SET statement goes to
            // SQLite with the rest of the batch.
            string sql = Regex.Replace(text, @"SET (FMTONLY|NO_BROWSETABLE) (ON|OFF);", "").Trim();
            try
            {
                database.Execute(sql, reply, metadataOnly, browse);
            }
            catch (Exception e)
            {
                reply.Error(e);
                reply.Done(0xFD, 0x0002, 0, 0);
            }
        }

        void Rpc(byte[] message, Reply reply)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadInt32(); // ALL_HEADERS
            int nameLength = reader.ReadUInt16();
            // 0xFFFF is followed by a procedure id; SqlClient sends only sp_executesql (10) so.
            string procedure = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadBytes(nameLength == 0xFFFF ? 4 : 2);

            var arguments = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte(); // status
                arguments.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            try
            {
                if (procedure == null) // sp_executesql: @stmt, @params, then the named parameters
                {
                    database.Run((string)arguments[0].Value, arguments.Skip(2), reply, 0xFF, false, false);
                }
                else
                {
                    database.RunProcedure(procedure, arguments, reply, 0xFF);
                }
                // The return status is always 0, where SQL Server returns the procedure's RETURN
                // value.
                reply.Writer.Write((byte)0x79); // RETURNSTATUS
                reply.Writer.Write(0);
                reply.Done(0xFE, 0, 0, 0);
            }
            catch (Exception e)
            {
                reply.Error(e);
                reply.Done(0xFE, 0x0002, 0, 0);
            }
        }

        static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7) // NVARCHAR
            {
                reader.ReadBytes(7); // max length, collation
                int byteLength = reader.ReadUInt16();
                return byteLength == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(byteLength));
            }
            reader.ReadByte(); // max length of INTN, BITN, DATETIMN
            byte[] value = reader.ReadBytes(reader.ReadByte());
            if (value.Length == 0)
            {
                return DBNull.Value;
            }
            switch (type)
            {
                case 0x26:
                    return value.Length == 8 ? BitConverter.ToInt64(value) : value.Length == 4 ? BitConverter.ToInt32(value) : value.Length == 2 ? BitConverter.ToInt16(value) : value[0];
                case 0x68:
                    return value[0] != 0;
                case 0x6F: // days since 1900-01-01, 1/300 s ticks rounded to milliseconds as SqlDateTime does
                    long milliseconds = (long)(BitConverter.ToUInt32(value, 4) / 0.3 + 0.5);
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(milliseconds);
                default:
                    // Only INTN, BITN, DATETIMN and NVARCHAR parameters are read; any other type,
                    // such as decimal or varbinary, fails the call.
                    throw new NotSupportedException(String.Format("Parameter type 0x{0:X2} is not supported.", type));
            }
        }

        /// <summary>The tokens of one reply, sent in packets of 4096 bytes.</summary>
        public class Reply
        {
            readonly MemoryStream buffer = new MemoryStream();

            public Reply()
            {
                Writer = new BinaryWriter(buffer, Encoding.Unicode);
            }

            public BinaryWriter Writer { get; }

            public static void WriteBVarChar(BinaryWriter w, string value)
            {
                w.Write((byte)value.Length);
                w.Write(Encoding.Unicode.GetBytes(value));
            }

            public static void WriteUsVarChar(BinaryWriter w, string value)
            {
                w.Write((ushort)value.Length);
                w.Write(Encoding.Unicode.GetBytes(value));
            }

            /// <summary>A token whose body is preceded by its UInt16 length.</summary>
            public void Token(byte type, Action<BinaryWriter> body)
            {
                var content = new MemoryStream();
                body(new BinaryWriter(content, Encoding.Unicode));
                Writer.Write(type);
                Writer.Write((ushort)content.Length);
                Writer.Write(content.ToArray());
            }

            /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
            public void Done(byte token, ushort status, ushort command, long count)
            {
                Writer.Write(token);
                Writer.Write(status);
                Writer.Write(command);
                Writer.Write(count);
            }

            public void Error(int number, byte errorClass, string message)
            {
                Token(0xAA, w =>
                {
                    w.Write(number);
                    w.Write((byte)1);
                    w.Write(errorClass);
                    WriteUsVarChar(w, message);
                    WriteBVarChar(w, "SqlServerStandIn");
                    WriteBVarChar(w, "");
                    w.Write(1);
                });
            }

            public void Error(Exception e)
            {
                // Error numbers other than a ServerException's are guessed from SQLite's message:
                // 207 and 208 for missing columns and tables, 50000 for everything else, where SQL
                // Server has its own number for each error.
                int number = e is ServerException se ? se.Number : e.Message.Contains("no such column") ? 207 : e.Message.Contains("no such table") ? 208 : 50000;
                Error(number, 16, e.Message);
            }

            public void WriteCollation()
            {
                Writer.Write(Collation);
            }

            public void Send(Stream stream)
            {
                byte[] payload = buffer.ToArray();
                int offset = 0;
                for (byte packet = 1; ; packet++)
                {
                    // Packets hold at most 4096 bytes whatever packet size the login asked for,
                    // whereas SQL Server uses the negotiated size.
                    int length = Math.Min(4096 - 8, payload.Length - offset);
                    bool last = offset + length == payload.Length;
                    // The SPID field in the header is always 0, where SQL Server puts the
                    // session's id.
                    stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet, 0 });
                    stream.Write(payload, offset, length);
                    offset += length;
                    if (last)
                    {
                        return;
                    }
                }
            }
        }
    }

    /// <summary>An error with a SQL Server error number.</summary>
    public class ServerException : Exception
    {
        public ServerException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }
}
