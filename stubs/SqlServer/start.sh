#!/bin/bash
# Starts the SQL Server stand-in (a TDS server over PostgreSQL, for machines without SQL Server).
#   start.sh          start PostgreSQL if needed, create the login role, build and start the stand-in
#   start.sh stop     stop the stand-in (PostgreSQL keeps running)
# Environment (defaults in brackets):
#   SQLSAFE_SQL_USER [sqlsafe], SQLSAFE_SQL_PASSWORD [sqlsafe]  login role created with CREATEDB (and pg_signal_backend)
#   SQLSAFE_SQL_PORT [1433]          TCP port on 127.0.0.1 for SQL Server clients
#   SQLSAFE_PG_HOST [127.0.0.1], SQLSAFE_PG_PORT [5432]  PostgreSQL server the stand-in uses
#   SQLSAFE_SQL_STATE [/tmp/sqlserver-standin]  build output, pid file and log
# Each SQL Server database is a PostgreSQL database: master is created on its first login, the others
# beforehand (Melretro.SQLsafe.Service.Management/sql/load.sh creates the repository); sqlserver_emulation.sql is loaded into
# each database by the stand-in when it first uses it.
set -e

HERE=$(cd "$(dirname "$0")" && pwd)
USER_NAME=${SQLSAFE_SQL_USER:-sqlsafe}
USER_PASSWORD=${SQLSAFE_SQL_PASSWORD:-sqlsafe}
PORT=${SQLSAFE_SQL_PORT:-1433}
export SQLSAFE_PG_HOST=${SQLSAFE_PG_HOST:-127.0.0.1}
export SQLSAFE_PG_PORT=${SQLSAFE_PG_PORT:-5432}
STATE=${SQLSAFE_SQL_STATE:-/tmp/sqlserver-standin}
PIDFILE=$STATE/standin.pid

stop() {
    if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
        kill "$(cat "$PIDFILE")"
        echo "SQL Server stand-in stopped"
    fi
    rm -f "$PIDFILE"
}

if [ "$1" = "stop" ]; then
    stop
    exit 0
fi

as_postgres() {
    if [ "$(id -u)" = 0 ]; then su postgres -c "$1"; else sh -c "$1"; fi
}

# PostgreSQL (Debian cluster)
if ! pg_lsclusters -h | awk '{print $4}' | grep -q online; then
    VERSION=$(pg_lsclusters -h | awk 'NR==1{print $1}')
    CLUSTER=$(pg_lsclusters -h | awk 'NR==1{print $2}')
    if [ "$(id -u)" = 0 ]; then pg_ctlcluster "$VERSION" "$CLUSTER" start; else sudo pg_ctlcluster "$VERSION" "$CLUSTER" start; fi
fi
for i in $(seq 1 30); do
    as_postgres "psql -p $SQLSAFE_PG_PORT -Atqc 'SELECT 1'" >/dev/null 2>&1 && break
    sleep 1
done

# login role
ESCAPED=$(printf "%s" "$USER_PASSWORD" | sed "s/'/''/g")
as_postgres "psql -p $SQLSAFE_PG_PORT -v ON_ERROR_STOP=1 -q" <<EOF
DO \$\$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$USER_NAME') THEN
        CREATE ROLE "$USER_NAME" LOGIN CREATEDB PASSWORD '$ESCAPED';
    ELSE
        ALTER ROLE "$USER_NAME" LOGIN CREATEDB PASSWORD '$ESCAPED';
    END IF;
END \$\$;
-- RESTORE ... WITH REPLACE drops the target database WITH (FORCE), which must also end autovacuum's workers on it
GRANT pg_signal_backend TO "$USER_NAME";
EOF

# SQL Server system objects in every existing database (the stand-in also loads them into a
# database it first uses); skipped where this version of the file is already loaded. They are
# made as the database's owner, who loads them again (Melretro.SQLsafe.Service.Management/sql/load.sh) and owns them.
HASH=$(sha256sum "$HERE/sqlserver_emulation.sql" | cut -c1-16 | tr a-f A-F)
as_postgres "psql -p $SQLSAFE_PG_PORT -Atqc \"SELECT datname FROM pg_database WHERE datallowconn AND NOT datistemplate AND datname <> 'postgres'\"" |
while read -r DB; do
    CURRENT=$(as_postgres "psql -p $SQLSAFE_PG_PORT -d '$DB' -Atqc \"SELECT prosrc FROM pg_proc WHERE oid = to_regprocedure('sys.stand_in_version()')\"")
    case "$CURRENT" in *"$HASH"*) continue ;; esac
    OWNER=$(as_postgres "psql -p $SQLSAFE_PG_PORT -Atqc \"SELECT pg_get_userbyid(datdba) FROM pg_database WHERE datname = '$DB'\"")
    { echo "SET ROLE \"$OWNER\";"; echo "SET client_min_messages = warning;"; cat "$HERE/sqlserver_emulation.sql"
      echo "CREATE OR REPLACE FUNCTION sys.stand_in_version() RETURNS text LANGUAGE sql AS \$v\$SELECT '$HASH'\$v\$;"
    } | as_postgres "psql -p $SQLSAFE_PG_PORT -d '$DB' -q -v ON_ERROR_STOP=1" && echo "loaded sqlserver_emulation.sql into $DB"
done

# build and start
stop
mkdir -p "$STATE"
dotnet build "$HERE/SqlServerStandIn.csproj" -c Release -o "$STATE/bin" -nologo -v q >"$STATE/build.log" 2>&1 \
    || { cat "$STATE/build.log"; exit 1; }
nohup dotnet "$STATE/bin/SqlServerStandIn.dll" --port "$PORT" >"$STATE/standin.log" 2>&1 &
echo $! >"$PIDFILE"

for i in $(seq 1 60); do
    if (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then
        echo "SQL Server stand-in listening on 127.0.0.1,$PORT (pid $(cat "$PIDFILE"), log $STATE/standin.log)"
        exit 0
    fi
    kill -0 "$(cat "$PIDFILE")" 2>/dev/null || break
    sleep 0.5
done
echo "SQL Server stand-in did not start:" >&2
cat "$STATE/standin.log" >&2
exit 1
