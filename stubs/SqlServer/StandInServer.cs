// A stand-in for SQL Server: listens on 127.0.0.1, speaks the part of TDS that SqlClient uses
// (login without TLS, SQL batches, sp_executesql calls, transactions) and hands the SQL to
// TSqlBatch, which runs it on SQLite: one file per database in the data folder. Any SQL login is
// accepted; Windows authentication is not supported.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class StandInServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string dataFolder;

        /// <summary>
        /// Port 0 takes a free port; Port tells which.
        /// </summary>
        public StandInServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        new Thread(() => new Session(client, dataFolder).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers each with one tabular response.
    /// </summary>
    class Session
    {
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        private readonly TcpClient client;
        private readonly string dataFolder;
        private SqliteConnection db;
        private BinaryWriter w;
        private long transactionId;

        public Session(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.dataFolder = dataFolder;
        }

        public void Run()
        {
            using (client)
            {
                Stream net = client.GetStream();
                try
                {
                    while (true)
                    {
                        MemoryStream message = new MemoryStream();
                        byte type, status;
                        do
                        {
                            byte[] header = ReadExactly(net, 8);
                            type = header[0];
                            status = header[1];
                            message.Write(ReadExactly(net, (header[2] << 8 | header[3]) - 8));
                        }
                        while ((status & 1) == 0);
                        MemoryStream output = new MemoryStream();
                        w = new BinaryWriter(output);
                        Answer(type, new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode));
                        Send(net, output.ToArray());
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
                finally
                {
                    db?.Dispose();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private static void Send(Stream net, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                // Packets are cut at 4096 bytes, the size announced at login whatever the client
                // asks for; SQL Server uses the packet size the client negotiates.
                int size = Math.Min(4096 - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                net.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }

        private void Answer(byte type, BinaryReader r)
        {
            if (type == 18)
            {
                // PRELOGIN: VERSION, then ENCRYPTION = not supported, so the login comes in plain text.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 50, 6, 64, 0, 0, 2 });
                return;
            }
            if (type == 16)
            {
                Login(r);
                return;
            }
            bool rpc = type == 3;
            bool failed = false;
            try
            {
                r.BaseStream.Position = r.ReadUInt32();
                if (type == 14)
                {
                    Transaction(r.ReadUInt16());
                }
                else if (type == 1 || rpc)
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    string sql = rpc ? ReadCall(r, parameters) : Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
                    new TSqlBatch(db, dataFolder, parameters, reader => Result(reader, rpc)).Run(sql);
                }
            }
            catch (Exception e)
            {
                Error(50000, e.Message);
                failed = true;
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
            }
            Done(rpc ? (byte)0xFE : (byte)0xFD, failed ? 2 : 0, 0);
        }

        private void Login(BinaryReader r)
        {
            r.BaseStream.Position = 68;
            int offset = r.ReadUInt16(), length = r.ReadUInt16();
            r.BaseStream.Position = offset;
            // With no database in the login, master is used; SQL Server uses the login's default
            // database instead.
            string database = length == 0 ? "master" : new string(r.ReadChars(length));
            string file = TSqlBatch.DatabaseFile(dataFolder, database);
            if (database != "master" && !File.Exists(file))
            {
                Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                Done(0xFD, 2, 0);
                return;
            }
            db = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            db.Open();
            TSqlBatch.Prepare(db, dataFolder);
            EnvChange(1, BVarChar(database), BVarChar("master"));
            EnvChange(7, new byte[] { 5, 9, 4, 0xD0, 0, 0x34 }, new byte[] { 0 });
            EnvChange(4, BVarChar("4096"), BVarChar("4096"));
            byte[] program = BVarChar("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + program.Length + 4));
            w.Write(new byte[] { 1, 0x73, 0x0B, 0x00, 0x03 });
            w.Write(program);
            w.Write(new byte[] { 10, 50, 6, 64 });
            Done(0xFD, 0, 0);
        }

        private void Transaction(ushort request)
        {
            // 5 begin, 7 commit, 8 rollback.
            string[] sql = { "BEGIN", "COMMIT", "ROLLBACK" };
            // Any request other than 5 or 7 runs ROLLBACK, so a save-point request rolls back the
            // whole transaction, where SQL Server only sets a save point; SQLite also fails a
            // BEGIN inside an open transaction, while SQL Server nests it.
            int index = request == 5 ? 0 : request == 7 ? 1 : 2;
            SqliteCommand command = db.CreateCommand();
            command.CommandText = sql[index];
            command.ExecuteNonQuery();
            byte[] descriptor = new byte[9];
            descriptor[0] = 8;
            BitConverter.GetBytes(index == 0 ? ++transactionId : transactionId).CopyTo(descriptor, 1);
            EnvChange((byte)(8 + index), index == 0 ? descriptor : new byte[] { 0 }, index == 0 ? new byte[] { 0 } : descriptor);
        }

        /// <summary>
        /// Reads an sp_executesql call: the statement, the declarations (not needed), then the values.
        /// </summary>
        private static string ReadCall(BinaryReader r, Dictionary<string, object> parameters)
        {
            ushort nameLength = r.ReadUInt16();
            r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
            r.ReadUInt16();
            List<object> values = new List<object>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                object value = ReadValue(r);
                if (values.Count >= 2)
                {
                    parameters[name] = value;
                }
                values.Add(value);
            }
            return (string)values[0];
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            // Only nvarchar, integer, datetime and datetime2 parameters are read; any other type
            // fails the call, while SQL Server accepts parameters of every type.
            if (type == 0xE7)
            {
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream chunks = new MemoryStream();
                for (uint size; (size = r.ReadUInt32()) != 0;)
                {
                    chunks.Write(r.ReadBytes((int)size));
                }
                return Encoding.Unicode.GetString(chunks.ToArray());
            }
            byte scale = r.ReadByte();
            byte count = r.ReadByte();
            if (count == 0)
            {
                return null;
            }
            if (type == 0x26)
            {
                return count == 4 ? r.ReadInt32() : r.ReadInt64();
            }
            if (type == 0x6F)
            {
                return SqlEpoch.AddDays(r.ReadInt32()).AddTicks((long)Math.Round(r.ReadUInt32() * 100000.0 / 3));
            }
            if (type == 0x2A)
            {
                byte[] time = r.ReadBytes(count - 3);
                long ticks = 0;
                for (int i = time.Length - 1; i >= 0; i--)
                {
                    ticks = ticks * 256 + time[i];
                }
                byte[] date = r.ReadBytes(3);
                return DateTime.MinValue.AddDays(date[0] | date[1] << 8 | date[2] << 16).AddTicks(ticks * (long)Math.Pow(10, 7 - scale));
            }
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
        }

        /// <summary>
        /// Sends what one statement gave: its rows, or the count of rows it changed.
        /// </summary>
        private void Result(SqliteDataReader reader, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            if (reader == null || reader.FieldCount == 0)
            {
                Done(done, reader == null ? 1 : 0x11, reader == null ? 0 : Math.Max(reader.RecordsAffected, 0));
                return;
            }
            int columns = reader.FieldCount;
            char[] kinds = new char[columns];
            w.Write((byte)0x81);
            w.Write((ushort)columns);
            for (int i = 0; i < columns; i++)
            {
                string type = reader.GetDataTypeName(i).ToLowerInvariant();
                // Column types are cut down to four by their SQLite type name: names containing
                // bigint go out as bigint, other names containing int as int, names containing
                // date as datetime, and everything else, such as decimal or bit, as nvarchar(max)
                // text; SQL Server sends each column's own type, so a reader that expects a
                // decimal gets a string.
                kinds[i] = type.Contains("bigint") ? 'l' : type.Contains("int") ? 'i' : type.Contains("date") ? 'd' : 's';
                w.Write(0);
                w.Write((ushort)1);
                w.Write(kinds[i] == 'l' ? new byte[] { 0x26, 8 } : kinds[i] == 'i' ? new byte[] { 0x26, 4 } : kinds[i] == 'd' ? new byte[] { 0x6F, 8 } : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                w.Write(BVarChar(reader.GetName(i)));
            }
            int rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns; i++)
                {
                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (kinds[i] == 's')
                    {
                        byte[] text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write(text == null ? ulong.MaxValue : (ulong)text.Length);
                        if (text != null && text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        if (text != null)
                        {
                            w.Write(0);
                        }
                    }
                    else if (value == null)
                    {
                        w.Write((byte)0);
                    }
                    else if (kinds[i] == 'd')
                    {
                        // A date column must hold text that DateTime.Parse can read, because
                        // SQLite has no date type; SQL Server stores a binary datetime and returns
                        // it as one.
                        DateTime when = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                        w.Write((byte)8);
                        w.Write((when.Date - SqlEpoch).Days);
                        w.Write((uint)Math.Round(when.TimeOfDay.Ticks * 3 / 100000.0));
                    }
                    else if (kinds[i] == 'l')
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(value));
                    }
                    else
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(value));
                    }
                }
            }
            Done(done, 0x11, rows);
        }

        private void Done(byte token, int status, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private void Error(int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((ushort)0);
            w.Write(1);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static byte[] BVarChar(string text)
        {
            byte[] bytes = new byte[1 + text.Length * 2];
            bytes[0] = (byte)text.Length;
            Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 1);
            return bytes;
        }
    }
}
