-- SQL Server system objects for the SQL Server stand-in (a TDS server over PostgreSQL, used on
-- machines without SQL Server). The stand-in runs this file in every database the first time a
-- client uses it; the schema "sys" is on each session's search path (dbo, public, sys).
-- The stand-in rewrites @@NAME to sys.atat_name(), [x] to "x" and db.dbo.x / dbo.x to x.

CREATE SCHEMA IF NOT EXISTS sys;
GRANT USAGE ON SCHEMA sys TO PUBLIC;

-- tinyint: a column or OUT argument declared with this domain is sent to the client as tinyint.
DO $$
BEGIN
    IF to_regtype('sys.tinyint') IS NULL THEN
        CREATE DOMAIN sys.tinyint AS smallint CHECK (VALUE BETWEEN 0 AND 255);
    END IF;
END $$;

-- String concatenation with "+" (NULL + 'x' is NULL, as with CONCAT_NULL_YIELDS_NULL ON).
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator o JOIN pg_namespace n ON n.oid = o.oprnamespace
                    WHERE n.nspname = 'sys' AND o.oprname = '+' AND o.oprleft = 'text'::regtype AND o.oprright = 'text'::regtype) THEN
        CREATE OPERATOR sys.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
    END IF;
END $$;

-- Set per session by the stand-in (-c sqlserver.server_name=HOST).
CREATE OR REPLACE FUNCTION sys.atat_servername() RETURNS text LANGUAGE sql STABLE AS
$$ SELECT coalesce(nullif(current_setting('sqlserver.server_name', true), ''), 'LOCALHOST') $$;

CREATE OR REPLACE FUNCTION sys.atat_version() RETURNS text LANGUAGE sql STABLE AS
$$ SELECT 'Microsoft SQL Server 2012 - 11.0.7001.0 (X64)' || E'\n\t' || 'SQL Server stand-in on ' || version() $$;

CREATE OR REPLACE FUNCTION sys.atat_spid() RETURNS smallint LANGUAGE sql STABLE AS
$$ SELECT (pg_backend_pid() % 32000)::smallint $$;

CREATE OR REPLACE FUNCTION sys.serverproperty(property text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT CASE lower(property)
        WHEN 'productversion' THEN '11.0.7001.0'
        WHEN 'productlevel' THEN 'SP4'
        WHEN 'edition' THEN 'Developer Edition (64-bit)'
        WHEN 'engineedition' THEN '3'
        WHEN 'servername' THEN sys.atat_servername()
        WHEN 'machinename' THEN split_part(sys.atat_servername(), '\', 1)
        WHEN 'instancename' THEN nullif(split_part(sys.atat_servername(), '\', 2), '')
        WHEN 'collation' THEN 'SQL_Latin1_General_CP1_CI_AS'
        WHEN 'isclustered' THEN '0'
        WHEN 'isintegratedsecurityonly' THEN '0'
        WHEN 'isfulltextinstalled' THEN '0'
        WHEN 'ishadrenabled' THEN '0'
        WHEN 'issingleuser' THEN '0'
        ELSE NULL END $$;

CREATE OR REPLACE FUNCTION sys.db_name() RETURNS text LANGUAGE sql STABLE AS
$$ SELECT current_database()::text $$;

-- A database's id: its PostgreSQL oid folded into 1..32767 (sysdatabases.dbid is a smallint).
CREATE OR REPLACE FUNCTION sys.stand_in_database_id(database_oid oid) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT (database_oid::bigint % 32767 + 1)::integer $$;

CREATE OR REPLACE FUNCTION sys.db_name(database_id integer) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT datname::text FROM pg_database WHERE sys.stand_in_database_id(oid) = database_id $$;

CREATE OR REPLACE FUNCTION sys.db_id(database_name text DEFAULT NULL) RETURNS integer LANGUAGE sql STABLE AS
$$ SELECT sys.stand_in_database_id(oid) FROM pg_database WHERE datname = coalesce(database_name, current_database()) $$;

CREATE OR REPLACE FUNCTION sys.suser_sname(sid bytea DEFAULT NULL) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT session_user::text $$;

CREATE OR REPLACE FUNCTION sys.databasepropertyex(database_name text, property text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT CASE lower(property)
        WHEN 'recovery' THEN 'FULL'
        WHEN 'status' THEN 'ONLINE'
        WHEN 'updateability' THEN 'READ_WRITE'
        WHEN 'useraccess' THEN 'MULTI_USER'
        WHEN 'collation' THEN 'SQL_Latin1_General_CP1_CI_AS'
        ELSE NULL END
   WHERE EXISTS (SELECT 1 FROM pg_database WHERE datname = database_name) $$;

CREATE OR REPLACE FUNCTION sys.getdate() RETURNS timestamp LANGUAGE sql STABLE AS
$$ SELECT localtimestamp $$;

CREATE OR REPLACE FUNCTION sys.getutcdate() RETURNS timestamp LANGUAGE sql STABLE AS
$$ SELECT now() AT TIME ZONE 'UTC' $$;

-- DATEDIFF(part, a, b): the stand-in passes the date part as text. Counts boundaries crossed
-- as SQL Server does (whole units of the truncated values).
CREATE OR REPLACE FUNCTION sys.datediff(part text, startdate timestamp, enddate timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT (CASE
        WHEN lower(part) IN ('year', 'yy', 'yyyy') THEN extract(year FROM enddate) - extract(year FROM startdate)
        WHEN lower(part) IN ('month', 'mm', 'm') THEN (extract(year FROM enddate) - extract(year FROM startdate)) * 12
                                                   + extract(month FROM enddate) - extract(month FROM startdate)
        WHEN lower(part) IN ('day', 'dd', 'd') THEN enddate::date - startdate::date
        WHEN lower(part) IN ('hour', 'hh') THEN extract(epoch FROM date_trunc('hour', enddate) - date_trunc('hour', startdate)) / 3600
        WHEN lower(part) IN ('minute', 'mi', 'n') THEN extract(epoch FROM date_trunc('minute', enddate) - date_trunc('minute', startdate)) / 60
        WHEN lower(part) IN ('second', 'ss', 's') THEN extract(epoch FROM date_trunc('second', enddate) - date_trunc('second', startdate))
        END)::integer $$;

-- The databases of the instance: every PostgreSQL database that accepts connections,
-- except PostgreSQL's own "postgres" database. A database that a RESTORE left restoring has the
-- comment RESTORING (NORECOVERY) or STANDBY (read-only), see TdsSession.Restore.cs.
CREATE OR REPLACE VIEW sys.databases AS
SELECT d.datname::text AS name,
       sys.stand_in_database_id(d.oid) AS database_id,
       NULL::bytea AS owner_sid,
       pg_postmaster_start_time()::timestamp AS create_date,
       110::smallint AS compatibility_level,
       'SQL_Latin1_General_CP1_CI_AS'::text AS collation_name,
       0::smallint AS user_access,
       'MULTI_USER'::text AS user_access_desc,
       coalesce(shobj_description(d.oid, 'pg_database') = 'STANDBY', false) AS is_read_only,
       (CASE WHEN shobj_description(d.oid, 'pg_database') = 'RESTORING' THEN 1 ELSE 0 END)::smallint AS state,
       (CASE WHEN shobj_description(d.oid, 'pg_database') = 'RESTORING' THEN 'RESTORING' ELSE 'ONLINE' END)::text AS state_desc,
       1::smallint AS recovery_model,
       'FULL'::text AS recovery_model_desc
FROM pg_database d
WHERE d.datallowconn AND NOT d.datistemplate AND d.datname <> 'postgres';

-- SQL Server 2000 style list (master.dbo.sysdatabases); status 65544 = online, trunc. log on chkpt.
CREATE OR REPLACE VIEW sys.sysdatabases AS
SELECT name,
       database_id::smallint AS dbid,
       owner_sid AS sid,
       65544 AS status,
       create_date AS crdate,
       0 AS category,
       compatibility_level AS cmptlevel
FROM sys.databases;

-- Files: one data file (filegroup PRIMARY) and one log file per database; size in 8 KB pages.
CREATE OR REPLACE VIEW sys.filegroups AS
SELECT 'PRIMARY'::text AS name, 1 AS data_space_id, 'FG'::text AS type, 'ROWS_FILEGROUP'::text AS type_desc,
       true AS is_default, false AS is_read_only;

CREATE OR REPLACE VIEW sys.master_files AS
SELECT db.database_id, f.file_id, f.data_space_id, f.type, f.type_desc,
       db.name || f.suffix AS name,
       'C:\Program Files\Microsoft SQL Server\MSSQL11.MSSQLSERVER\MSSQL\DATA\' || db.name || f.suffix || f.extension AS physical_name,
       CASE f.type WHEN 0 THEN (pg_database_size(db.name) / 8192)::integer ELSE 128 END AS size,
       'ONLINE'::text AS state_desc
FROM sys.databases db
CROSS JOIN (VALUES (1, 1, 0::smallint, 'ROWS', '', '.mdf'), (2, 0, 1::smallint, 'LOG', '_log', '.ldf'))
     AS f(file_id, data_space_id, type, type_desc, suffix, extension);

-- DATEADD(part, n, d): the stand-in passes the date part as text.
CREATE OR REPLACE FUNCTION sys.dateadd(part text, number integer, value timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
$$ SELECT value + number * CASE
        WHEN lower(part) IN ('year', 'yy', 'yyyy') THEN interval '1 year'
        WHEN lower(part) IN ('month', 'mm', 'm') THEN interval '1 month'
        WHEN lower(part) IN ('day', 'dd', 'd') THEN interval '1 day'
        WHEN lower(part) IN ('hour', 'hh') THEN interval '1 hour'
        WHEN lower(part) IN ('minute', 'mi', 'n') THEN interval '1 minute'
        WHEN lower(part) IN ('second', 'ss', 's') THEN interval '1 second'
        END $$;

-- msdb's backup history: media sets, their media families (one per device) and backup sets, as
-- BACKUP DATABASE|LOG ... TO VIRTUAL_DEVICE records them (TdsSession.Backup.cs). Every database
-- holds these tables; the instance's history is in master's, where instance connections go.
-- backupset.time_zone is the offset from UTC in 15-minute steps; LSNs are SQL Server's decimal form.
CREATE TABLE IF NOT EXISTS sys.backupmediaset (
    media_set_id serial PRIMARY KEY,
    media_uuid uuid,
    media_family_count smallint,
    name text,
    description text,
    software_name text,
    software_vendor_id integer,
    is_password_protected boolean NOT NULL DEFAULT false,
    is_compressed boolean NOT NULL DEFAULT false);

CREATE TABLE IF NOT EXISTS sys.backupmediafamily (
    media_set_id integer NOT NULL REFERENCES sys.backupmediaset,
    family_sequence_number smallint NOT NULL,
    media_family_id uuid,
    media_count integer NOT NULL DEFAULT 1,
    logical_device_name text,
    physical_device_name text,
    device_type smallint,
    physical_block_size integer,
    mirror smallint NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS sys.backupset (
    backup_set_id serial PRIMARY KEY,
    backup_set_uuid uuid,
    media_set_id integer REFERENCES sys.backupmediaset,
    position integer NOT NULL DEFAULT 1,
    name text,
    description text,
    user_name text,
    software_major_version smallint,
    software_minor_version smallint,
    time_zone smallint,
    first_lsn numeric(25,0),
    last_lsn numeric(25,0),
    checkpoint_lsn numeric(25,0),
    database_backup_lsn numeric(25,0),
    differential_base_lsn numeric(25,0),
    database_creation_date timestamp,
    backup_start_date timestamp,
    backup_finish_date timestamp,
    type char(1),
    compatibility_level smallint,
    backup_size numeric(20,0),
    database_name text,
    server_name text,
    machine_name text,
    recovery_model text,
    is_copy_only boolean NOT NULL DEFAULT false);

GRANT SELECT, INSERT, UPDATE, DELETE ON sys.backupmediaset, sys.backupmediafamily, sys.backupset TO PUBLIC;
GRANT USAGE, SELECT ON SEQUENCE sys.backupmediaset_media_set_id_seq, sys.backupset_backup_set_id_seq TO PUBLIC;

GRANT SELECT ON ALL TABLES IN SCHEMA sys TO PUBLIC;
