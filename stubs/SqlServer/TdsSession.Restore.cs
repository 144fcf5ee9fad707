// Part of the SQL Server stand-in (see Program.cs), used on machines without SQL Server.
// RESTORE DATABASE|LOG @db FROM VIRTUAL_DEVICE = @set[, VIRTUAL_DEVICE = @device ...] [WITH ...] and
// RESTORE VERIFYONLY FROM VIRTUAL_DEVICE = ..., every value a parameter: the backup's bytes are read from the client's
// virtual device set (stubs/Vdi) as read commands of the set's largest transfer, chunk k from
// device k mod the device count (as BACKUP sent them, TdsSession.Backup.cs), until a device answers
// end of file or sends less than a whole transfer; they are a pg_dump archive. VERIFYONLY checks
// that pg_restore reads its table of contents. RESTORE loads it into the target database, which it
// drops and creates first (every backup kind holds a whole dump, so a differential or log restore
// replaces the database too):
//   - an existing database is replaced only WITH REPLACE or when an earlier restore left it
//     restoring (NORECOVERY, STANDBY); RESTORE LOG needs such a database;
//   - NORECOVERY leaves the database RESTORING, STANDBY leaves it readable and read-only (the undo
//     file is not written), RECOVERY (the default) brings it online;
//   - STOPAT on RESTORE LOG: a log backup taken after that time (pg_restore's "Archive created at")
//     is not loaded, so the database stays as the backup restored before it left it;
//   - MOVE 'logical' TO 'physical': the logical name must name a file of the backed-up database
//     (db or db_log, as sys.master_files names them); PostgreSQL keeps its own files, so the
//     physical name is not used.
// A database's restore state is its PostgreSQL comment (RESTORING or STANDBY), which sys.databases shows.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;

namespace Melretro.SQLsafe.Stubs.SqlServer
{
    internal sealed partial class TdsSession
    {
        private static readonly Regex RestoreStatement = new Regex(
            @"^\s*RESTORE\s+(?:(?<kind>DATABASE|LOG)\s+(?<db>@\w+)|(?<kind>VERIFYONLY))\s+FROM\s+(?<devices>.+?)(?:\s+WITH\s+(?<options>.*?))?\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex MoveOption = new Regex(@"^\s*MOVE\s+(?<logical>.+?)\s+TO\s+(?<physical>.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private const uint VdcRead = 1, ErrorHandleEof = 0x80070026;

        /// <summary>Runs a RESTORE statement from virtual devices; false for any other statement.</summary>
        private bool Restore(string sql, List<RpcParam> ps)
        {
            var m = RestoreStatement.Match(sql);
            if (!m.Success)
                return false;
            string kind = m.Groups["kind"].Value.ToUpperInvariant();
            string statement = "RESTORE " + kind;
            string db = kind == "VERIFYONLY" ? null : StatementValue(m.Groups["db"].Value, ps);
            var devices = VirtualDevices(m.Groups["devices"].Value, ps, "restores from");
            bool replace = false, noRecovery = false, standby = false;
            DateTime? stopAt = null;
            var moves = new List<string>();
            foreach (string option in m.Groups["options"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = option.Split('=', 2);
                string key = pair[0].Trim().ToUpperInvariant();
                var move = MoveOption.Match(option);
                if (key == "REPLACE")
                    replace = true;
                else if (key == "NORECOVERY")
                    noRecovery = true;
                else if (key == "STANDBY")
                    standby = true;
                else if (key == "STOPAT" && pair.Length == 2)
                    stopAt = DateTime.Parse(StatementValue(pair[1], ps), CultureInfo.CurrentCulture);
                else if (move.Success)
                    moves.Add(StatementValue(move.Groups["logical"].Value, ps));
            }

            string file = Path.Combine(Path.GetTempPath(), "sqlsafe-restore-" + Guid.NewGuid().ToString("N") + ".dump");
            try
            {
                long size = ReceiveDump(devices, file, statement);
                string source;
                DateTime created = ReadDumpHeader(file, statement, out source);
                if (kind == "VERIFYONLY")
                {
                    Program.Log(statement + ": " + size + " bytes read, the backup set is valid");
                    return true;
                }
                foreach (string logical in moves)
                {
                    if (!logical.Equals(source, StringComparison.OrdinalIgnoreCase) && !logical.Equals(source + "_log", StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(3234, "Logical file '" + logical + "' is not part of database '" + db + "'. Use RESTORE FILELISTONLY to list the logical file names. " + statement + " is terminating abnormally.");
                }
                using (var admin = new NpgsqlConnection(ConnectionString("postgres")))
                {
                    admin.Open();
                    string state = null;
                    bool exists = false;
                    using (var cmd = new NpgsqlCommand("SELECT shobj_description(oid, 'pg_database') FROM pg_database WHERE datname = $1", admin))
                    {
                        cmd.Parameters.Add(new NpgsqlParameter { Value = db });
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                exists = true;
                                state = reader.IsDBNull(0) ? null : reader.GetString(0);
                            }
                        }
                    }
                    bool restoring = state == "RESTORING" || state == "STANDBY";
                    if (kind == "LOG" && !restoring)
                        throw new SqlError(3117, "The log or differential backup cannot be restored because no files are ready to rollforward. " + statement + " is terminating abnormally.");
                    if (exists && !restoring && !replace)
                        throw new SqlError(3154, "The database '" + db + "' already exists and is not being restored; specify WITH REPLACE to overwrite it. " + statement + " is terminating abnormally.");
                    bool load = !(kind == "LOG" && stopAt.HasValue && created > stopAt.Value);
                    if (load)
                        LoadDump(admin, db, file, statement);
                    string comment = noRecovery ? "'RESTORING'" : standby ? "'STANDBY'" : "NULL";
                    using (var cmd = new NpgsqlCommand("COMMENT ON DATABASE " + QuoteIdent(db) + " IS " + comment + "; ALTER DATABASE " + QuoteIdent(db)
                        + (standby ? " SET default_transaction_read_only = on" : " RESET default_transaction_read_only"), admin))
                        cmd.ExecuteNonQuery();
                    Program.Log(statement + " " + db + ": " + (load ? size + " bytes loaded" : "backup taken after STOPAT not loaded") + ", " + (noRecovery ? "restoring" : standby ? "standby" : "online"));
                }
                return true;
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>Reads the backup's bytes from the devices into file; returns their size.</summary>
        private static long ReceiveDump(List<string> devices, string file, string statement)
        {
            int maxTransfer;
            var sockets = OpenDevices(devices, statement, out maxTransfer);
            var offsets = new ulong[devices.Count];
            try
            {
                long size = 0;
                using (var output = File.Create(file))
                {
                    for (int k = 0; ; k++)
                    {
                        int d = k % devices.Count;
                        Request(sockets[d], VdcRead, maxTransfer, offsets[d]);
                        byte[] completion = Receive(sockets[d], 16, devices[d], statement);
                        uint status = BitConverter.ToUInt32(completion, 0);
                        int count = (int)BitConverter.ToUInt32(completion, 4);
                        if (status == ErrorHandleEof || (status == 0 && count == 0))
                            break;
                        if (status != 0)
                            throw new SqlError(3203, "Read on \"" + devices[d] + "\" failed: " + status + ". " + statement + " is terminating abnormally.");
                        output.Write(Receive(sockets[d], count, devices[d], statement), 0, count);
                        offsets[d] += (ulong)count;
                        size += count;
                        if (count < maxTransfer)
                            break;
                    }
                }
                foreach (var socket in sockets)
                    socket.Shutdown(SocketShutdown.Send);
                return size;
            }
            finally
            {
                foreach (var socket in sockets)
                    socket.Dispose();
            }
        }

        /// <summary>
        /// pg_restore's table of contents of the dump: the time it was taken (local time) and the
        /// database it was taken of. A file that is not a dump fails the statement.
        /// </summary>
        private static DateTime ReadDumpHeader(string file, string statement, out string database)
        {
            var start = new ProcessStartInfo("pg_restore") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add("--list");
            start.ArgumentList.Add(file);
            start.Environment["TZ"] = "UTC";
            using (var list = Process.Start(start))
            {
                Task<string> errors = list.StandardError.ReadToEndAsync();
                string toc = list.StandardOutput.ReadToEnd();
                list.WaitForExit();
                var created = Regex.Match(toc, @"Archive created at (\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)");
                var name = Regex.Match(toc, @"dbname: (.*)");
                if (list.ExitCode != 0 || !created.Success || !name.Success)
                    throw new SqlError(3013, "The backup set is not valid: " + errors.Result.Trim() + " " + statement + " is terminating abnormally.");
                database = name.Groups[1].Value.Trim();
                return DateTime.SpecifyKind(DateTime.ParseExact(created.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), DateTimeKind.Utc).ToLocalTime();
            }
        }

        /// <summary>Drops and creates the database, loads the dump into it and gives it the stand-in's system objects.</summary>
        private void LoadDump(NpgsqlConnection admin, string db, string file, string statement)
        {
            using (var cmd = new NpgsqlCommand("DROP DATABASE IF EXISTS " + QuoteIdent(db) + " WITH (FORCE)", admin))
                cmd.ExecuteNonQuery();
            // Idle pooled connections to the dropped database were ended with it.
            using (var pooled = new NpgsqlConnection(ConnectionString(db)))
                NpgsqlConnection.ClearPool(pooled);
            using (var cmd = new NpgsqlCommand("CREATE DATABASE " + QuoteIdent(db), admin))
                cmd.ExecuteNonQuery();
            var start = new ProcessStartInfo("pg_restore") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string argument in new[] { "--no-owner", "--exit-on-error", "-h", settings.PgHost, "-p", settings.PgPort.ToString(), "-U", user, "--dbname=" + db, file })
                start.ArgumentList.Add(argument);
            start.Environment["PGPASSWORD"] = password;
            using (var load = Process.Start(start))
            {
                Task<string> errors = load.StandardError.ReadToEndAsync();
                load.StandardOutput.ReadToEnd();
                load.WaitForExit();
                if (load.ExitCode != 0)
                    throw new SqlError(3013, "pg_restore failed: " + errors.Result.Trim() + " " + statement + " is terminating abnormally.");
            }
            OpenDatabase(db).Dispose();
        }
    }
}
