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

CREATE OR REPLACE FUNCTION sys.db_name(database_id integer) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT datname::text FROM pg_database WHERE oid = database_id $$;

CREATE OR REPLACE FUNCTION sys.db_id(database_name text DEFAULT NULL) RETURNS integer LANGUAGE sql STABLE AS
$$ SELECT oid::integer FROM pg_database WHERE datname = coalesce(database_name, current_database()) $$;

CREATE OR REPLACE FUNCTION sys.suser_sname(sid bytea DEFAULT NULL) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT session_user::text $$;

CREATE OR REPLACE FUNCTION sys.databasepropertyex(database_name text, property text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT CASE lower(property)
        WHEN 'recovery' THEN 'SIMPLE'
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

-- The databases of the instance: every PostgreSQL database that accepts connections,
-- except PostgreSQL's own "postgres" database.
CREATE OR REPLACE VIEW sys.databases AS
SELECT d.datname::text AS name,
       d.oid::integer AS database_id,
       NULL::bytea AS owner_sid,
       pg_postmaster_start_time()::timestamp AS create_date,
       110::smallint AS compatibility_level,
       'SQL_Latin1_General_CP1_CI_AS'::text AS collation_name,
       0::smallint AS user_access,
       'MULTI_USER'::text AS user_access_desc,
       false AS is_read_only,
       0::smallint AS state,
       'ONLINE'::text AS state_desc,
       3::smallint AS recovery_model,
       'SIMPLE'::text AS recovery_model_desc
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

GRANT SELECT ON ALL TABLES IN SCHEMA sys TO PUBLIC;
