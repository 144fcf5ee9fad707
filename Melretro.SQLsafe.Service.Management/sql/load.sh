#!/bin/bash
# Creates the repository database (if missing) and loads the SQL Server stand-in's system objects
# (stubs/SqlServer/sqlserver_emulation.sql) and Repository.sql into it.
#   load.sh DATABASE [OWNER]
# OWNER (default: $SQLSAFE_SQL_USER, else "sqlsafe") is the login role the SQL Server stand-in
# connects as; the database and every object in it belong to that role, when the role exists.
# Runs psql as the "postgres" user (through su when run as root). Loading again updates the schema.
set -e
DB=${1:?usage: load.sh DATABASE [OWNER]}
OWNER=${2:-${SQLSAFE_SQL_USER:-sqlsafe}}
HERE=$(cd "$(dirname "$0")" && pwd)
PORT=${SQLSAFE_PG_PORT:-5432}

as_postgres() {
    if [ "$(id -u)" = 0 ]; then su postgres -c "$1"; else sh -c "$1"; fi
}
ident() { printf '"%s"' "$(printf '%s' "$1" | sed 's/"/""/g')"; }
literal() { printf "'%s'" "$(printf '%s' "$1" | sed "s/'/''/g")"; }

HAS_OWNER=$(as_postgres "psql -p $PORT -Atqc \"SELECT 1 FROM pg_roles WHERE rolname = $(literal "$OWNER")\"" </dev/null)
EXISTS=$(as_postgres "psql -p $PORT -Atqc \"SELECT 1 FROM pg_database WHERE datname = $(literal "$DB")\"" </dev/null)
if [ "$EXISTS" != 1 ]; then
    if [ "$HAS_OWNER" = 1 ]; then
        echo "CREATE DATABASE $(ident "$DB") OWNER $(ident "$OWNER");" | as_postgres "psql -p $PORT -v ON_ERROR_STOP=1 -q"
    else
        echo "CREATE DATABASE $(ident "$DB");" | as_postgres "psql -p $PORT -v ON_ERROR_STOP=1 -q"
    fi
fi

ROLE=""
[ "$HAS_OWNER" = 1 ] && ROLE="SET ROLE $(ident "$OWNER");"
{ echo "$ROLE"; echo "SET client_min_messages = warning;"; cat "$HERE/../../stubs/SqlServer/sqlserver_emulation.sql" "$HERE/Repository.sql"; } \
    | as_postgres "psql -p $PORT -d $(printf %q "$DB") -v ON_ERROR_STOP=1 -q -1"
echo "Repository loaded into database $DB"
