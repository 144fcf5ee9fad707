// Part of the SQL Server stand-in (see Program.cs), used on machines without SQL Server.
// BACKUP DATABASE|LOG @db TO VIRTUAL_DEVICE = @set[, VIRTUAL_DEVICE = @device ...] [WITH ...], every value a parameter:
// the database's bytes are its PostgreSQL database dumped with pg_dump -Fc -Z 0 (without the
// stand-in's own schema sys, which every database gets from sqlserver_emulation.sql), sent as write
// commands spread over the devices of the client's virtual device set (stubs/Vdi, whose file
// describes the protocol), then a flush on each device and its close. PostgreSQL has no
// differential or log backup: each kind sends a whole dump. A completed backup is recorded in
// msdb's history (sys.backupmediaset, sys.backupmediafamily, sys.backupset of the session's
// database; instance connections use master) with LSNs that go on from the database's last backup;
// a log backup's range starts where the previous log backup ended (or at its full backup).

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;

namespace Melretro.SQLsafe.Stubs.SqlServer
{
    internal sealed partial class TdsSession
    {
        /// <summary>
        /// Runs a BACKUP to the client's virtual devices and records it in the history tables.
        /// Unlike SQL Server, it accepts only parameters for the database and the devices, and it
        /// ignores most options. The history it writes carries counted LSNs and several fixed
        /// values rather than what the instance actually has.
        /// </summary>
        private static readonly Regex BackupStatement = new Regex(
            @"^\s*BACKUP\s+(?<kind>DATABASE|LOG)\s+(?<db>@\w+)\s+TO\s+(?<devices>.+?)(?:\s+WITH\s+(?<options>.*?))?\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex VirtualDevice = new Regex(@"^\s*VIRTUAL_DEVICE\s*=\s*(?<name>@\w+)\s*$", RegexOptions.IgnoreCase);

        private const uint VdcWrite = 2, VdcFlush = 12;
        /// <summary>LSN of a database's first backup; each backup takes the next log record (10^5 apart).</summary>
        private const decimal FirstLsn = 10000000010000001m, LsnStep = 100000m;

        /// <summary>Runs a BACKUP statement to virtual devices; false for any other statement.</summary>
        private bool Backup(string sql, List<RpcParam> ps)
        {
            var m = BackupStatement.Match(sql);
            // A database named by a literal instead of a parameter does not match, so false is
            // returned, whereas SQL Server accepts a literal name.
            if (!m.Success)
                return false;
            string kind = m.Groups["kind"].Value.ToUpperInvariant();
            string db = StatementValue(m.Groups["db"].Value, ps);
            var devices = VirtualDevices(m.Groups["devices"].Value, ps, "backs up to");
            bool differential = false, copyOnly = false;
            string name = null, description = null;
            foreach (string option in m.Groups["options"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = option.Split('=', 2);
                string key = pair[0].Trim().ToUpperInvariant();
                // Any other option, such as COMPRESSION or CHECKSUM, is ignored here, whereas SQL
                // Server applies it.
                if (key == "DIFFERENTIAL")
                    differential = true;
                else if (key == "COPY_ONLY")
                    copyOnly = true;
                else if (key == "NAME" && pair.Length == 2)
                    name = StatementValue(pair[1], ps);
                else if (key == "DESCRIPTION" && pair.Length == 2)
                    description = StatementValue(pair[1], ps);
            }

            using (var exists = Command("SELECT 1 FROM pg_database WHERE datname = $1"))
            {
                exists.Parameters.Add(new NpgsqlParameter { Value = db });
                if (exists.ExecuteScalar() == null)
                    throw new SqlError(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly. BACKUP " + kind + " is terminating abnormally.");
            }
            DateTime start = DateTime.Now;
            long size = SendDump(db, devices, kind);
            RecordBackup(db, kind == "LOG" ? "L" : differential ? "I" : "D", devices, start, size, name, description, copyOnly);
            Program.Log("BACKUP " + kind + " " + db + ": " + size + " bytes to " + devices.Count + " virtual device(s)");
            return true;
        }

        /// <summary>A value of a statement: the value of its parameter (@name).</summary>
        private static string StatementValue(string token, List<RpcParam> ps)
        {
            token = token.Trim();
            var p = ps.Find(x => x.Name.Equals(token, StringComparison.OrdinalIgnoreCase));
            if (p == null)
                throw new SqlError(137, "Must declare the scalar variable \"" + token + "\".");
            return Convert.ToString(p.Value);
        }

        /// <summary>The names of a statement's virtual devices (VIRTUAL_DEVICE = @name, ...).</summary>
        private static List<string> VirtualDevices(string text, List<RpcParam> ps, string verb)
        {
            var devices = new List<string>();
            foreach (string device in text.Split(','))
            {
                var d = VirtualDevice.Match(device);
                // A disk, tape or URL destination fails here with 3206, whereas SQL Server writes
                // to it.
                if (!d.Success)
                    throw new SqlError(3206, "The stand-in " + verb + " virtual devices only: " + device.Trim());
                devices.Add(StatementValue(d.Groups["name"].Value, ps));
            }
            return devices;
        }

        /// <summary>Connects to each device of the client's set; maxTransfer is the set's largest transfer.</summary>
        private static Socket[] OpenDevices(List<string> devices, string statement, out int maxTransfer)
        {
            string folder = Environment.GetEnvironmentVariable("SQLSAFE_VDI_FOLDER") ?? Path.Combine(Path.GetTempPath(), "sqlsafe-vdi");
            var sockets = new Socket[devices.Count];
            maxTransfer = 0;
            try
            {
                for (int d = 0; d < devices.Count; d++)
                {
                    sockets[d] = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    try
                    {
                        sockets[d].Connect(new UnixDomainSocketEndPoint(Path.Combine(folder, devices[0])));
                    }
                    catch (SocketException ex)
                    {
                        throw new SqlError(3201, "Cannot open backup device '" + devices[d] + "'. Operating system error " + ex.Message + ". " + statement + " is terminating abnormally.");
                    }
                    byte[] deviceName = Encoding.UTF8.GetBytes(devices[d]);
                    sockets[d].Send(BitConverter.GetBytes((ushort)deviceName.Length));
                    sockets[d].Send(deviceName);
                    byte[] answer = Receive(sockets[d], 12, devices[d], statement);
                    if (BitConverter.ToUInt32(answer, 0) != 0)
                        throw new SqlError(3201, "Cannot open backup device '" + devices[d] + "'. " + statement + " is terminating abnormally.");
                    maxTransfer = (int)BitConverter.ToUInt32(answer, 8);
                }
                return sockets;
            }
            catch (Exception)
            {
                foreach (var socket in sockets)
                    socket?.Dispose();
                throw;
            }
        }

        /// <summary>Sends the database's dump through the devices; returns its size.</summary>
        private long SendDump(string db, List<string> devices, string kind)
        {
            string statement = "BACKUP " + kind;
            var outstanding = new bool[devices.Count];
            var offsets = new ulong[devices.Count];
            int maxTransfer;
            var sockets = OpenDevices(devices, statement, out maxTransfer);
            Process dump = null;
            try
            {
                var start = new ProcessStartInfo("pg_dump") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (string argument in new[] { "-Fc", "-Z", "0", "--exclude-schema=sys", "-h", settings.PgHost, "-p", settings.PgPort.ToString(), "-U", user, "--dbname=" + db })
                    start.ArgumentList.Add(argument);
                start.Environment["PGPASSWORD"] = password;
                dump = Process.Start(start);
                Task<string> errors = dump.StandardError.ReadToEndAsync();
                Stream output = dump.StandardOutput.BaseStream;
                byte[] chunk = new byte[maxTransfer];
                long size = 0;
                for (int k = 0; ; k++)
                {
                    int count = 0, read;
                    while (count < chunk.Length && (read = output.Read(chunk, count, chunk.Length - count)) > 0)
                        count += read;
                    if (count == 0)
                        break;
                    int d = k % devices.Count;
                    if (outstanding[d])
                        Complete(sockets[d], devices[d], statement);
                    Send(sockets[d], VdcWrite, chunk, count, offsets[d]);
                    outstanding[d] = true;
                    offsets[d] += (ulong)count;
                    size += count;
                }
                dump.WaitForExit();
                if (dump.ExitCode != 0)
                    throw new SqlError(3013, "pg_dump failed: " + errors.Result.Trim() + " " + statement + " is terminating abnormally.");
                for (int d = 0; d < devices.Count; d++)
                {
                    if (outstanding[d])
                        Complete(sockets[d], devices[d], statement);
                    Send(sockets[d], VdcFlush, chunk, 0, offsets[d]);
                    Complete(sockets[d], devices[d], statement);
                }
                foreach (var socket in sockets)
                    socket.Shutdown(SocketShutdown.Send);
                return size;
            }
            finally
            {
                if (dump != null && !dump.HasExited)
                    dump.Kill();
                dump?.Dispose();
                foreach (var socket in sockets)
                    socket?.Dispose();
            }
        }

        private static void Send(Socket socket, uint command, byte[] data, int count, ulong offset)
        {
            Request(socket, command, count, offset);
            if (count > 0)
                socket.Send(data, count, SocketFlags.None);
        }

        /// <summary>Sends a command's header: its code, its size and the stream offset.</summary>
        private static void Request(Socket socket, uint command, int size, ulong offset)
        {
            byte[] header = new byte[16];
            BitConverter.GetBytes(command).CopyTo(header, 0);
            BitConverter.GetBytes((uint)size).CopyTo(header, 4);
            BitConverter.GetBytes(offset).CopyTo(header, 8);
            socket.Send(header);
        }

        /// <summary>Waits for the completion of the device's command; a failed command fails the backup.</summary>
        private static void Complete(Socket socket, string device, string statement)
        {
            byte[] completion = Receive(socket, 16, device, statement);
            uint status = BitConverter.ToUInt32(completion, 0);
            if (status != 0)
                throw new SqlError(3202, "Write on \"" + device + "\" failed: " + status + ". " + statement + " is terminating abnormally.");
        }

        private static byte[] Receive(Socket socket, int count, string device, string statement)
        {
            byte[] data = new byte[count];
            int done = 0;
            try
            {
                while (done < count)
                {
                    int read = socket.Receive(data, done, count - done, SocketFlags.None);
                    if (read == 0)
                        break;
                    done += read;
                }
            }
            catch (SocketException)
            {
            }
            if (done < count)
                throw new SqlError(3013, "The virtual device \"" + device + "\" was closed or aborted by its client. " + statement + " is terminating abnormally.");
            return data;
        }

        /// <summary>Records the backup in msdb's history: its media set, one media family per device, and the backup set.</summary>
        private void RecordBackup(string db, string type, List<string> devices, DateTime start, long size, string name, string description, bool copyOnly)
        {
            DateTime finish = DateTime.Now;
            var own = transaction == null ? pg.BeginTransaction() : null;
            decimal last, full;
            using (var cmd = Command("SELECT coalesce(max(last_lsn), 0) FROM sys.backupset WHERE database_name = $1"))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = db });
                last = (decimal)cmd.ExecuteScalar();
            }
            using (var cmd = Command("SELECT checkpoint_lsn FROM sys.backupset WHERE database_name = $1 AND type = 'D' AND NOT is_copy_only ORDER BY backup_set_id DESC LIMIT 1"))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = db });
                full = cmd.ExecuteScalar() as decimal? ?? 0m;
            }
            // LSNs are counted here rather than read from a transaction log as in SQL Server. A
            // database's first backup spans FirstLsn to FirstLsn + 100000. Each later backup
            // starts at the highest last_lsn recorded so far, so the second one spans
            // 10000000010100001 to 10000000010200001.
            decimal first = last == 0m ? FirstLsn : last;
            decimal end = first + LsnStep;
            if (type == "L")
            {
                // A log backup holds the log since the last log backup (or since the full backup the
                // log chain starts at), so it also covers differential backups taken meanwhile.
                using (var cmd = Command(@"SELECT coalesce((SELECT last_lsn FROM sys.backupset WHERE database_name = $1 AND type = 'L' ORDER BY backup_set_id DESC LIMIT 1),
                        (SELECT first_lsn FROM sys.backupset WHERE database_name = $1 AND type = 'D' AND NOT is_copy_only ORDER BY backup_set_id DESC LIMIT 1))"))
                {
                    cmd.Parameters.Add(new NpgsqlParameter { Value = db });
                    first = cmd.ExecuteScalar() as decimal? ?? first;
                }
            }
            decimal checkpoint = type == "L" && full != 0m ? full : first;
            int mediaSet;
            using (var cmd = Command("INSERT INTO sys.backupmediaset (media_uuid, media_family_count, software_vendor_id) VALUES ($1, $2, 4608) RETURNING media_set_id"))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = Guid.NewGuid() });
                cmd.Parameters.Add(new NpgsqlParameter { Value = (short)devices.Count });
                mediaSet = (int)cmd.ExecuteScalar();
            }
            for (int d = 0; d < devices.Count; d++)
            {
                using (var cmd = Command("INSERT INTO sys.backupmediafamily (media_set_id, family_sequence_number, media_family_id, logical_device_name, physical_device_name, device_type) VALUES ($1, $2, $3, NULL, $4, 7)"))
                {
                    cmd.Parameters.Add(new NpgsqlParameter { Value = mediaSet });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = (short)(d + 1) });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = Guid.NewGuid() });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = devices[d] });
                    cmd.ExecuteNonQuery();
                }
            }
            // database_creation_date is the PostgreSQL server's start time, and the software
            // version, compatibility level and recovery model are fixed. SQL Server records the
            // database's real values instead.
            using (var cmd = Command(@"INSERT INTO sys.backupset (backup_set_uuid, media_set_id, name, description, user_name, software_major_version, software_minor_version,
                    time_zone, first_lsn, last_lsn, checkpoint_lsn, database_backup_lsn, differential_base_lsn, database_creation_date, backup_start_date, backup_finish_date,
                    type, compatibility_level, backup_size, database_name, server_name, machine_name, recovery_model, is_copy_only)
                SELECT $1, $2, $3::text, $4::text, $5, 11, 0, $6, $7, $8, $9, $10, $11::numeric, pg_postmaster_start_time()::timestamp, $12, $13, $14, 110, $15, $16, $17, $18, 'FULL', $19"))
            {
                object[] values = {
                    Guid.NewGuid(), mediaSet, (object)name ?? DBNull.Value, (object)description ?? DBNull.Value, user,
                    (short)(TimeZoneInfo.Local.GetUtcOffset(start).TotalMinutes / 15), first, end, checkpoint, full,
                    type == "I" ? (object)full : DBNull.Value, start, finish, type, (decimal)size, db, settings.ServerName,
                    settings.ServerName.Split('\\')[0], copyOnly,
                };
                foreach (object value in values)
                    cmd.Parameters.Add(new NpgsqlParameter { Value = value });
                cmd.ExecuteNonQuery();
            }
            own?.Commit();
        }
    }
}
