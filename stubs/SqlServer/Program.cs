// Stand-in for SQL Server, not the product: a small TDS listener on a loopback port that answers the real
// System.Data.SqlClient (pre-login without encryption, SQL login, SQL batches and sp_executesql) and hands
// each statement to the catalog loaded from the data script.
// Usage: SqlServer <port> <data script>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            Catalog catalog = new Catalog(File.ReadAllText(args[1]));
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client.GetStream(), catalog).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection, speaking TDS 7.4.</summary>
    class Session
    {
        const int PacketSize = 4096;
        // Latin1_General, case-insensitive, accent-sensitive: the collation of every string column.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly Stream stream;
        readonly Catalog catalog;
        string database = "master";

        public Session(Stream stream, Catalog catalog)
        {
            this.stream = stream;
            this.catalog = catalog;
        }

        public void Run()
        {
            try
            {
                while (Receive(out byte type, out byte[] body))
                {
                    // This stub answers only pre-login, login, SQL batch and RPC messages. An
                    // attention or transaction manager message is dropped without a reply, whereas
                    // SQL Server acknowledges it.
                    if (type == 0x12)
                    {
                        Send(PreLogin());
                    }
                    else if (type == 0x10)
                    {
                        Send(Login(body));
                    }
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(body, 0);
                        Send(Execute(() => Encoding.Unicode.GetString(body, headers, body.Length - headers), new Dictionary<string, object>()));
                    }
                    else if (type == 0x03)
                    {
                        Dictionary<string, object> parameters = new Dictionary<string, object>();
                        Send(Execute(() => Rpc(body, parameters), parameters));
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                stream.Dispose();
            }
        }

        /// <summary>Reads one message, joining its packets until the end-of-message bit; false at end of stream.</summary>
        bool Receive(out byte type, out byte[] body)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    body = null;
                    return false;
                }
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 0x01) == 0);
            body = message.ToArray();
            return true;
        }

        /// <summary>Writes a tabular-result message in packets of at most PacketSize bytes.</summary>
        void Send(byte[] body)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, body.Length - offset);
                bool last = offset + length == body.Length;
                // This stub leaves header bytes 4 and 5, the SPID, at zero. SQL Server puts the
                // session's process ID there.
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header);
                stream.Write(body, offset, length);
                offset += length;
            }
            while (offset < body.Length);
            stream.Flush();
        }

        /// <summary>The pre-login answer: version, encryption not supported, default instance, no MARS.</summary>
        static byte[] PreLogin()
        {
            byte[][] options = { new byte[6], new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            MemoryStream answer = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                answer.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            answer.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                answer.Write(option);
            }
            return answer.ToArray();
        }

        /// <summary>Accepts the login into the database it names, answering with the collation and LOGINACK.</summary>
        byte[] Login(byte[] body)
        {
            // Only the database name is read from the LOGIN7 record. User name and password are
            // never checked, so every login succeeds, and a database that does not exist is
            // accepted. SQL Server checks the credentials and refuses such a login.
            int offset = BitConverter.ToUInt16(body, 68);
            int chars = BitConverter.ToUInt16(body, 70);
            if (chars > 0)
            {
                database = Encoding.Unicode.GetString(body, offset, chars * 2);
            }
            Tokens t = new Tokens();
            t.Token(0xE3, w => { w.Write((byte)1); BVarChar(w, database); BVarChar(w, "master"); });
            t.Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            t.Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(w, "SQL Server stand-in"); w.Write(0); });
            t.Done(0x0000, 0);
            return t.ToArray();
        }

        /// <summary>Reads an sp_executesql request: the statement, then the named parameters' values.</summary>
        static string Rpc(byte[] body, Dictionary<string, object> parameters)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(body));
            r.BaseStream.Position = r.ReadInt32();
            int nameLength = r.ReadUInt16();
            // Only sp_executesql, given by its procedure ID, is accepted here; a procedure called
            // by name is refused, even sp_executesql. SQL Server runs any procedure it has.
            if (nameLength != 0xFFFF || r.ReadUInt16() != 10)
            {
                throw new ServerError(2812, "Only sp_executesql can be called on this server.");
            }
            r.ReadUInt16();
            List<string> values = new List<string>();
            while (r.BaseStream.Position < body.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                // The status byte is skipped, so an output parameter gets no value back. The
                // declaration string, the second value, is read but not used, so parameters are
                // bound by name only.
                r.ReadByte();
                string value = Parameter(r);
                if (values.Count >= 2)
                {
                    parameters[name] = value;
                }
                values.Add(value);
            }
            return values[0];
        }

        /// <summary>One parameter value: nvarchar or varchar, as SqlClient sends strings, or an int.</summary>
        static string Parameter(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x26)
            {
                r.ReadByte();
                byte size = r.ReadByte();
                return size == 0 ? null : size == 8 ? r.ReadInt64().ToString() : r.ReadInt32().ToString();
            }
            if (type != 0xE7 && type != 0xA7)
            {
                throw new ServerError(8016, "Parameter type 0x" + type.ToString("X2") + " is not supported by this server.");
            }
            Encoding encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
            ushort maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : encoding.GetString(r.ReadBytes(length));
            }
            // A (max) value comes in chunks after its total length.
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream value = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
            {
                value.Write(r.ReadBytes(chunk));
            }
            return encoding.GetString(value.ToArray());
        }

        /// <summary>Runs a batch and answers every result set, or the error as a SQL Server error message.</summary>
        byte[] Execute(Func<string> read, Dictionary<string, object> parameters)
        {
            Tokens t = new Tokens();
            try
            {
                string sql = read();
                List<Result> results;
                lock (catalog)
                {
                    results = catalog.Run(sql, parameters, ref database);
                }
                for (int i = 0; i < results.Count; i++)
                {
                    ResultSet(t, results[i]);
                    t.Done((ushort)(i < results.Count - 1 ? 0x11 : 0x10), results[i].Rows.Count);
                }
                if (results.Count == 0)
                {
                    t.Done(0x00, 0);
                }
            }
            catch (ServerError e)
            {
                Error(t, e.Number, e.Message);
            }
            catch (Exception e)
            {
                Error(t, 50000, e.Message);
            }
            return t.ToArray();
        }

        static void Error(Tokens t, int number, string message)
        {
            t.Token(0xAA, w => { w.Write(number); w.Write((byte)1); w.Write((byte)16); w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message)); BVarChar(w, ""); BVarChar(w, ""); w.Write(1); });
            t.Done(0x02, 0);
        }

        /// <summary>
        /// COLMETADATA and ROW tokens. A column of integers is int when every value fits, else bigint; a
        /// column of numbers is float; anything else is nvarchar.
        /// </summary>
        static void ResultSet(Tokens t, Result result)
        {
            BinaryWriter w = t.Writer;
            byte[] types = new byte[result.Names.Length];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int c = 0; c < types.Length; c++)
            {
                List<object> values = result.Rows.Select(row => row[c]).Where(v => !(v is DBNull)).ToList();
                types[c] = values.Count == 0 ? (byte)0xE7
                    : values.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? (byte)4
                    : values.All(v => v is long) ? (byte)8
                    : values.All(v => v is long || v is double) ? (byte)0x6D : (byte)0xE7;
                w.Write(0);
                w.Write((ushort)0x0001);
                if (types[c] == 0xE7)
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write(types[c] == 0x6D ? (byte)0x6D : (byte)0x26);
                    w.Write(types[c] == 0x6D ? (byte)8 : types[c]);
                }
                BVarChar(w, result.Names[c]);
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < types.Length; c++)
                {
                    object v = row[c];
                    if (types[c] == 0xE7)
                    {
                        // In this stub a blob goes out as hexadecimal text in an nvarchar column.
                        // SQL Server sends binary data as varbinary.
                        byte[] text = Encoding.Unicode.GetBytes(v is byte[] bytes ? "0x" + Convert.ToHexString(bytes) : Convert.ToString(v, CultureInfo.InvariantCulture));
                        w.Write(v is DBNull ? (ushort)0xFFFF : (ushort)text.Length);
                        w.Write(text);
                    }
                    else if (v is DBNull)
                    {
                        w.Write((byte)0);
                    }
                    else if (types[c] == 0x6D)
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToDouble(v));
                    }
                    else
                    {
                        w.Write(types[c]);
                        if (types[c] == 4)
                        {
                            w.Write((int)(long)v);
                        }
                        else
                        {
                            w.Write((long)v);
                        }
                    }
                }
            }
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }

    /// <summary>A token stream under construction.</summary>
    class Tokens
    {
        readonly MemoryStream buffer = new MemoryStream();

        public Tokens()
        {
            Writer = new BinaryWriter(buffer);
        }

        public BinaryWriter Writer { get; }

        /// <summary>A token whose body follows its two-byte length.</summary>
        public void Token(byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            Writer.Write(token);
            Writer.Write((ushort)data.Length);
            Writer.Write(data.ToArray());
        }

        public void Done(ushort status, long count)
        {
            Writer.Write((byte)0xFD);
            Writer.Write(status);
            Writer.Write((ushort)0xC1);
            Writer.Write(count);
        }

        public byte[] ToArray()
        {
            Writer.Flush();
            return buffer.ToArray();
        }
    }
}
