#!/bin/bash
# Starts the SQLsafe Management Service under mono-service, pointed at a repository database on the
# SQL Server stand-in (stubs/SqlServer).
#   start.sh          start the stand-in if it is not listening, load the repository, write the
#                     registry keys and start the service
#   start.sh stop     stop the service (and the SMTP server it started)
# Environment (defaults in brackets):
#   MONO_REGISTRY_PATH [$HOME/.mono/registry]   registry the service reads its settings from
#   SQLSAFE_REPOSITORY [SQLsafeRepository]      repository database
#   SQLSAFE_SQL_PORT [1433], SQLSAFE_SQL_USER [sqlsafe], SQLSAFE_SQL_PASSWORD [sqlsafe]   stand-in login
#   SQLSAFE_MGMT_PORT [5162]                    trusted TCP port; the non-trusted one is the next port
#   SQLSAFE_MGMT_STATE [/tmp/sqlsafe-mgmt]      lock file; the shared path (status cache, Log folder) when none is set
#   SQLSAFE_BUILD_ROOT                          where the solution was built (default: bin beside this file)
#   SQLSAFE_SMTP_PORT                           when set: an SMTP server (Debian's python3-aiosmtpd) on
#                                               127.0.0.1 at this port, keeping the mails it receives in the
#                                               maildir $SQLSAFE_MGMT_STATE/mail, and the service's e-mail
#                                               alerts pointed at it
# The service's event log (alerts with the event-log target) is Mono's local event log in
# $SQLSAFE_MGMT_STATE/eventlog (MONO_EVENTLOG_TYPE).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=${SQLSAFE_MGMT_STATE:-/tmp/sqlsafe-mgmt}
LOCK=$STATE/mgmt.lock
SMTP_PID=$STATE/smtp.pid

if [ "$1" = "stop" ]; then
    if [ -f "$LOCK" ] && kill -0 "$(cat "$LOCK")" 2>/dev/null; then
        kill "$(cat "$LOCK")"
        echo "SQLsafe Management Service stopped"
    fi
    if [ -f "$SMTP_PID" ] && kill -0 "$(cat "$SMTP_PID")" 2>/dev/null; then
        kill "$(cat "$SMTP_PID")"
        echo "SMTP server stopped"
    fi
    rm -f "$LOCK" "$SMTP_PID"
    exit 0
fi

export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$HOME/.mono/registry}
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE=${MONO_EVENTLOG_TYPE:-local:$STATE/eventlog}
DB=${SQLSAFE_REPOSITORY:-SQLsafeRepository}
SQL_PORT=${SQLSAFE_SQL_PORT:-1433}
SQL_USER=${SQLSAFE_SQL_USER:-sqlsafe}
SQL_PASSWORD=${SQLSAFE_SQL_PASSWORD:-sqlsafe}
PORT=${SQLSAFE_MGMT_PORT:-5162}
if [ -n "$SQLSAFE_BUILD_ROOT" ]; then BIN=$SQLSAFE_BUILD_ROOT/ManagementService/bin/Debug; else BIN=$HERE/bin/Debug; fi
EXE=$BIN/SQLsafeManagementService.exe
[ -f "$EXE" ] || { echo "$EXE not found: build the solution first" >&2; exit 1; }

# the repository on the SQL Server stand-in
(exec 3<>/dev/tcp/127.0.0.1/"$SQL_PORT") 2>/dev/null || "$HERE/../stubs/SqlServer/start.sh"
"$HERE/sql/load.sh" "$DB"

# the SMTP server that receives the e-mail alerts, when asked for
SMTP=""
if [ -n "$SQLSAFE_SMTP_PORT" ]; then
    mkdir -p "$STATE"
    if ! (exec 3<>/dev/tcp/127.0.0.1/"$SQLSAFE_SMTP_PORT") 2>/dev/null; then
        /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:"$SQLSAFE_SMTP_PORT" -c aiosmtpd.handlers.Mailbox "$STATE/mail" > "$STATE/smtp.log" 2>&1 &
        echo $! > "$SMTP_PID"
        for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/"$SQLSAFE_SMTP_PORT") 2>/dev/null && break; sleep 0.5; done
    fi
    echo "SMTP server on 127.0.0.1:$SQLSAFE_SMTP_PORT, mails in $STATE/mail/new"
    SMTP="key.SetValue(\"SmtpNotify\", 1); key.SetValue(\"SmtpServerAddress\", \"127.0.0.1\");
key.SetValue(\"SmtpServerPort\", $SQLSAFE_SMTP_PORT); key.SetValue(\"SmtpServerSSL\", 0);
key.SetValue(\"SmtpMessageReplyToAddress\", \"sqlsafe@localhost\");"
fi

# HKLM\Software\Melretro\SQLsafe (port, shared path) and its "Management Service" key (repository);
# the service keeps the SQL password encrypted, as the Shared library writes it. The other values of
# these keys (the backup agent's) stay; the shared path (Log, StatusCache) is the machine's: set here
# only when no other service has set it.
mkdir -p "$STATE"
cs() { printf '%s' "$1" | sed 's/\\/\\\\/g; s/"/\\"/g'; }
SHARED=$(csharp -r:"$BIN/Melretro.SQLsafe.Shared.dll" -e "
var root = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Melretro\SQLsafe\");
root.SetValue(\"ManagementServiceTcpPort\", $PORT, Microsoft.Win32.RegistryValueKind.DWord);
if (root.GetValue(\"Shared Path\") == null) root.SetValue(\"Shared Path\", \"$(cs "$STATE")\");
var key = root.CreateSubKey(\"Management Service\");
key.SetValue(\"DatabaseServerInstance\", \"127.0.0.1,$SQL_PORT\");
key.SetValue(\"DatabaseName\", \"$(cs "$DB")\");
key.SetValue(\"SecurityModel\", \"User\");
key.SetValue(\"SqlUsername\", \"$(cs "$SQL_USER")\");
key.SetValue(\"SqlPassword\", Melretro.SQLsafe.Shared.Encryption.EncryptionHelper.QuickEncrypt(\"$(cs "$SQL_PASSWORD")\", false));
$SMTP
key.Close(); Console.WriteLine(root.GetValue(\"Shared Path\")); root.Close();")

# the service
if [ -f "$LOCK" ] && kill -0 "$(cat "$LOCK")" 2>/dev/null; then kill "$(cat "$LOCK")"; sleep 1; fi
rm -f "$LOCK"
mono-service -l:"$LOCK" -d:"$BIN" "$EXE"
for i in $(seq 1 60); do
    if (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then
        echo "SQLsafe Management Service listening on TCP $PORT and $((PORT + 1)) (pid $(cat "$LOCK"), repository $DB on 127.0.0.1,$SQL_PORT, log $SHARED/Log)"
        exit 0
    fi
    sleep 0.5
done
echo "SQLsafe Management Service did not start; see $SHARED/Log" >&2
exit 1
