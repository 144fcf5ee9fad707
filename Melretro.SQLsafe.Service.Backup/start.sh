#!/bin/bash
# Starts the backup agent (SQLsafe Backup Service) under mono-service.
#   start.sh          write the registry keys it reads, then start the service in the background
#   start.sh run      the same in the foreground (mono-service --no-daemon), until killed
#   start.sh stop     stop it (kills the pid in the lock file)
# Environment (defaults in brackets):
#   SQLSAFE_AGENT_STATE [/tmp/sqlsafe-agent]   working folder: lock file, state file; the shared path (status cache, Log) when none is set
#   MONO_REGISTRY_PATH [$SQLSAFE_AGENT_STATE/registry]   the file-backed registry the service reads
#   SQLSAFE_AGENT_PORT [5164]                  remoting TCP port (port+1 is the "+Open" channel)
#   SQLSAFE_AGENT_BIN  [this script's folder when the exe is beside it, else Melretro.SQLsafe.Service.Backup/bin/Debug or
#                       $SQLSAFE_BUILD_ROOT/BackupService/bin/Debug]   folder of SQLsafeBackupService.exe
#   SQLSAFE_MANAGEMENT_SERVER []               management service host statuses are forwarded to (empty: localhost)
#   SQLSAFE_MANAGEMENT_PORT [5162]             its remoting TCP port
#   SQLSAFE_VDI_BIN    [$SQLSAFE_BUILD_ROOT/VdiStandIn/bin/Debug, else stubs/Vdi/bin/Debug of this checkout]
#                                              the virtual device set stand-in, put on MONO_PATH
#   (the TSM client library stand-in, stubs/Tsm, is built by its build.sh when this script is in a checkout,
#    and put on LD_LIBRARY_PATH; its servers are folders in SQLSAFE_TSM_FOLDER [<temp folder>/sqlsafe-tsm])
#   SQLSAFE_SQL_USER [sqlsafe], SQLSAFE_SQL_PASSWORD [sqlsafe], SQLSAFE_SQL_PORT [1433]
#                                              login and port of the SQL Server stand-in (stubs/SqlServer)
# The local SQL Server instance (MSSQLSERVER) is registered with a client alias for this host that
# points at 127.0.0.1,$SQLSAFE_SQL_PORT.
set -e

STATE=${SQLSAFE_AGENT_STATE:-/tmp/sqlsafe-agent}
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$STATE/registry}
PORT=${SQLSAFE_AGENT_PORT:-5164}
HERE=$(cd "$(dirname "$0")" && pwd)
if [ -n "$SQLSAFE_AGENT_BIN" ]; then BIN=$SQLSAFE_AGENT_BIN
elif [ -f "$HERE/SQLsafeBackupService.exe" ]; then BIN=$HERE
elif [ -n "$SQLSAFE_BUILD_ROOT" ]; then BIN=$SQLSAFE_BUILD_ROOT/BackupService/bin/Debug
else BIN=$HERE/bin/Debug; fi
if [ -n "$SQLSAFE_VDI_BIN" ]; then VDI=$SQLSAFE_VDI_BIN
elif [ -n "$SQLSAFE_BUILD_ROOT" ]; then VDI=$SQLSAFE_BUILD_ROOT/VdiStandIn/bin/Debug
else VDI=$(cd "$HERE" && git rev-parse --show-toplevel 2>/dev/null)/stubs/Vdi/bin/Debug; fi
TSM_SRC=$(cd "$HERE" && git rev-parse --show-toplevel 2>/dev/null)/stubs/Tsm
LOCK=$STATE/agent.lock

if [ "$1" = "stop" ]; then
    if [ -f "$LOCK" ] && kill -0 "$(cat "$LOCK")" 2>/dev/null; then
        kill "$(cat "$LOCK")"
        echo "backup agent stopped"
    fi
    exit 0
fi

mkdir -p "$STATE"
if [ -f "$LOCK" ] && kill -0 "$(cat "$LOCK")" 2>/dev/null; then
    echo "backup agent already running (pid $(cat "$LOCK"))"; exit 1
fi
rm -f "$LOCK"
# The agent's own values; the other values of these keys (the management service's) stay. The shared
# path (Log, StatusCache) is the machine's: set here only when no other service has set it.
cs() { printf '%s' "$1" | sed 's/\\/\\\\/g; s/"/\\"/g'; }
SHARED=$(csharp -e "
var root = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Melretro\SQLsafe\");
root.SetValue(\"BackupAgentTcpPort\", $PORT, Microsoft.Win32.RegistryValueKind.DWord);
if (\"$SQLSAFE_MANAGEMENT_PORT\" != \"\" || root.GetValue(\"ManagementServiceTcpPort\") == null)
    root.SetValue(\"ManagementServiceTcpPort\", ${SQLSAFE_MANAGEMENT_PORT:-5162}, Microsoft.Win32.RegistryValueKind.DWord);
if (root.GetValue(\"Shared Path\") == null) root.SetValue(\"Shared Path\", \"$(cs "$STATE")\");
var key = root.CreateSubKey(\"Backup Agent\");
key.SetValue(\"ProductType\", 1302, Microsoft.Win32.RegistryValueKind.DWord);
key.SetValue(\"ManagementServer\", \"$(cs "${SQLSAFE_MANAGEMENT_SERVER:-}")\");
key.SetValue(\"SqlUsername\", \"$(cs "${SQLSAFE_SQL_USER:-sqlsafe}")\");
key.SetValue(\"SqlPassword\", \"$(cs "${SQLSAFE_SQL_PASSWORD:-sqlsafe}")\");
key.Close();
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Microsoft\Microsoft SQL Server\Instance Names\SQL\").SetValue(\"MSSQLSERVER\", \"MSSQL.1\");
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Microsoft\MSSQLServer\Client\ConnectTo\").SetValue(\"$(hostname)\", \"DBMSSOCN,127.0.0.1,${SQLSAFE_SQL_PORT:-1433}\");
Console.WriteLine(root.GetValue(\"Shared Path\")); root.Close();")

cd "$STATE"
export MONO_IOMAP=all
export MONO_PATH=$VDI${MONO_PATH:+:$MONO_PATH}
if [ -x "$TSM_SRC/build.sh" ]; then TSM=$("$TSM_SRC/build.sh"); else TSM=$SQLSAFE_BUILD_ROOT/Tsm/bin; fi
export LD_LIBRARY_PATH=$TSM${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
if [ "$1" = "run" ]; then
    exec mono-service --no-daemon -l:"$LOCK" -d:"$STATE" -m:SQLsafeBackupService "$BIN/SQLsafeBackupService.exe"
fi
mono-service -l:"$LOCK" -d:"$STATE" -m:SQLsafeBackupService "$BIN/SQLsafeBackupService.exe"
for i in $(seq 50); do [ -s "$LOCK" ] && break; sleep 0.1; done
echo "backup agent started (pid $(cat "$LOCK" 2>/dev/null), port $PORT, registry $MONO_REGISTRY_PATH, log $SHARED/Log)"
