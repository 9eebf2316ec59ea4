// Stand-in for Microsoft SQL Server, which can't be had here. A TDS listener on 127.0.0.1 that speaks the
// part of TDS 7.4 that System.Data.SqlClient sends for HX_DAL (pre-login, login, SQL batches, stored
// procedure calls, transactions), and runs every statement on SQLite, one SQLite file per listener.
// `CREATE PROCEDURE name @a nvarchar(50) AS body`, sent as a batch, keeps the body in that file; a call
// runs the body with the call's parameters bound by name. Start: dotnet run --project stubs/SqlServer -- PORT FILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string file;

        public TdsServer(int port, string file)
        {
            this.file = file;
            using (var db = Open())
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS stand_in_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)";
                cmd.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            using var server = new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}, file {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => listener.Stop();

        internal SqliteConnection Open()
        {
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL";
            cmd.ExecuteNonQuery();
            return db;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { } // the listener was stopped
            catch (ObjectDisposedException) { }
        }
    }

    internal sealed class Session
    {
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const byte IntN = 0x26, FltN = 0x6D, NVarChar = 0xE7;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TdsServer server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter w;
        private SqliteConnection db;
        private SqliteTransaction tx;
        private long transactions;
        private long lastDone;

        public Session(TdsServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
            w = new BinaryWriter(output, Encoding.Unicode);
        }

        public void Run()
        {
            using (client)
            using (db = server.Open())
            {
                try
                {
                    while (true)
                    {
                        var (type, msg) = Receive();
                        output.SetLength(0);
                        lastDone = -1;
                        try
                        {
                            Handle(type, msg);
                        }
                        catch (Exception e)
                        {
                            Error(e.Message);
                        }
                        Send();
                    }
                }
                catch (IOException) { } // the client closed the connection
            }
        }

        private (byte, byte[]) Receive()
        {
            var header = new byte[8];
            var msg = new MemoryStream();
            do
            {
                stream.ReadExactly(header);
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                msg.Write(data);
            } while ((header[1] & 0x01) == 0);
            return (header[0], msg.ToArray());
        }

        private void Send()
        {
            var data = output.ToArray();
            if (lastDone >= 0)
                data[lastDone + 1] &= unchecked((byte)~DoneMore); // the final DONE
            byte id = 1;
            int offset = 0;
            do
            {
                int n = Math.Min(4088, data.Length - offset);
                byte status = (byte)(offset + n == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
                stream.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
        }

        private void Handle(byte type, byte[] msg)
        {
            switch (type)
            {
                // Unlike SQL Server, no encryption is offered, and the clients here connect with
                // Encrypt=false.
                case 0x12: // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
                    w.Write(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                        16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
                    return;
                // Unlike SQL Server, any login is accepted: the LOGIN7 message is never read, so
                // user name and password go unchecked.
                case 0x10: // LOGIN7
                    const string name = "SQL Server stand-in";
                    w.Write((byte)0xAD);
                    w.Write((ushort)(1 + 4 + 1 + 2 * name.Length + 4));
                    w.Write((byte)1);
                    w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    BVarChar(name);
                    w.Write(new byte[] { 16, 0, 0, 0 });
                    EnvChange(7, Collation, Array.Empty<byte>());
                    Done(0, 0, 0);
                    return;
            }
            int pos = BitConverter.ToInt32(msg, 0); // past ALL_HEADERS
            switch (type)
            {
                case 0x01:
                    Batch(Encoding.Unicode.GetString(msg, pos, msg.Length - pos));
                    break;
                case 0x03:
                    Rpc(msg, pos);
                    break;
                case 0x0E:
                    Transaction(BitConverter.ToUInt16(msg, pos));
                    break;
                default:
                    throw new NotSupportedException($"TDS message type 0x{type:X2} is not served by this stand-in.");
            }
        }

        /// <summary>
        /// Statements run as SQLite SQL, not T-SQL, so only syntax that SQLite also accepts works;
        /// a CREATE PROCEDURE is not compiled, its parameter list is dropped and only the text
        /// after AS is kept.
        /// </summary>
        private void Batch(string text)
        {
            var create = Regex.Match(text, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+?)(?:\s+@.*?)?\s+AS\s+(.*)$",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!create.Success)
            {
                Execute(text, new Dictionary<string, object>());
                return;
            }
            // INSERT OR REPLACE makes a second CREATE PROCEDURE of the same name (names compare
            // case-insensitively) silently replace the first, where SQL Server reports an error.
            using (var cmd = Command("INSERT OR REPLACE INTO stand_in_procedures (name, body) VALUES (@name, @body)"))
            {
                cmd.Parameters.AddWithValue("@name", create.Groups[1].Value);
                cmd.Parameters.AddWithValue("@body", create.Groups[2].Value);
                cmd.ExecuteNonQuery();
            }
            Done(0, 0, 0);
        }

        private void Rpc(byte[] msg, int pos)
        {
            int length = BitConverter.ToUInt16(msg, pos);
            if (length == 0xFFFF)
                throw new NotSupportedException("Procedure ids are not served by this stand-in.");
            string procedure = Encoding.Unicode.GetString(msg, pos + 2, 2 * length);
            pos += 2 + 2 * length + 2; // name, option flags
            var args = new Dictionary<string, object>();
            while (pos < msg.Length)
            {
                string name = Encoding.Unicode.GetString(msg, pos + 1, 2 * msg[pos]);
                pos += 1 + 2 * msg[pos] + 1; // name, status
                // Only nvarchar parameters are accepted, where SQL Server takes parameters of any
                // type.
                if (msg[pos] != NVarChar)
                    throw new NotSupportedException($"Parameter {name}: only nvarchar is served by this stand-in.");
                bool plp = BitConverter.ToUInt16(msg, pos + 1) == 0xFFFF;
                pos += 1 + 2 + Collation.Length;
                var value = new MemoryStream();
                if (plp)
                {
                    bool isNull = BitConverter.ToUInt64(msg, pos) == ulong.MaxValue;
                    pos += 8;
                    for (int chunk = 0; !isNull && (chunk = BitConverter.ToInt32(msg, pos)) != 0; pos += 4 + chunk)
                        value.Write(msg, pos + 4, chunk);
                    args[name] = isNull ? DBNull.Value : Encoding.Unicode.GetString(value.ToArray());
                    pos += isNull ? 0 : 4; // the 0 chunk that ends the value
                }
                else
                {
                    int n = BitConverter.ToUInt16(msg, pos);
                    args[name] = n == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(msg, pos + 2, n);
                    pos += 2 + (n == 0xFFFF ? 0 : n);
                }
            }
            object body;
            using (var cmd = Command("SELECT body FROM stand_in_procedures WHERE name = @name"))
            {
                cmd.Parameters.AddWithValue("@name", procedure);
                body = cmd.ExecuteScalar();
            }
            if (body == null)
                throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");
            Execute((string)body, args);
        }

        private void Transaction(ushort request)
        {
            var descriptor = BitConverter.GetBytes(transactions);
            switch (request)
            {
                case 5: // begin
                    tx = db.BeginTransaction();
                    descriptor = BitConverter.GetBytes(++transactions);
                    EnvChange(8, descriptor, Array.Empty<byte>());
                    break;
                case 7: // commit
                    tx.Commit();
                    tx = null;
                    EnvChange(9, Array.Empty<byte>(), descriptor);
                    break;
                case 8: // rollback
                    tx?.Rollback();
                    tx = null;
                    EnvChange(10, Array.Empty<byte>(), descriptor);
                    break;
                default:
                    throw new NotSupportedException($"Transaction request {request} is not served by this stand-in.");
            }
            Done(0, 0, 0);
        }

        // Runs the statements one at a time, split by SQLite's own parser, so each gets its own DONE.
        private void Execute(string sql, Dictionary<string, object> args)
        {
            for (string rest = sql; ; )
            {
                if (raw.sqlite3_prepare_v2(db.Handle, rest, out sqlite3_stmt stmt, out rest) != raw.SQLITE_OK)
                    throw new SqliteException(raw.sqlite3_errmsg(db.Handle).utf8_to_string(), raw.sqlite3_errcode(db.Handle));
                string text;
                using (stmt)
                {
                    if (stmt == null || stmt.IsInvalid)
                        break;
                    text = raw.sqlite3_sql(stmt).utf8_to_string();
                }
                using var cmd = Command(text);
                foreach (var arg in args)
                    cmd.Parameters.AddWithValue(arg.Key, arg.Value);
                using var reader = cmd.ExecuteReader();
                if (reader.FieldCount > 0)
                    ResultSet(reader);
                else if (Regex.IsMatch(text, @"^\s*(INSERT|UPDATE|DELETE|REPLACE)\b", RegexOptions.IgnoreCase))
                    Done(DoneCount, 0, reader.RecordsAffected);
                else
                    Done(0, 0, 0); // no row count, as for CREATE TABLE
            }
            if (lastDone < 0)
                Done(0, 0, 0);
        }

        private SqliteCommand Command(string text)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = text;
            cmd.Transaction = tx;
            return cmd;
        }

        // Column types come from the values: integers as bigint, reals as float, the rest as nvarchar(max).
        private void ResultSet(SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // Unlike SQL Server, which reports each column's declared type, the type comes from
            // the values: integers always come back as 8-byte integers, so an int column or
            // count(*) reads as long; values 1 and 2.5 give float, while 1 and 'a' give nvarchar.
            // A column holding only NULLs falls back to its declared type name.
            var types = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                var values = rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList();
                string declared = values.Count > 0 ? "" : reader.GetDataTypeName(i).ToUpperInvariant();
                types[i] = values.Count > 0 ? (values.All(v => v is long) ? IntN : values.All(v => v is long || v is double) ? FltN : NVarChar)
                    : declared.Contains("INT") ? IntN : new[] { "REAL", "FLOA", "DOUB" }.Any(declared.Contains) ? FltN : NVarChar;
                w.Write(0u); // user type
                w.Write((ushort)0x0001); // nullable
                w.Write(types[i]);
                if (types[i] == NVarChar)
                {
                    w.Write((ushort)0xFFFF);
                    w.Write(Collation);
                }
                else
                    w.Write((byte)8);
                BVarChar(reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == NVarChar)
                    {
                        if (row[i] == DBNull.Value)
                        {
                            w.Write(ulong.MaxValue);
                            continue;
                        }
                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            w.Write(bytes.Length);
                            w.Write(bytes);
                        }
                        w.Write(0);
                    }
                    else if (row[i] == DBNull.Value)
                        w.Write((byte)0);
                    else
                    {
                        w.Write((byte)8);
                        if (types[i] == IntN)
                            w.Write((long)row[i]);
                        else
                            w.Write(Convert.ToDouble(row[i]));
                    }
                }
            }
            Done(DoneCount, 0xC1, rows.Count);
        }

        /// <summary>
        /// Every error goes out with number 50000, state 1 and class 16 whatever its cause,
        /// carrying the SQLite or .NET exception text, unlike SQL Server's own number and message
        /// for each error.
        /// </summary>
        private void Error(string message)
        {
            const string name = "stand-in";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * name.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1); // state
            w.Write((byte)16); // class
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(name);
            BVarChar("");
            w.Write(1); // line
            Done(DoneError, 0, 0);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
            w.Write(type);
            w.Write((byte)newValue.Length);
            w.Write(newValue);
            w.Write((byte)oldValue.Length);
            w.Write(oldValue);
        }

        // Every DONE is written with DONE_MORE; Send clears it on the last one.
        private void Done(ushort status, ushort command, long count)
        {
            w.Flush();
            lastDone = output.Position;
            w.Write((byte)0xFD);
            w.Write((ushort)(status | DoneMore));
            w.Write(command);
            w.Write((ulong)count);
        }

        private void BVarChar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
