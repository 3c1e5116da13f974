// Stand-in for the SQL Server instance .\Prod1; it is not SQL Server. It answers the SQL Server
// Browser's question for PROD1 on UDP port 1434 with its TCP port, speaks the part of TDS that
// System.Data.SqlClient uses on that port, lets any login in, and runs each statement on a SQLite
// database file, translating the T-SQL that hKeys and src/schema.sql use and SQLite lacks.
// Start: dotnet run --project stubs/SqlServer -- <database file> [script.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class Program
    {
        // SQL_Latin1_General_CP1_CI_AS, as SQL Server sends it.
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection db;

        static void Main(string[] args)
        {
            db = new SqliteConnection("Data Source=" + args[0]);
            db.Open();
            foreach (string script in args.Skip(1))
            {
                using (var cmd = new SqliteCommand(Translate(File.ReadAllText(script)), db))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Bound to loopback, so only clients on this machine can ask this browser, whereas the
            // SQL Server Browser answers on the network as well.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() => Browse(udp, port)) { IsBackground = true }.Start();
            Console.WriteLine("Serving .\\Prod1 on TCP port " + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// SQL Server Browser: a 0x04 request naming PROD1 gets 0x05, the text's length and the
        /// text that gives the TCP port.
        /// </summary>
        private static void Browse(UdpClient udp, int port)
        {
            byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName +
                ";InstanceName;PROD1;IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
            byte[] reply = new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] ask = udp.Receive(ref from);
                // Only a 0x04 request for PROD1 gets an answer, and any other browser request,
                // such as the broadcast that asks for every instance, gets none, unlike the SQL
                // Server Browser.
                if (ask[0] == 4 && Encoding.ASCII.GetString(ask, 1, ask.Length - 1).TrimEnd('\0').ToUpper() == "PROD1")
                    udp.Send(reply, reply.Length, from);
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var message = new MemoryStream();
                        var header = new byte[8];
                        do
                        {
                            stream.ReadExactly(header);
                            var body = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(body);
                            message.Write(body);
                        }
                        while ((header[1] & 1) == 0);
                        Send(stream, Answer(header[0], message.ToArray()));
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static byte[] Answer(int type, byte[] message)
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (type == 0x12)
            {
                // PRELOGIN: version 15.0.2000.0, encryption not supported.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
            }
            else if (type == 0x10)
            {
                // LOGIN7: any login is let in.
                w.Write((byte)0xE3);
                // The collation is the only environment change sent after a login, where SQL
                // Server also reports the database, the language and the packet size.
                w.Write((ushort)8);
                w.Write((byte)7);
                w.Write((byte)5);
                w.Write(collation);
                w.Write((byte)0);
                // The login acknowledgement names the server program SQLite, where SQL Server
                // names itself Microsoft SQL Server.
                byte[] name = Encoding.Unicode.GetBytes("SQLite");
                w.Write((byte)0xAD);
                w.Write((ushort)(10 + name.Length));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                w.Write(name);
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                Done(w, 0, 0);
            }
            else
            {
                var r = new BinaryReader(new MemoryStream(message));
                r.ReadBytes(r.ReadInt32() - 4);
                if (type == 0x01)
                    return Execute(Encoding.Unicode.GetString(r.ReadBytes(message.Length)), new List<SqliteParameter>());
                // RPC to sp_executesql: @stmt, @params, then the values, each an nvarchar.
                r.ReadBytes(6);
                string sql = null;
                var parameters = new List<SqliteParameter>();
                for (int i = 0; r.BaseStream.Position < message.Length; i++)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadBytes(9);
                    int length = r.ReadUInt16();
                    string value = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                    if (i == 0)
                        sql = value;
                    else if (i > 1)
                        parameters.Add(new SqliteParameter(name, (object)value ?? DBNull.Value));
                }
                return Execute(sql, parameters);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// Runs one batch and answers each result set as nvarchar columns, then a DONE; a failing
        /// batch answers an ERROR of class 16 instead.
        /// </summary>
        private static byte[] Execute(string sql, List<SqliteParameter> parameters)
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            // Every connection shares one SQLite connection under this lock, so batches run one at
            // a time, where SQL Server runs sessions side by side.
            lock (db)
            {
                try
                {
                    using (var cmd = new SqliteCommand(Translate(sql), db))
                    {
                        cmd.Parameters.AddRange(parameters);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            do
                            {
                                if (rdr.FieldCount == 0)
                                    continue;
                                w.Write((byte)0x81);
                                w.Write((ushort)rdr.FieldCount);
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F });
                                    w.Write(collation);
                                    w.Write((byte)rdr.GetName(i).Length);
                                    w.Write(Encoding.Unicode.GetBytes(rdr.GetName(i)));
                                }
                                int rows = 0;
                                for (; rdr.Read(); rows++)
                                {
                                    w.Write((byte)0xD1);
                                    for (int i = 0; i < rdr.FieldCount; i++)
                                    {
                                        byte[] value = rdr.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(rdr.GetString(i));
                                        w.Write((ushort)(value == null ? 0xFFFF : value.Length));
                                        w.Write(value ?? new byte[0]);
                                    }
                                }
                                Done(w, 0x11, rows);
                            }
                            while (rdr.NextResult());
                            Done(w, 0x10, Math.Max(rdr.RecordsAffected, 0));
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    reply.SetLength(0);
                    byte[] text = Encoding.Unicode.GetBytes(ex.Message);
                    w.Write((byte)0xAA);
                    w.Write((ushort)(14 + text.Length));
                    // Every failure is reported as error 50000 with state 1, whatever SQLite's
                    // error was, where SQL Server gives each error its own number.
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort)(text.Length / 2));
                    w.Write(text);
                    w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                    Done(w, 0x02, 0);
                }
            }
            return reply.ToArray();
        }

        private static void Done(BinaryWriter w, int status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        /// <summary>
        /// Sends a reply as tabular-result packets of at most 4096 bytes, the last marked as the end.
        /// </summary>
        private static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            for (byte id = 1; ; id++)
            {
                int size = Math.Min(4088, reply.Length - offset);
                bool last = offset + size == reply.Length;
                // The SPID in every packet header stays 0, where SQL Server puts the session's id
                // there.
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id, 0 });
                stream.Write(reply, offset, size);
                offset += size;
                if (last)
                    return;
            }
        }

        /// <summary>
        /// The T-SQL that SQLite lacks: select top N, getdate(), @@identity and identity columns.
        /// </summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"getdate\(\)", "datetime('now')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, "@@identity", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)", "integer primary key", RegexOptions.IgnoreCase);
            var top = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "select ") + "\nlimit " + top.Groups[1].Value;
            return sql;
        }
    }
}
