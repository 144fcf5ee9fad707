// Part of the SQL Server stand-in (see Program.cs), used on machines without SQL Server.
// One client connection: login, SQL batches, RPC (stored procedure) calls and transactions,
// each handed to this connection's own NpgsqlConnection.
//
// Stored procedure conventions (an RPC call of "db.dbo.Name" or "Name"):
//  * The PostgreSQL function with the same name, compared case-insensitively, visible on the
//    search path (dbo, public, sys) is called with named notation: @Param => "param" (case-insensitive).
//    Each value is cast to the declared argument type. Parameters sent with the "default" flag
//    are left out so the function's DEFAULT applies.
//  * OUTPUT parameters: declare OUT (or INOUT) arguments with the same names. The function then
//    returns one row; its columns become the output parameter values (RETURNVALUE tokens).
//    An OUT argument named return_value (integer) becomes the return status; otherwise it is 0.
//    An OUT argument of type refcursor is no output value: its cursor is sent as a result set
//    (a procedure that selects a result and sets OUTPUT parameters).
//  * Result sets: RETURNS TABLE(...) / SETOF ... gives one result set; a scalar result gives a
//    one-row result set; RETURNS refcursor / SETOF refcursor gives one result set per cursor
//    (several result sets). RETURNS void gives none.
//  * A column or OUT argument of the domain type "tinyint" (sys.tinyint) is sent as tinyint.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace Melretro.SQLsafe.Stubs.SqlServer
{
    /// <summary>An error reported to the client with a SQL Server error number.</summary>
    internal sealed class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    internal sealed class RpcParam
    {
        public string Name;
        public bool Output;
        public bool UseDefault;
        public object Value;
        public int Ordinal;
    }

    internal sealed class ProcArg
    {
        public string Name;
        public char Mode;        // i, o, b (inout), v (variadic), t (table column)
        public string Type;      // format_type, used for casts
        public string TypeName;  // pg_type.typname
    }

    internal sealed class ProcInfo
    {
        public string QualifiedName;
        public bool ReturnsSet;
        public string ReturnType;
        public List<ProcArg> Args = new List<ProcArg>();
    }

    internal sealed partial class TdsSession
    {
        private const string ProcQuery =
            @"SELECT quote_ident(n.nspname) || '.' || quote_ident(p.proname), p.proretset, t.typname,
                     coalesce(p.proargnames, '{}'), coalesce(p.proargmodes::text[], '{}'),
                     array(SELECT format_type(a, NULL) FROM unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY u(a, i) ORDER BY i),
                     array(SELECT y.typname::text FROM unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY u(a, i) JOIN pg_type y ON y.oid = a ORDER BY i)
              FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace JOIN pg_type t ON t.oid = p.prorettype
              WHERE lower(p.proname) = lower($1) AND p.prokind = 'f' AND pg_function_is_visible(p.oid)
              ORDER BY p.oid LIMIT 1";

        private static readonly object EmulationLock = new object();
        private static long lastTransaction;

        private readonly TcpClient client;
        private readonly Settings settings;
        private readonly NetworkStream stream;
        private int packetSize = 4096;
        private string user, password, database;
        private NpgsqlConnection pg;
        private NpgsqlTransaction transaction;
        private long transactionDescriptor;
        private readonly object sync = new object();
        private int outstanding;    // requests received and not yet answered
        private bool attention;
        private NpgsqlCommand current;

        public TdsSession(TcpClient client, Settings settings)
        {
            this.client = client;
            this.settings = settings;
            stream = client.GetStream();
        }

        public void Run()
        {
            // A reader thread receives requests; an attention (cancel) arriving while a request
            // runs cancels the PostgreSQL command, and the reply becomes DONE with the attention bit.
            var requests = new BlockingCollection<(byte type, byte[] payload)>();
            var readerThread = new Thread(() => ReadRequests(requests)) { IsBackground = true };
            readerThread.Start();
            try
            {
                foreach (var (type, payload) in requests.GetConsumingEnumerable())
                {
                    var w = new TdsWriter();
                    switch (type)
                    {
                        case PacketType.PreLogin: PreLogin(w); break;
                        case PacketType.Login7:
                            if (!Login(payload, w))
                            {
                                w.Send(stream, packetSize);
                                return;
                            }
                            break;
                        case PacketType.SqlBatch: Batch(payload, w); break;
                        case PacketType.Rpc: Rpc(payload, w); break;
                        case PacketType.TransactionManager: TransactionRequest(payload, w); break;
                        default:
                            w.Message(Token.Error, 50000, 16, "Unsupported TDS packet type " + type, settings.ServerName, "");
                            w.Done(Token.Done, DoneStatus.Error, 0);
                            break;
                    }
                    lock (sync)
                    {
                        outstanding--;
                        current = null;
                        if (attention)
                        {
                            attention = false;
                            w = new TdsWriter();
                            w.Done(Token.Done, DoneStatus.Attention, 0);
                        }
                        w.Send(stream, packetSize);
                    }
                }
            }
            catch (IOException)
            {
                // client went away
            }
            catch (Exception ex)
            {
                Program.Log("session error: " + ex);
            }
            finally
            {
                pg?.Dispose();
                client.Dispose();
            }
        }

        private void ReadRequests(BlockingCollection<(byte, byte[])> requests)
        {
            try
            {
                var reader = new MessageReader(stream);
                while (reader.Read(out byte type, out byte[] payload))
                {
                    lock (sync)
                    {
                        if (type != PacketType.Attention)
                        {
                            outstanding++;
                            requests.Add((type, payload));
                        }
                        else if (outstanding > 0)
                        {
                            attention = true;
                            try { current?.Cancel(); } catch (Exception ex) { Program.Log("cancel failed: " + ex.Message); }
                        }
                        else
                        {
                            var w = new TdsWriter();
                            w.Done(Token.Done, DoneStatus.Attention, 0);
                            w.Send(stream, packetSize);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // connection closed
            }
            requests.CompleteAdding();
        }

        /// <summary>A command on this session's connection that an attention can cancel.</summary>
        private NpgsqlCommand Command(string sql)
        {
            var cmd = new NpgsqlCommand(sql, pg);
            lock (sync)
                current = cmd;
            return cmd;
        }

        // ---- login ----

        private void PreLogin(TdsWriter w)
        {
            // Option table: token, offset (big-endian), length (big-endian); then the data.
            byte[][] options = {
                new byte[] { 11, 0, 0x1B, 0x59, 0, 0 },   // VERSION 11.0.7001
                new byte[] { 2 },                         // ENCRYPTION: NOT_SUP
                new byte[] { 0 },                         // INSTOPT
                new byte[] { 0, 0, 0, 0 },                // THREADID
                new byte[] { 0 },                         // MARS off
            };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte((byte)i);
                w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
                w.Byte(0); w.Byte((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (var o in options)
                w.Bytes(o);
        }

        private bool Login(byte[] p, TdsWriter w)
        {
            string Field(int at)
            {
                int offset = BitConverter.ToUInt16(p, at), chars = BitConverter.ToUInt16(p, at + 2);
                return Encoding.Unicode.GetString(p, offset, chars * 2);
            }

            int requested = BitConverter.ToInt32(p, 8);
            user = Field(40);
            int pwOffset = BitConverter.ToUInt16(p, 44), pwChars = BitConverter.ToUInt16(p, 46);
            var pw = new byte[pwChars * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                int b = p[pwOffset + i] ^ 0xA5;
                pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            password = Encoding.Unicode.GetString(pw);
            string db = Field(68);
            if (string.IsNullOrEmpty(db))
                db = "master";

            try
            {
                // The login name and password are not checked by this server itself but passed on
                // to PostgreSQL, so a login succeeds exactly when PostgreSQL accepts those
                // credentials for the requested database.
                pg = OpenDatabase(db);
            }
            catch (PostgresException ex) when (ex.SqlState == "28P01" || ex.SqlState == "28000")
            {
                Program.Log("login failed for " + user + ": " + ex.MessageText);
                w.Message(Token.Error, 18456, 14, "Login failed for user '" + user + "'.", settings.ServerName, "");
                w.Done(Token.Done, DoneStatus.Error, 0);
                return false;
            }
            catch (Exception ex)
            {
                Program.Log("login error for " + user + ": " + ex.Message);
                w.Message(Token.Error, 4060, 11, "Cannot open database \"" + db + "\" requested by the login. " + ex.Message, settings.ServerName, "");
                w.Done(Token.Done, DoneStatus.Error, 0);
                return false;
            }
            database = db;

            if (requested >= 512 && requested <= 32767)
                packetSize = requested;
            w.EnvChange(1, database, "master");
            w.EnvChangeBytes(7, TypeInfo.Collation, new byte[0]);
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.LengthPrefixed(Token.LoginAck, () =>
            {
                w.Byte(1);                                   // SQL_TSQL
                w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                w.BVarChar("Microsoft SQL Server");
                w.Bytes(new byte[] { 11, 0, 0x1B, 0x59 });   // 11.0.7001
            });
            w.Done(Token.Done, DoneStatus.Final, 0);
            return true;
        }

        private string ConnectionString(string db)
        {
            var b = new NpgsqlConnectionStringBuilder
            {
                Host = settings.PgHost,
                Port = settings.PgPort,
                Username = user,
                Password = password,
                Database = db,
                SearchPath = "dbo,public,sys",
                CommandTimeout = 0,
                Options = "-c sqlserver.server_name=" + settings.ServerName,
                ApplicationName = "SqlServerStandIn",
            };
            return b.ConnectionString;
        }

        /// <summary>
        /// Connects to a PostgreSQL database as the login; master and msdb, which every SQL Server
        /// has, are created when they do not exist yet.
        /// </summary>
        private NpgsqlConnection OpenDatabase(string db)
        {
            var conn = new NpgsqlConnection(ConnectionString(db));
            try
            {
                conn.Open();
            }
            catch (PostgresException ex) when (ex.SqlState == "3D000" && (string.Equals(db, "master", StringComparison.OrdinalIgnoreCase) || string.Equals(db, "msdb", StringComparison.OrdinalIgnoreCase)))
            {
                conn.Dispose();
                using (var admin = new NpgsqlConnection(ConnectionString("postgres")))
                {
                    admin.Open();
                    try
                    {
                        using (var create = new NpgsqlCommand("CREATE DATABASE " + QuoteIdent(db), admin))
                            create.ExecuteNonQuery();
                        Program.Log("created database " + db);
                    }
                    catch (PostgresException e) when (e.SqlState == "42P04")
                    {
                        // created meanwhile by another connection
                    }
                }
                conn = new NpgsqlConnection(ConnectionString(db));
                conn.Open();
            }
            LoadEmulation(conn, db);
            return conn;
        }

        /// <summary>Runs sqlserver_emulation.sql in a database unless this version is already there.</summary>
        private void LoadEmulation(NpgsqlConnection conn, string db)
        {
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settings.EmulationSql))).Substring(0, 16);
            const string check = "SELECT prosrc FROM pg_proc WHERE oid = to_regprocedure('sys.stand_in_version()')";
            try
            {
                lock (EmulationLock)
                {
                    using (var cmd = new NpgsqlCommand(check, conn))
                        if ((cmd.ExecuteScalar() as string ?? "").Contains(hash))
                            return;
                    string sql = settings.EmulationSql +
                        "\nCREATE OR REPLACE FUNCTION sys.stand_in_version() RETURNS text LANGUAGE sql AS $v$SELECT '" + hash + "'$v$;\n";
                    using (var cmd = new NpgsqlCommand(sql, conn))
                        cmd.ExecuteNonQuery();
                    Program.Log("loaded sqlserver_emulation.sql into " + db);
                }
            }
            catch (PostgresException ex)
            {
                Program.Log("could not load sqlserver_emulation.sql into " + db + ": " + ex.MessageText);
            }
        }

        private static string QuoteIdent(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private void UseDatabase(string db, TdsWriter w)
        {
            if (db == database)
                return;
            // USE fails here inside a client transaction, because switching databases opens a new
            // PostgreSQL connection and the transaction belongs to the old one; SQL Server allows
            // USE inside a transaction.
            if (transaction != null)
                throw new SqlError(50000, "USE is not supported by the stand-in inside a transaction.");
            var conn = OpenDatabase(db);
            pg.Dispose();
            pg = conn;
            w.EnvChange(1, db, database);
            database = db;
        }

        // ---- SQL batch ----

        private void Batch(byte[] payload, TdsWriter w)
        {
            var r = new TdsReader(payload);
            r.AllHeaders();
            string sql = Encoding.Unicode.GetString(payload, r.Pos, payload.Length - r.Pos);
            try
            {
                string db = SqlText.SplitUse(ref sql);
                if (db != null)
                    UseDatabase(db, w);
                var arguments = new List<RpcParam>();
                string proc = SqlText.ExecProcedure(sql, arguments);
                if (proc != null)
                    CallProcedure(proc, arguments, w, true);
                else
                    sql = SqlText.Translate(sql);
                if (proc == null && sql.Trim().Trim(';').Trim().Length > 0)
                {
                    using (var cmd = Command(sql))
                        RunCommand(cmd, w, Token.Done, null);
                }
                w.Done(Token.Done, DoneStatus.Final, 0);
            }
            catch (Exception ex)
            {
                // An error ends the whole batch here, since the batch runs as one PostgreSQL
                // command; SQL Server goes on with the next statement after most errors.
                WriteError(w, ex, Token.Done, false, "");
            }
        }

        /// <summary>Sends every result set of the command, then a count for data changes.</summary>
        private void RunCommand(NpgsqlCommand cmd, TdsWriter w, byte doneToken, Dictionary<string, string> declared)
        {
            using (var reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        long rows = WriteResultSet(reader, w, declared);
                        w.Done(doneToken, DoneStatus.More | DoneStatus.Count, rows);
                    }
                } while (reader.NextResult());
                if (reader.RecordsAffected >= 0)
                    w.Done(doneToken, DoneStatus.More | DoneStatus.Count, reader.RecordsAffected, 0xC3);
            }
        }

        private long WriteResultSet(NpgsqlDataReader reader, TdsWriter w, Dictionary<string, string> declared)
        {
            int n = reader.FieldCount;
            // All rows are read into memory before the column metadata goes out, because each
            // column's TDS type is chosen with its values in hand; SQL Server streams rows as they
            // are produced.
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[n];
                reader.GetValues(row);
                rows.Add(row);
            }

            var types = new TypeInfo[n];
            w.Byte(Token.ColMetadata);
            w.UShort((ushort)n);
            for (int i = 0; i < n; i++)
            {
                string name = reader.GetName(i);
                string declaredType = null;
                declared?.TryGetValue(name, out declaredType);
                int column = i;
                types[i] = TypeInfo.ForColumn(reader.GetFieldType(i), declaredType, rows.ConvertAll(row => row[column]));
                w.UInt(0);          // user type
                // Every column is reported as nullable with user type 0, whatever PostgreSQL knows
                // of the column; SQL Server sends each column's real nullability.
                w.UShort(0x0001);   // nullable
                types[i].WriteTypeInfo(w);
                w.BVarChar(name == "?column?" ? "" : name);
            }
            foreach (var row in rows)
            {
                w.Byte(Token.Row);
                for (int i = 0; i < n; i++)
                    types[i].WriteValue(w, row[i]);
            }
            return rows.Count;
        }

        private void WriteError(TdsWriter w, Exception ex, byte doneToken, bool more, string proc)
        {
            int number = 50000;
            string message = ex.Message;
            if (ex is PostgresException pe)
                message = pe.MessageText + (string.IsNullOrEmpty(pe.Detail) ? "" : " " + pe.Detail);
            else if (ex is SqlError se)
                number = se.Number;
            else if (!(ex is NpgsqlException) && !(ex is OperationCanceledException))
                Program.Log("error: " + ex);
            // Every error goes out with severity 16, and errors raised by PostgreSQL keep number
            // 50000 instead of the number SQL Server would give the same failure; only a SqlError
            // carries a SQL Server number.
            w.Message(Token.Error, number, 16, message, settings.ServerName, proc);
            w.Done(doneToken, (ushort)(DoneStatus.Error | (more ? DoneStatus.More : 0)), 0);
        }

        // ---- RPC ----

        private void Rpc(byte[] payload, TdsWriter w)
        {
            var r = new TdsReader(payload);
            r.AllHeaders();
            while (!r.AtEnd)
            {
                string proc = "";
                try
                {
                    int nameLength = r.UShort();
                    // Only system procedure number 10, sp_executesql, is handled; SQL Server also
                    // serves the other numbered system procedures, such as sp_prepare and
                    // sp_execute, which here go to the ordinary procedure lookup under a fixed
                    // name.
                    proc = nameLength != 0xFFFF ? r.Unicode(nameLength) : r.UShort() == 10 ? "sp_executesql" : "(unsupported system procedure id)";
                    r.UShort(); // option flags
                    var ps = new List<RpcParam>();
                    while (!r.AtEnd && r.Data[r.Pos] != 0xFF && r.Data[r.Pos] != 0xFE && r.Data[r.Pos] != 0x80)
                    {
                        var p = new RpcParam { Ordinal = ps.Count, Name = r.BVarChar() };
                        byte status = r.Byte();
                        p.Output = (status & 0x01) != 0;
                        p.UseDefault = (status & 0x02) != 0;
                        var type = TypeInfo.Read(r);
                        p.Value = type.ReadValue(r);
                        ps.Add(p);
                    }
                    if (!r.AtEnd)
                        r.Byte();   // batch separator
                    bool more = !r.AtEnd;
                    if (proc == "sp_executesql")
                        ExecuteSql(ps, w, more);
                    else
                        CallProcedure(proc, ps, w, more);
                }
                catch (Exception ex)
                {
                    WriteError(w, ex, Token.DoneProc, false, proc);
                    return;
                }
            }
        }

        private void ExecuteSql(List<RpcParam> ps, TdsWriter w, bool more)
        {
            string sql = ps.Count > 0 ? ps[0].Value as string : null;
            if (sql == null)
                throw new SqlError(50000, "sp_executesql without statement text");
            string db = SqlText.SplitUse(ref sql);
            if (db != null)
                UseDatabase(db, w);
            if (!Backup(sql, ps) && !Restore(sql, ps))
            {
                using (var cmd = Command(SqlText.Translate(sql)))
                {
                    for (int i = 2; i < ps.Count; i++)
                    {
                        var p = new NpgsqlParameter(ps[i].Name.TrimStart('@'), ps[i].Value);
                        if (ps[i].Value is string || ps[i].Value is DBNull)
                            p.NpgsqlDbType = NpgsqlDbType.Unknown;  // typed by PostgreSQL like a literal
                        cmd.Parameters.Add(p);
                    }
                    RunCommand(cmd, w, Token.DoneInProc, null);
                }
            }
            WriteReturnStatus(w, 0);
            w.Done(Token.DoneProc, more ? DoneStatus.More : DoneStatus.Final, 0);
        }

        private ProcInfo FindProcedure(string proc)
        {
            // db.dbo.name, [dbo].[name], name -> name
            string name = proc.Substring(proc.LastIndexOf('.') + 1).Trim('[', ']', '"');
            ProcInfo info;
            using (var cmd = Command(ProcQuery))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = name });
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
                    info = new ProcInfo
                    {
                        QualifiedName = reader.GetString(0),
                        ReturnsSet = reader.GetBoolean(1),
                        ReturnType = reader.GetString(2),
                    };
                    var names = (string[])reader.GetValue(3);
                    var modes = (string[])reader.GetValue(4);
                    var types = (string[])reader.GetValue(5);
                    var typeNames = (string[])reader.GetValue(6);
                    for (int i = 0; i < types.Length; i++)
                    {
                        info.Args.Add(new ProcArg
                        {
                            Name = i < names.Length ? names[i] : "",
                            Mode = i < modes.Length ? modes[i][0] : 'i',
                            Type = types[i],
                            TypeName = typeNames[i],
                        });
                    }
                }
            }
            return info;
        }

        private void CallProcedure(string proc, List<RpcParam> ps, TdsWriter w, bool more)
        {
            var info = FindProcedure(proc);
            var args = new List<string>();
            var declared = new Dictionary<string, string>();
            int returnStatus = 0;
            var outputs = new Dictionary<string, (TypeInfo type, object value)>(StringComparer.OrdinalIgnoreCase);

            using (var cmd = Command(null))
            {
                foreach (var p in ps)
                {
                    string name = p.Name.TrimStart('@');
                    var arg = info.Args.Find(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (arg == null)
                        throw new SqlError(8145, p.Name + " is not a parameter for procedure " + proc + ".");
                    if (arg.Mode == 'o' || arg.Mode == 't' || p.UseDefault)
                        continue;
                    cmd.Parameters.Add(new NpgsqlParameter { Value = p.Value });
                    args.Add(QuoteIdent(arg.Name) + " => $" + cmd.Parameters.Count + "::" + arg.Type);
                }
                foreach (var a in info.Args)
                    if (a.Mode == 'o' || a.Mode == 'b' || a.Mode == 't')
                        declared[a.Name] = a.TypeName;

                string call = info.QualifiedName + "(" + string.Join(", ", args) + ")";
                bool hasOutArgs = info.Args.Exists(a => a.Mode == 'o' || a.Mode == 'b');

                if (info.ReturnType == "void" && !info.ReturnsSet)
                {
                    cmd.CommandText = "SELECT " + call;
                    cmd.ExecuteNonQuery();
                }
                else if (info.ReturnType == "refcursor")
                {
                    RunCursors(cmd, "SELECT * FROM " + call, w);
                }
                else if (hasOutArgs && !info.ReturnsSet)
                {
                    using var own = transaction == null && info.Args.Exists(a => a.TypeName == "refcursor") ? pg.BeginTransaction() : null;
                    var cursors = new List<string>();
                    cmd.CommandText = "SELECT * FROM " + call;
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string name = reader.GetName(i);
                                object value = reader.GetValue(i);
                                if (name.Equals("return_value", StringComparison.OrdinalIgnoreCase))
                                    returnStatus = value is DBNull ? 0 : Convert.ToInt32(value);
                                else if (declared.GetValueOrDefault(name) == "refcursor")
                                {
                                    if (!(value is DBNull))
                                        cursors.Add((string)value);
                                }
                                else
                                    outputs[name] = (TypeInfo.ForColumn(reader.GetFieldType(i), declared.GetValueOrDefault(name), new[] { value }), value);
                            }
                        }
                    }
                    FetchCursors(cursors, w);
                    own?.Commit();
                }
                else
                {
                    cmd.CommandText = "SELECT * FROM " + call;
                    RunCommand(cmd, w, Token.DoneInProc, declared);
                }
            }

            WriteReturnStatus(w, returnStatus);
            foreach (var p in ps)
            {
                if (!p.Output || !outputs.TryGetValue(p.Name.TrimStart('@'), out var output))
                    continue;
                w.Byte(Token.ReturnValue);
                w.UShort((ushort)p.Ordinal);
                w.BVarChar(p.Name.StartsWith("@") ? p.Name : "@" + p.Name);
                w.Byte(0x01);       // output parameter
                w.UInt(0);          // user type
                w.UShort(0x0001);   // nullable
                output.type.WriteTypeInfo(w);
                output.type.WriteValue(w, output.value);
            }
            w.Done(Token.DoneProc, more ? DoneStatus.More : DoneStatus.Final, 0);
        }

        /// <summary>Calls a function returning refcursor(s) and sends each cursor as a result set.</summary>
        private void RunCursors(NpgsqlCommand cmd, string sql, TdsWriter w)
        {
            // The cursors live in a transaction of their own unless the client has one; it is
            // rolled back when the call fails, so the session's next command does not fail.
            using (var own = transaction == null ? pg.BeginTransaction() : null)
            {
                cmd.CommandText = sql;
                var cursors = new List<string>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        if (!reader.IsDBNull(0))
                            cursors.Add(reader.GetString(0));
                FetchCursors(cursors, w);
                own?.Commit();
            }
        }

        private void FetchCursors(List<string> cursors, TdsWriter w)
        {
            foreach (var cursor in cursors)
            {
                using (var fetch = Command("FETCH ALL FROM " + QuoteIdent(cursor)))
                using (var reader = fetch.ExecuteReader())
                {
                    long rows = WriteResultSet(reader, w, null);
                    w.Done(Token.DoneInProc, DoneStatus.More | DoneStatus.Count, rows);
                }
            }
        }

        private static void WriteReturnStatus(TdsWriter w, int status)
        {
            w.Byte(Token.ReturnStatus);
            w.Int(status);
        }

        // ---- transactions ----

        private void TransactionRequest(byte[] payload, TdsWriter w)
        {
            var r = new TdsReader(payload);
            r.AllHeaders();
            ushort request = r.UShort();
            try
            {
                byte[] descriptor = BitConverter.GetBytes(transactionDescriptor);
                switch (request)
                {
                    case 5: // TM_BEGIN_XACT
                    {
                        byte isolation = r.Byte();
                        if (transaction != null)
                            throw new SqlError(50000, "A transaction is already active on this connection.");
                        // PostgreSQL runs READ UNCOMMITTED as READ COMMITTED, so the dirty reads
                        // that SQL Server allows at level 1 do not happen here; snapshot (5) maps
                        // to REPEATABLE READ, which in PostgreSQL reads from one snapshot.
                        transaction = pg.BeginTransaction(isolation == 1 ? IsolationLevel.ReadUncommitted
                            : isolation == 3 || isolation == 5 ? IsolationLevel.RepeatableRead
                            : isolation == 4 ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
                        transactionDescriptor = Interlocked.Increment(ref lastTransaction);
                        w.EnvChangeBytes(8, BitConverter.GetBytes(transactionDescriptor), new byte[0]);
                        break;
                    }
                    case 7: // TM_COMMIT_XACT
                        if (transaction == null)
                            throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                        EndTransaction(true);
                        w.EnvChangeBytes(9, new byte[0], descriptor);
                        break;
                    case 8: // TM_ROLLBACK_XACT
                    {
                        string savepoint = r.BVarChar();
                        if (transaction == null)
                            throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                        if (savepoint.Length > 0)
                        {
                            transaction.Rollback(savepoint);
                            break;
                        }
                        EndTransaction(false);
                        w.EnvChangeBytes(10, new byte[0], descriptor);
                        break;
                    }
                    case 9: // TM_SAVE_XACT
                        if (transaction == null)
                            throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
                        transaction.Save(r.BVarChar());
                        break;
                    default:
                        throw new SqlError(50000, "Transaction manager request " + request + " is not supported by the stand-in.");
                }
                w.Done(Token.Done, DoneStatus.Final, 0);
            }
            catch (Exception ex)
            {
                WriteError(w, ex, Token.Done, false, "");
            }
        }

        private void EndTransaction(bool commit)
        {
            var t = transaction;
            transaction = null;
            transactionDescriptor = 0;
            try
            {
                if (commit)
                    t.Commit();
                else
                    t.Rollback();
            }
            finally
            {
                t.Dispose();
            }
        }
    }
}
