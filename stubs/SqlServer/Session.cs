// Stand-in for Microsoft SQL Server: one client connection speaking TDS 7.3 (SQL Server 2008) -
// pre-login without encryption, login, SQL batches, RPC calls of sp_executesql, attention - over
// its own SQLite connection to the database file.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using Mono.Data.Sqlite;

    /// <summary>A variable of a batch: a parameter of sp_executesql.</summary>
    internal sealed class Variable
    {
        public string Name;
        public TdsType Type;
        public object Value;
        public bool Output;
    }

    internal sealed class Session
    {
        private const int PacketSize = 4096;
        private static int _lastSpid = 50;
        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly int _spid = System.Threading.Interlocked.Increment(ref _lastSpid);
        private readonly TdsWriter _out = new TdsWriter();
        private bool _inProcedure;

        public SqliteConnection Connection;
        public string User = "dbo";
        public int TranCount;

        public Session(Server server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                for (byte[] message = this.Read(out type); message != null; message = this.Read(out type))
                {
                    switch (type)
                    {
                        case 0x12: this.PreLogin(); break;
                        case 0x10: this.Login(message); break;
                        case 0x01: this.SqlBatch(message); break;
                        case 0x03: this.Rpc(message); break;
                        case 0x06: this.Done(0xFD, 0x20, 0); break;
                        // Message types other than these five, such as bulk load or transaction
                        // manager requests, end the session here with an exception, whereas SQL
                        // Server handles them.
                        default: throw new NotSupportedException(string.Format("TDS message type 0x{0:X2} is not supported.", type));
                    }
                    this.Send();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (Connection != null)
                    Connection.Dispose();
                _client.Close();
                _server.Closed(_client);
            }
        }

        /// <summary>A whole message: the bodies of its packets up to the one marked last.</summary>
        private byte[] Read(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte status;
            type = 0;
            do
            {
                byte[] header = this.ReadExactly(8);
                if (header == null)
                    return null;
                type = header[0];
                status = header[1];
                byte[] body = this.ReadExactly((header[2] << 8 | header[3]) - 8);
                if (body == null)
                    return null;
                message.Write(body, 0, body.Length);
            }
            while ((status & 0x01) == 0);
            return message.ToArray();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] result = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = _stream.Read(result, read, count - read);
                if (n == 0)
                    return null;
            }
            return result;
        }

        /// <summary>Sends the response built in the output as tabular-result packets.</summary>
        private void Send()
        {
            byte[] data = _out.ToArray();
            _out.Clear();
            int offset = 0;
            for (int packet = 1; packet == 1 || offset < data.Length; packet++)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                byte status = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
                byte[] header = { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), (byte)(_spid >> 8), (byte)_spid, (byte)packet, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(data, offset, length);
                offset += length;
            }
        }

        /// <summary>Answers the pre-login: version 10.50.1600, encryption not supported, no MARS.</summary>
        private void PreLogin()
        {
            byte[][] options = { new byte[] { 10, 50, 0x06, 0x40, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                _out.Bytes(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            _out.Byte(0xFF);
            foreach (byte[] option in options)
                _out.Bytes(option);
        }

        /// <summary>Takes the user and database of LOGIN7 (no password is checked) and opens the file.</summary>
        private void Login(byte[] message)
        {
            User = Field(message, 40);
            // The database name only goes back in the environment change: every login opens the
            // same file, whereas SQL Server opens the named database and refuses a login to one
            // that does not exist.
            string database = Field(message, 68);
            if (database.Length == 0)
                database = "master";
            Connection = new SqliteConnection("Data Source=" + _server.File + ";Version=3;BinaryGUID=False");
            Connection.Open();
            using (SqliteCommand command = Connection.CreateCommand())
            {
                command.CommandText = "pragma foreign_keys = on";
                command.ExecuteNonQuery();
            }

            this.EnvChange(1, database, "master");
            TdsWriter collation = new TdsWriter();
            collation.Byte(7);
            collation.Byte(5);
            collation.Bytes(TdsType.DefaultCollation);
            collation.Byte(0);
            _out.Token(0xE3, collation);
            TdsWriter ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x73, 0x0B, 0x00, 0x03 });
            ack.BVarchar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 10, 50, 0x06, 0x40 });
            _out.Token(0xAD, ack);
            // The packet size is fixed at 4096 whatever the client asks for in LOGIN7, whereas SQL
            // Server grants the requested size.
            this.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            this.Done(0xFD, 0, 0);
        }

        private static string Field(byte[] message, int position)
        {
            int offset = BitConverter.ToUInt16(message, position);
            int length = BitConverter.ToUInt16(message, position + 2);
            return Encoding.Unicode.GetString(message, offset, length * 2);
        }

        private void EnvChange(int type, string value, string old)
        {
            TdsWriter body = new TdsWriter();
            body.Byte(type);
            body.BVarchar(value);
            body.BVarchar(old);
            _out.Token(0xE3, body);
        }

        /// <summary>A SQL batch: the text after the headers, run without variables.</summary>
        private void SqlBatch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            _inProcedure = false;
            new Batch(this, new List<Variable>()).Run(Encoding.Unicode.GetString(message, headers, message.Length - headers));
            this.Done(0xFD, 0, 0);
        }

        /// <summary>
        /// An RPC request of sp_executesql: the statement, the declarations (not needed: each
        /// parameter brings its type) and the parameters, which are the variables of the batch;
        /// like SQL Server it refuses two parameters of one name. Output parameters go back as
        /// return values.
        /// </summary>
        private void Rpc(byte[] message)
        {
            TdsReader reader = new TdsReader(message, BitConverter.ToInt32(message, 0));
            int nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Unicode(nameLength);
            reader.UShort();
            List<Variable> parameters = new List<Variable>();
            while (!reader.End)
            {
                Variable parameter = new Variable() { Name = reader.Unicode(reader.Byte()) };
                parameter.Output = (reader.Byte() & 0x01) != 0;
                parameter.Type = TdsType.Read(reader);
                parameter.Value = parameter.Type.ReadValue(reader);
                parameters.Add(parameter);
            }
            _inProcedure = true;
            int status = 0;
            string twice = parameters.Skip(2).GroupBy(it => it.Name, StringComparer.OrdinalIgnoreCase).Where(it => it.Count() > 1).Select(it => it.Key).FirstOrDefault();
            // Only sp_executesql is run, and any other name or procedure ID gives error 2812,
            // whereas SQL Server also runs other system and user procedures.
            if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
                this.Error(2812, string.Format("Could not find stored procedure '{0}'.", procedure));
            else if (twice != null)
                this.Error(134, string.Format("The variable name '{0}' has already been declared. Variable names must be unique within a query batch or stored procedure.", twice));
            else
                status = new Batch(this, parameters.Skip(2).ToList()).Run((string)parameters[0].Value);
            _out.Byte(0x79);
            _out.Int(status);
            for (int i = 0; i < parameters.Count; i++)
            {
                if (parameters[i].Output)
                {
                    _out.Byte(0xAC);
                    _out.UShort(i);
                    _out.BVarchar(parameters[i].Name);
                    _out.Byte(0x01);
                    _out.Int(0);
                    _out.UShort(0);
                    parameters[i].Type.Write(_out);
                    parameters[i].Type.WriteValue(_out, parameters[i].Type.Coerce(parameters[i].Value));
                }
            }
            this.Done(0xFE, 0, 0);
        }

        /// <summary>The end of a statement: DONE in a batch, DONEINPROC in an RPC call.</summary>
        public void StatementDone(bool error, long count)
        {
            this.Done(_inProcedure ? 0xFF : 0xFD, 0x01 | (error ? 0x02 : 0) | (count >= 0 ? 0x10 : 0), Math.Max(count, 0));
        }

        private void Done(int token, int status, long count)
        {
            _out.Byte(token);
            _out.UShort(status);
            _out.UShort(0);
            _out.Long(count);
        }

        /// <summary>An error of severity 16: the client raises it as a SqlException.</summary>
        public void Error(int number, string message)
        {
            TdsWriter body = new TdsWriter();
            body.Int(number);
            body.Byte(1);
            body.Byte(16);
            body.UsVarchar(message);
            // The server name is fixed and the line number written below is always 1, whereas SQL
            // Server reports its own instance name and the line of the failing statement.
            body.BVarchar("SqlServerStandIn");
            body.BVarchar(string.Empty);
            body.Int(1);
            _out.Token(0xAA, body);
        }

        /// <summary>A result set: column metadata, then the rows.</summary>
        public void Result(List<string> names, List<TdsType> types, List<object[]> rows)
        {
            _out.Byte(0x81);
            _out.UShort(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                _out.Int(0);
                // Every column is flagged nullable, whereas SQL Server reports the actual
                // nullability of each column.
                _out.UShort(0x0001);
                types[i].Write(_out);
                _out.BVarchar(names[i]);
            }
            foreach (object[] row in rows)
            {
                _out.Byte(0xD1);
                for (int i = 0; i < names.Count; i++)
                    types[i].WriteValue(_out, row[i]);
            }
        }
    }
}
