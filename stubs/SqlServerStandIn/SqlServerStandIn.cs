// Stand-in for Microsoft SQL Server, for trying and testing ValneNo; it is not SQL Server.
// It speaks the part of the TDS protocol that System.Data.SqlClient uses, on 127.0.0.1 only,
// accepts any login and runs each SQL batch in SQLite (so the SQL is SQLite's).
// Usage: SqlServerStandIn [port] [sqlite-file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

class SqlServerStandIn
{
    const int PacketSize = 4096;
    static string dbFile;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        dbFile = args.Length > 1 ? args[1] : "standin.db";
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SqlServerStandIn listening on 127.0.0.1:" + port + ", SQLite file " + dbFile);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        using (var db = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False"))
        {
            db.Open();
            Task pending = Task.CompletedTask;
            try
            {
                while (ReadMessage(stream, out byte type, out byte[] payload))
                {
                    // Messages of other types, such as RPC requests (0x03) or transaction manager
                    // requests (0x0E), are read and dropped with no reply, whereas SQL Server
                    // answers them.
                    if (type == 0x12) Send(stream, PreLoginReply());
                    else if (type == 0x10) Send(stream, LoginReply());
                    else if (type == 0x01)
                    {
                        // The batch runs beside this loop so that an ATTENTION can interrupt it.
                        byte[] batch = payload;
                        pending.Wait();
                        pending = Task.Run(() => Send(stream, RunBatch(db, batch)));
                    }
                    else if (type == 0x06)
                    {
                        SQLitePCL.raw.sqlite3_interrupt(db.Handle);
                        pending.Wait();
                        Send(stream, Tokens(w => Done(w, 0x20, 0, 0)));
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                SQLitePCL.raw.sqlite3_interrupt(db.Handle);
                try { pending.Wait(); } catch (AggregateException) { }
            }
        }
    }

    static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        payload = null;
        do
        {
            if (!ReadExactly(stream, header)) return false;
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(stream, body)) return false;
            message.Write(body, 0, body.Length);
        } while ((header[1] & 0x01) == 0);
        payload = message.ToArray();
        return true;
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (EndOfStreamException) { return false; }
    }

    static void Send(Stream stream, byte[] payload)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(PacketSize - 8, payload.Length - offset);
            bool last = offset + length == payload.Length;
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = packetId++;
            Buffer.BlockCopy(payload, offset, packet, 8, length);
            stream.Write(packet, 0, packet.Length);
            offset += length;
        } while (offset < payload.Length);
    }

    static byte[] PreLoginReply()
    {
        // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID and MARS.
        byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var reply = new List<byte>();
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            reply.AddRange(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length });
            offset += data[i].Length;
        }
        reply.Add(0xFF);
        foreach (byte[] d in data) reply.AddRange(d);
        return reply.ToArray();
    }

    static byte[] LoginReply()
    {
        return Tokens(w =>
        {
            // ENVCHANGE database, SQL collation and packet size, then LOGINACK for TDS 7.4.
            Token(w, 0xE3, v => { v.Write((byte)1); BVarChar(v, "master"); BVarChar(v, "master"); });
            Token(w, 0xE3, v => { v.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
            Token(w, 0xE3, v => { v.Write((byte)4); BVarChar(v, PacketSize.ToString()); BVarChar(v, PacketSize.ToString()); });
            Token(w, 0xAD, a => { a.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 }); BVarChar(a, "SqlServerStandIn"); a.Write(new byte[] { 15, 0, 0, 1 }); });
            Done(w, 0, 0, 0);
        });
    }

    static byte[] RunBatch(SqliteConnection db, byte[] payload)
    {
        // The ALL_HEADERS block, including any transaction descriptor, is only skipped by its
        // total length, while SQL Server reads it.
        int headers = BitConverter.ToInt32(payload, 0);
        string sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
        return Tokens(w =>
        {
            try
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) WriteResultSet(w, reader);
                        } while (reader.NextResult());
                        reader.Close();
                        int affected = reader.RecordsAffected;
                        Done(w, (ushort)(affected >= 0 ? 0x10 : 0), 0, affected);
                    }
                }
            }
            catch (SqliteException ex)
            {
                Token(w, 0xAA, e =>
                {
                    e.Write(ex.SqliteErrorCode);
                    e.Write(new byte[] { 1, 16 });
                    e.Write((ushort)ex.Message.Length);
                    e.Write(Encoding.Unicode.GetBytes(ex.Message));
                    BVarChar(e, "SqlServerStandIn");
                    BVarChar(e, "");
                    e.Write(1);
                });
                Done(w, 0x02, 0, 0);
            }
        });
    }

    static void WriteResultSet(BinaryWriter w, SqliteDataReader reader)
    {
        int count = reader.FieldCount;
        var rows = new List<object[]>();
        var declared = new string[count];
        while (reader.Read())
        {
            var row = new object[count];
            reader.GetValues(row);
            if (rows.Count == 0)
                for (int i = 0; i < count; i++) declared[i] = reader.GetDataTypeName(i).ToUpperInvariant();
            rows.Add(row);
        }

        // Each column's SQL Server type is chosen from the values read: 'L' bigint, 'F' float,
        // 'B' bit, 'X' varbinary(max), 'D' datetime2 (declared DATETIME holding text), 'N' nvarchar(max).
        var kinds = new char[count];
        // SQL Server describes each column by its declared type. Here a column whose values are
        // all NULL, or a result with no rows, goes as nvarchar(max) whatever was declared.
        w.Write((byte)0x81);
        w.Write((ushort)count);
        for (int i = 0; i < count; i++)
        {
            var values = rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
            if (values.Count == 0) kinds[i] = 'N';
            else if (values.All(v => v is long))
                kinds[i] = (declared[i] == "BIT" || declared[i] == "BOOLEAN") && values.All(v => (long)v == 0 || (long)v == 1) ? 'B' : 'L';
            else if (values.All(v => v is long || v is double)) kinds[i] = 'F';
            else if (values.All(v => v is byte[])) kinds[i] = 'X';
            else if (declared[i] == "DATETIME" && values.All(v => v is string)) kinds[i] = 'D';
            else kinds[i] = 'N';

            w.Write(0);
            w.Write((ushort)0x0001);
            if (kinds[i] == 'L') w.Write(new byte[] { 0x26, 8 });
            else if (kinds[i] == 'F') w.Write(new byte[] { 0x6D, 8 });
            else if (kinds[i] == 'B') w.Write(new byte[] { 0x68, 1 });
            else if (kinds[i] == 'X') w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
            else if (kinds[i] == 'D') w.Write(new byte[] { 0x2A, 7 });
            else w.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            BVarChar(w, reader.GetName(i));
        }

        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < count; i++)
            {
                object v = row[i];
                if (kinds[i] == 'X' || kinds[i] == 'N')
                {
                    // (max) values go as PLP: total length, one chunk, a zero terminator.
                    if (v is DBNull) { w.Write(ulong.MaxValue); continue; }
                    byte[] bytes = kinds[i] == 'X' ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                    w.Write(0);
                }
                else if (v is DBNull) w.Write((byte)0);
                else if (kinds[i] == 'L') { w.Write((byte)8); w.Write((long)v); }
                else if (kinds[i] == 'F') { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                else if (kinds[i] == 'D')
                {
                    // Scale 7: 100 ns ticks since midnight in 5 bytes, then days since 0001-01-01 in 3.
                    DateTime d = DateTime.Parse((string)v, System.Globalization.CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write(BitConverter.GetBytes(d.TimeOfDay.Ticks), 0, 5);
                    w.Write(BitConverter.GetBytes((int)(d.Date.Ticks / TimeSpan.TicksPerDay)), 0, 3);
                }
                else { w.Write((byte)1); w.Write((byte)(long)v); }
            }
        }
        Done(w, 0x11, 0xC1, rows.Count);
    }

    static byte[] Tokens(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        return stream.ToArray();
    }

    static void Done(BinaryWriter w, ushort status, ushort command, long rowCount)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write(command);
        w.Write(rowCount);
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
    {
        byte[] body = Tokens(write);
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
