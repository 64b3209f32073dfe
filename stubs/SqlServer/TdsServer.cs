// STAND-IN for Microsoft SQL Server, as the SQL repair engine (Drarotro.SqlRepair.Engine's SqlEngine) reaches it through
// System.Data.SqlClient: a TDS 7.4 listener on 127.0.0.1 that answers PRELOGIN without encryption,
// logs in the one SQL user of its data file (wrong user or password: error 18456) and runs SQL
// batches against the model in Model.cs.
// Start: mono SqlServerStandIn.exe PORT DATAFILE   (sample data file: SqlServerSample.xml)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        readonly TcpListener _listener;
        readonly List<TcpClient> _clients = new List<TcpClient>();

        public Model Model { get; }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TdsServer(Model model, int port)
        {
            Model = model;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        static void Main(string[] args)
        {
            var server = new TdsServer(Model.Load(args[1]), int.Parse(args[0]));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        lock (_clients) _clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    bool loggedIn = false;
                    byte[] msg;
                    while ((msg = Read(stream, out byte type)) != null)
                    {
                        var o = new BinaryWriter(new MemoryStream());
                        // Only PRELOGIN, LOGIN7, SQL batch and attention packets are answered. Any
                        // other packet closes the connection, such as the RPC request SqlClient
                        // sends for a command with parameters.
                        if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION = 2 (not supported), INSTOPT, MARS
                            o.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, (byte)Model.Major, 0, 0, 0, 0, 0, 2, 0, 0 });
                        else if (type == 0x10)
                            loggedIn = Login(msg, o);
                        else if (type == 0x01 && loggedIn) // SQL batch: ALL_HEADERS, then the text
                            Batch(Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), o);
                        else if (type == 0x06) // attention
                            Done(o, 0x20, 0);
                        else
                            return;
                        Send(stream, ((MemoryStream)o.BaseStream).ToArray());
                        if (type == 0x10 && !loggedIn)
                            return;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        bool Login(byte[] m, BinaryWriter o)
        {
            string user = Field(m, 40, false), password = Field(m, 44, true);
            if (user != Model.Login || password != Model.Password)
            {
                Error(o, 18456, 14, "Login failed for user '" + user + "'.");
                Done(o, 2, 0);
                return false;
            }
            // Only the database and packet-size changes are sent. SQL Server's login reply also
            // carries language and collation changes and informational messages.
            EnvChange(o, 1, "master", "master");
            EnvChange(o, 4, "4096", "4096");
            Token(o, 0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(w, "Microsoft SQL Server");
                w.Write(new byte[] { (byte)Model.Major, 0, 0, 0 });
            });
            Done(o, 0, 0);
            return true;
        }

        /// <summary>A LOGIN7 string at the offset/length pair found at 'at'; the password's bytes are
        /// un-scrambled (XOR 0xA5, then nibbles swapped).</summary>
        static string Field(byte[] m, int at, bool password)
        {
            var b = new byte[BitConverter.ToUInt16(m, at + 2) * 2];
            Array.Copy(m, BitConverter.ToUInt16(m, at), b, 0, b.Length);
            if (password)
                for (int i = 0; i < b.Length; i++)
                {
                    int x = b[i] ^ 0xA5;
                    b[i] = (byte)((x >> 4) | ((x & 0xF) << 4));
                }
            return Encoding.Unicode.GetString(b);
        }

        void Batch(string sql, BinaryWriter o)
        {
            var statements = Model.Split(sql);
            try
            {
                // Statements before a failing one have already changed the model. SQL Server
                // compiles the batch first, so a syntax error there runs none of it.
                for (int i = 0; i < statements.Count; i++)
                {
                    ResultSet r;
                    lock (Model) r = Model.Execute(statements[i]);
                    if (r != null)
                        Rows(o, r);
                    Done(o, (ushort)((r != null ? 0x10 : 0) | (i < statements.Count - 1 ? 1 : 0)), r?.Rows.Count ?? 0);
                }
            }
            catch (SqlError e)
            {
                Error(o, e.Number, 16, e.Message);
                Done(o, 2, 0);
            }
        }

        /// <summary>COLMETADATA and ROW tokens; a column's type follows its first row's value: bool as
        /// bit, int and long as int/bigint, anything else as nvarchar(4000).</summary>
        static void Rows(BinaryWriter o, ResultSet r)
        {
            // Values that are not bool, int or long, such as the decimal a division gives, go out
            // as nvarchar text, where SQL Server sends a decimal column. A null in the first row
            // also makes the column nvarchar.
            var types = r.Columns.Select((c, i) => r.Rows.Count > 0 && r.Rows[0][i] != null ? r.Rows[0][i].GetType() : typeof(string)).ToArray();
            o.Write((byte)0x81);
            o.Write((ushort)r.Columns.Count);
            for (int i = 0; i < types.Length; i++)
            {
                o.Write(0u);
                o.Write((ushort)1); // nullable
                if (types[i] == typeof(bool)) o.Write(new byte[] { 0x68, 1 });
                else if (types[i] == typeof(int)) o.Write(new byte[] { 0x26, 4 });
                else if (types[i] == typeof(long)) o.Write(new byte[] { 0x26, 8 });
                else
                {
                    types[i] = typeof(string);
                    o.Write((byte)0xE7);
                    o.Write((ushort)8000);
                    o.Write(Collation);
                }
                BVarChar(o, r.Columns[i]);
            }
            foreach (var row in r.Rows)
            {
                o.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == typeof(string))
                    {
                        var b = row[i] == null ? null : Encoding.Unicode.GetBytes(row[i].ToString());
                        o.Write((ushort)(b == null ? 0xFFFF : b.Length));
                        if (b != null) o.Write(b);
                    }
                    else if (row[i] == null) o.Write((byte)0);
                    else if (types[i] == typeof(bool)) { o.Write((byte)1); o.Write((bool)row[i]); }
                    else if (types[i] == typeof(int)) { o.Write((byte)4); o.Write(Convert.ToInt32(row[i])); }
                    else { o.Write((byte)8); o.Write(Convert.ToInt64(row[i])); }
                }
            }
        }

        void Error(BinaryWriter o, int number, byte severity, string message)
        {
            Token(o, 0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(w, Model.Properties["MachineName"].ToString());
                BVarChar(w, "");
                // The line number is always 1, whereas SQL Server reports the line of the failing
                // statement.
                w.Write(1);
            });
        }

        static void EnvChange(BinaryWriter o, byte type, string newValue, string oldValue)
        {
            Token(o, 0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });
        }

        static void Done(BinaryWriter o, ushort status, long count)
        {
            o.Write((byte)0xFD);
            o.Write(status);
            o.Write((ushort)0);
            o.Write(count);
        }

        static void Token(BinaryWriter o, byte type, Action<BinaryWriter> body)
        {
            var b = new BinaryWriter(new MemoryStream());
            body(b);
            var bytes = ((MemoryStream)b.BaseStream).ToArray();
            o.Write(type);
            o.Write((ushort)bytes.Length);
            o.Write(bytes);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>One message: packets up to the one flagged end-of-message (status bit 1).</summary>
        static byte[] Read(Stream s, out byte type)
        {
            var msg = new MemoryStream();
            type = 0;
            while (true)
            {
                var h = ReadExactly(s, 8);
                var body = h == null ? null : ReadExactly(s, (h[2] << 8 | h[3]) - 8);
                if (body == null)
                    return null;
                type = h[0];
                msg.Write(body, 0, body.Length);
                if ((h[1] & 1) != 0)
                    return msg.ToArray();
            }
        }

        static byte[] ReadExactly(Stream s, int n)
        {
            var b = new byte[n];
            for (int i = 0, r; i < n; i += r)
                if ((r = s.Read(b, i, n - i)) == 0)
                    return null;
            return b;
        }

        /// <summary>Sends a reply as tabular-result packets of at most 4096 bytes (the packet size
        /// the login announces).</summary>
        static void Send(Stream s, byte[] payload)
        {
            byte id = 1;
            for (int off = 0; ; off += 4088)
            {
                int n = Math.Min(4088, payload.Length - off);
                bool last = off + n >= payload.Length;
                s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
                s.Write(payload, off, n);
                if (last)
                    return;
            }
        }
    }
}
