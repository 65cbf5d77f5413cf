// Stands in for SQL Server: a TDS server that runs each SQL batch on a SQLite file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs
{
    public class SqlServerStub
    {
        private static readonly byte[] preLoginReply =
            { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x0E, 0, 0, 0, 0, 0, 2 };
        // LOGINACK and DONE
        private static readonly byte[] loginReply = { 0xAD, 0x0A, 0, 1, 0x74, 0, 0, 4, 0, 0x0E, 0, 0,
            0, 0xFD, 0, 0, 0xC1, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        // nullable nvarchar(4000), collation
        private static readonly byte[] columnType =
            { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 };

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, string databaseFile)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    new Thread(client => Serve((TcpClient)client, databaseFile)) { IsBackground = true }
                        .Start(listener.AcceptTcpClient());
            }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client, string databaseFile)
        {
            using (var reader = new BinaryReader(client.GetStream()))
            {
                byte[] header, message = { };
                while ((header = reader.ReadBytes(8)).Length == 8)
                {
                    message = message.Concat(
                        reader.ReadBytes((header[2] << 8 | header[3]) - 8)).ToArray();
                    if ((header[1] & 1) == 0)
                        continue;
                    byte[] data = header[0] == 1 ? RunBatch(databaseFile, message)
                        : header[0] == 0x12 ? preLoginReply : loginReply;
                    message = new byte[0];
                    for (int offset = 0, id = 1; offset < data.Length; offset += 4088, id++)
                    {
                        int size = Math.Min(4088, data.Length - offset);
                        byte[] packet = { 4, (byte)(offset + size == data.Length ? 1 : 0),
                            (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0 };
                        reader.BaseStream.Write(packet, 0, 8);
                        reader.BaseStream.Write(data, offset, size);
                    }
                }
            }
        }

        private static byte[] RunBatch(string databaseFile, byte[] data)
        {
            var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            try
            {
                // the SQL after ALL_HEADERS, whose length comes first
                using (var connection = new SqliteConnection("Data Source=" + databaseFile))
                using (var command = new SqliteCommand(Encoding.Unicode.GetString(
                    data.Skip(BitConverter.ToInt32(data, 0)).ToArray()), connection))
                {
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        int columns = reader.FieldCount;
                        long rows = reader.RecordsAffected;
                        if (columns > 0)
                            reply.Write(new byte[] { 0x81, (byte)columns, (byte)(columns >> 8) });
                        for (int i = 0; i < columns; i++)
                        {
                            reply.Write(columnType);
                            reply.Write((byte)reader.GetName(i).Length);
                            reply.Write(reader.GetName(i).ToCharArray());
                        }
                        for (; reader.Read(); rows++)
                        {
                            reply.Write((byte)0xD1);
                            for (int i = 0; i < columns; i++)
                            {
                                string value = reader.GetValue(i).ToString();
                                reply.Write((short)(reader.IsDBNull(i) ? -1 : value.Length * 2));
                                reply.Write(value.ToCharArray());
                            }
                        }
                        reply.Write(new byte[] { 0xFD, 0x10, 0, 0xC1, 0 });
                        reply.Write(rows);
                    }
                }
            }
            catch (SqliteException e)
            {
                reply.BaseStream.SetLength(0);
                reply.Write((byte)0xAA);
                reply.Write((short)(14 + 2 * e.Message.Length));
                reply.Write(50000);
                reply.Write(new byte[] { 1, 16 });
                reply.Write((short)e.Message.Length);
                reply.Write(e.Message.ToCharArray());
                // no server, procedure, line; DONE
                reply.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0xFD, 2, 0, 0xC1, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            }
            return ((MemoryStream)reply.BaseStream).ToArray();
        }
    }
}
