#!/bin/bash
# Starts the SQLsafe Management Console with what it talks to: the SQL Server stand-in
# (stubs/SqlServer) and the Management Service (Melretro.SQLsafe.Service.Management/start.sh, which loads the repository).
#   start.sh          start the stand-in and the service if they are not listening, point the
#                     console at the service on this machine and run the console (on $DISPLAY,
#                     else under xvfb-run)
# Environment (defaults in brackets): as Melretro.SQLsafe.Service.Management/start.sh, and
#   MONO_REGISTRY_PATH [$HOME/.mono/registry]   registry shared by the console and the service
#   SQLSAFE_MGMT_PORT [5162]                    the service's trusted TCP port
#   SQLSAFE_BUILD_ROOT                          where the solution was built (default: bin beside this file)
# The console keeps its preferences and registered instances in $HOME/.config/Melretro/SQLsafe/ManagementConsole.xml.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$HOME/.mono/registry}
export MONO_IOMAP=all
PORT=${SQLSAFE_MGMT_PORT:-5162}
if [ -n "$SQLSAFE_BUILD_ROOT" ]; then BIN=$SQLSAFE_BUILD_ROOT/ManagementConsole/bin/Debug; else BIN=$HERE/bin/Debug; fi
EXE=$BIN/SQLsafeManagementConsole.exe
[ -f "$EXE" ] || { echo "$EXE not found: build the solution first" >&2; exit 1; }

# the Management Service (it starts the stand-in and loads the repository) and its port in the registry
(exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null || "$HERE/../Melretro.SQLsafe.Service.Management/start.sh"

# HKLM\Software\Melretro\SQLsafe\Management Console\ManagementServiceComputer: the service's host,
# as the installer writes it (this machine, by its loopback address)
csharp -e "
var root = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Melretro\SQLsafe\");
root.SetValue(\"ManagementServiceTcpPort\", $PORT, Microsoft.Win32.RegistryValueKind.DWord);
var key = root.CreateSubKey(\"Management Console\");
key.SetValue(\"ManagementServiceComputer\", \"127.0.0.1\");
key.Close(); root.Close();"

if [ -n "$DISPLAY" ]; then
    exec mono "$EXE"
else
    exec xvfb-run -a mono "$EXE"
fi
