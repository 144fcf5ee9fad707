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

-- SQL Server Agent (msdb): jobs with their steps and schedules, and the job history. The
-- procedures keep the jobs in these tables and raise SQL Server's errors for an unknown or
-- duplicate job. sp_start_job records the start in the history and runs no step: the steps run
-- the command-line program, which is not on this machine. The sp_help_* procedures give their
-- first result set (the job, its steps, its schedules) through a cursor, as their columns
-- share names with their arguments.
CREATE TABLE IF NOT EXISTS sys.sysjobs (
    job_id         uuid PRIMARY KEY,
    name           text NOT NULL,
    enabled        sys.tinyint NOT NULL DEFAULT 1,
    description    text,
    start_step_id  integer NOT NULL DEFAULT 1,
    date_created   timestamp NOT NULL DEFAULT localtimestamp,
    date_modified  timestamp NOT NULL DEFAULT localtimestamp,
    version_number integer NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS sysjobs_name_ux ON sys.sysjobs (lower(name));

CREATE TABLE IF NOT EXISTS sys.sysjobservers (
    job_id    uuid NOT NULL REFERENCES sys.sysjobs ON DELETE CASCADE,
    server_id integer NOT NULL DEFAULT 0,
    PRIMARY KEY (job_id, server_id)
);

CREATE TABLE IF NOT EXISTS sys.sysjobsteps (
    job_id            uuid NOT NULL REFERENCES sys.sysjobs ON DELETE CASCADE,
    step_id           integer NOT NULL,
    step_name         text NOT NULL,
    subsystem         text NOT NULL DEFAULT 'TSQL',
    command           text,
    database_name     text,
    on_success_action sys.tinyint NOT NULL DEFAULT 1,
    on_fail_action    sys.tinyint NOT NULL DEFAULT 2,
    PRIMARY KEY (job_id, step_id)
);

CREATE TABLE IF NOT EXISTS sys.sysschedules (
    schedule_id            integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    schedule_uid           uuid NOT NULL DEFAULT gen_random_uuid(),
    name                   text NOT NULL,
    enabled                integer NOT NULL DEFAULT 1,
    freq_type              integer NOT NULL,
    freq_interval          integer NOT NULL,
    freq_subday_type       integer NOT NULL,
    freq_subday_interval   integer NOT NULL,
    freq_relative_interval integer NOT NULL,
    freq_recurrence_factor integer NOT NULL,
    active_start_date      integer NOT NULL,
    active_end_date        integer NOT NULL,
    active_start_time      integer NOT NULL,
    active_end_time        integer NOT NULL,
    date_created           timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS sys.sysjobschedules (
    schedule_id   integer NOT NULL REFERENCES sys.sysschedules ON DELETE CASCADE,
    job_id        uuid NOT NULL REFERENCES sys.sysjobs ON DELETE CASCADE,
    next_run_date integer NOT NULL DEFAULT 0,
    next_run_time integer NOT NULL DEFAULT 0,
    PRIMARY KEY (schedule_id, job_id)
);

-- run_status: 0 failed, 1 succeeded, 2 retry, 3 cancelled, 4 in progress; run_date yyyymmdd, run_time hhmmss.
CREATE TABLE IF NOT EXISTS sys.sysjobhistory (
    instance_id    integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    job_id         uuid NOT NULL,
    step_id        integer NOT NULL,
    step_name      text NOT NULL,
    sql_message_id integer NOT NULL DEFAULT 0,
    sql_severity   integer NOT NULL DEFAULT 0,
    message        text,
    run_status     integer NOT NULL,
    run_date       integer NOT NULL,
    run_time       integer NOT NULL,
    run_duration   integer NOT NULL DEFAULT 0,
    server         text NOT NULL
);

GRANT SELECT, INSERT, UPDATE, DELETE ON sys.sysjobs, sys.sysjobservers, sys.sysjobsteps, sys.sysschedules,
    sys.sysjobschedules, sys.sysjobhistory TO PUBLIC;

-- The job that @job_id (a zero id counts as none) or else @job_name names; error 14262 when there is none.
CREATE OR REPLACE FUNCTION sys.agent_job(p_job_id uuid, p_job_name text) RETURNS uuid LANGUAGE plpgsql STABLE AS $$
DECLARE
    result_id uuid;
BEGIN
    IF p_job_id IS NOT NULL AND p_job_id <> '00000000-0000-0000-0000-000000000000' THEN
        SELECT j.job_id INTO result_id FROM sys.sysjobs j WHERE j.job_id = p_job_id;
        IF result_id IS NULL THEN
            RAISE EXCEPTION 'The specified @job_id (''%'') does not exist.', p_job_id USING ERRCODE = 'P0002';
        END IF;
    ELSE
        SELECT j.job_id INTO result_id FROM sys.sysjobs j WHERE lower(j.name) = lower(p_job_name);
        IF result_id IS NULL THEN
            RAISE EXCEPTION 'The specified @job_name (''%'') does not exist.', p_job_name USING ERRCODE = 'P0002';
        END IF;
    END IF;
    RETURN result_id;
END $$;

CREATE OR REPLACE FUNCTION sys.sp_add_job(job_name text, enabled integer DEFAULT 1, description text DEFAULT NULL,
    start_step_id integer DEFAULT 1, INOUT job_id uuid DEFAULT NULL) LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM sys.sysjobs j WHERE lower(j.name) = lower(sp_add_job.job_name)) THEN
        RAISE EXCEPTION 'The specified @job_name (''%'') already exists.', sp_add_job.job_name USING ERRCODE = '23505';
    END IF;
    IF sp_add_job.job_id IS NULL OR sp_add_job.job_id = '00000000-0000-0000-0000-000000000000' THEN
        sp_add_job.job_id := gen_random_uuid();
    END IF;
    INSERT INTO sys.sysjobs (job_id, name, enabled, description, start_step_id)
    VALUES (sp_add_job.job_id, sp_add_job.job_name, coalesce(sp_add_job.enabled, 1), coalesce(sp_add_job.description, ''),
            coalesce(sp_add_job.start_step_id, 1));
END $$;

CREATE OR REPLACE FUNCTION sys.sp_add_jobserver(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL,
    server_name text DEFAULT '(local)') RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO sys.sysjobservers (job_id) VALUES (sys.agent_job(sp_add_jobserver.job_id, sp_add_jobserver.job_name))
    ON CONFLICT DO NOTHING;
END $$;

CREATE OR REPLACE FUNCTION sys.sp_update_job(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, new_name text DEFAULT NULL,
    enabled integer DEFAULT NULL, description text DEFAULT NULL, start_step_id integer DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_update_job.job_id, sp_update_job.job_name);
BEGIN
    UPDATE sys.sysjobs j
       SET name = coalesce(sp_update_job.new_name, j.name), enabled = coalesce(sp_update_job.enabled, j.enabled),
           description = coalesce(sp_update_job.description, j.description),
           start_step_id = coalesce(sp_update_job.start_step_id, j.start_step_id),
           date_modified = localtimestamp, version_number = j.version_number + 1
     WHERE j.job_id = id;
END $$;

-- Deletes the job with its steps, the schedules no other job uses and, unless told not to, its history.
CREATE OR REPLACE FUNCTION sys.sp_delete_job(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL,
    delete_history integer DEFAULT 1, delete_unused_schedule integer DEFAULT 1) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_delete_job.job_id, sp_delete_job.job_name);
    unused integer[];
BEGIN
    SELECT array_agg(s.schedule_id) INTO unused FROM sys.sysjobschedules s
     WHERE s.job_id = id AND NOT EXISTS (SELECT 1 FROM sys.sysjobschedules o WHERE o.schedule_id = s.schedule_id AND o.job_id <> id);
    DELETE FROM sys.sysjobs j WHERE j.job_id = id;
    IF coalesce(sp_delete_job.delete_unused_schedule, 1) <> 0 THEN
        DELETE FROM sys.sysschedules s WHERE s.schedule_id = ANY (unused);
    END IF;
    IF coalesce(sp_delete_job.delete_history, 1) <> 0 THEN
        DELETE FROM sys.sysjobhistory h WHERE h.job_id = id;
    END IF;
END $$;

CREATE OR REPLACE FUNCTION sys.sp_help_job(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL) RETURNS refcursor LANGUAGE plpgsql AS $$
DECLARE
    id uuid;
    result refcursor;
BEGIN
    IF sp_help_job.job_id IS NOT NULL OR sp_help_job.job_name IS NOT NULL THEN
        id := sys.agent_job(sp_help_job.job_id, sp_help_job.job_name);
    END IF;
    OPEN result FOR
        SELECT j.job_id, sys.atat_servername() AS originating_server, j.name, j.enabled, j.description, j.start_step_id,
               j.date_created, j.date_modified, j.version_number,
               coalesce(h.run_date, 0) AS last_run_date, coalesce(h.run_time, 0) AS last_run_time,
               coalesce(h.run_status, 5) AS last_run_outcome,
               CASE WHEN h.run_status = 4 THEN 1 ELSE 4 END AS current_execution_status,
               (SELECT count(*) FROM sys.sysjobsteps s WHERE s.job_id = j.job_id)::integer AS has_step,
               (SELECT count(*) FROM sys.sysjobschedules s WHERE s.job_id = j.job_id)::integer AS has_schedule,
               (SELECT count(*) FROM sys.sysjobservers s WHERE s.job_id = j.job_id)::integer AS has_target,
               1 AS type
          FROM sys.sysjobs j
          LEFT JOIN LATERAL (SELECT * FROM sys.sysjobhistory x WHERE x.job_id = j.job_id AND x.step_id = 0
                              ORDER BY x.instance_id DESC LIMIT 1) h ON true
         WHERE id IS NULL OR j.job_id = id
         ORDER BY j.name;
    RETURN result;
END $$;

CREATE OR REPLACE FUNCTION sys.sp_add_jobstep(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, step_id integer DEFAULT NULL,
    step_name text DEFAULT NULL, subsystem text DEFAULT 'TSQL', command text DEFAULT NULL, database_name text DEFAULT NULL,
    on_success_action integer DEFAULT 1, on_fail_action integer DEFAULT 2) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_add_jobstep.job_id, sp_add_jobstep.job_name);
    step integer := sp_add_jobstep.step_id;
BEGIN
    IF step IS NULL THEN
        SELECT coalesce(max(s.step_id), 0) + 1 INTO step FROM sys.sysjobsteps s WHERE s.job_id = id;
    END IF;
    IF EXISTS (SELECT 1 FROM sys.sysjobsteps s WHERE s.job_id = id AND s.step_id = step) THEN
        RAISE EXCEPTION 'The specified @step_id (%) already exists.', step USING ERRCODE = '23505';
    END IF;
    INSERT INTO sys.sysjobsteps (job_id, step_id, step_name, subsystem, command, database_name, on_success_action, on_fail_action)
    VALUES (id, step, sp_add_jobstep.step_name, coalesce(sp_add_jobstep.subsystem, 'TSQL'), sp_add_jobstep.command,
            sp_add_jobstep.database_name, coalesce(sp_add_jobstep.on_success_action, 1), coalesce(sp_add_jobstep.on_fail_action, 2));
END $$;

CREATE OR REPLACE FUNCTION sys.sp_update_jobstep(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, step_id integer DEFAULT NULL,
    step_name text DEFAULT NULL, subsystem text DEFAULT NULL, command text DEFAULT NULL, database_name text DEFAULT NULL)
    RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_update_jobstep.job_id, sp_update_jobstep.job_name);
BEGIN
    UPDATE sys.sysjobsteps s
       SET step_name = coalesce(sp_update_jobstep.step_name, s.step_name), subsystem = coalesce(sp_update_jobstep.subsystem, s.subsystem),
           command = coalesce(sp_update_jobstep.command, s.command), database_name = coalesce(sp_update_jobstep.database_name, s.database_name)
     WHERE s.job_id = id AND s.step_id = sp_update_jobstep.step_id;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'The specified @step_id (%) does not exist.', sp_update_jobstep.step_id USING ERRCODE = 'P0002';
    END IF;
END $$;

-- step_id 0 deletes every step of the job.
CREATE OR REPLACE FUNCTION sys.sp_delete_jobstep(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, step_id integer DEFAULT NULL)
    RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_delete_jobstep.job_id, sp_delete_jobstep.job_name);
BEGIN
    DELETE FROM sys.sysjobsteps s WHERE s.job_id = id AND (sp_delete_jobstep.step_id = 0 OR s.step_id = sp_delete_jobstep.step_id);
END $$;

CREATE OR REPLACE FUNCTION sys.sp_help_jobstep(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, step_id integer DEFAULT NULL,
    step_name text DEFAULT NULL) RETURNS refcursor LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_help_jobstep.job_id, sp_help_jobstep.job_name);
    result refcursor;
BEGIN
    OPEN result FOR
        SELECT s.step_id, s.step_name, s.subsystem, s.command, 0 AS flags, s.on_success_action, 0 AS on_success_step_id,
               s.on_fail_action, 0 AS on_fail_step_id, s.database_name, 0 AS retry_attempts, 0 AS retry_interval
          FROM sys.sysjobsteps s
         WHERE s.job_id = id AND (sp_help_jobstep.step_id IS NULL OR s.step_id = sp_help_jobstep.step_id)
           AND (sp_help_jobstep.step_name IS NULL OR s.step_name = sp_help_jobstep.step_name)
         ORDER BY s.step_id;
    RETURN result;
END $$;

CREATE OR REPLACE FUNCTION sys.sp_add_jobschedule(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, name text DEFAULT NULL,
    enabled integer DEFAULT 1, freq_type integer DEFAULT 1, freq_interval integer DEFAULT 0, freq_subday_type integer DEFAULT 0,
    freq_subday_interval integer DEFAULT 0, freq_relative_interval integer DEFAULT 0, freq_recurrence_factor integer DEFAULT 0,
    active_start_date integer DEFAULT NULL, active_end_date integer DEFAULT 99991231, active_start_time integer DEFAULT 0,
    active_end_time integer DEFAULT 235959, OUT schedule_id integer) LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_add_jobschedule.job_id, sp_add_jobschedule.job_name);
BEGIN
    INSERT INTO sys.sysschedules (name, enabled, freq_type, freq_interval, freq_subday_type, freq_subday_interval,
        freq_relative_interval, freq_recurrence_factor, active_start_date, active_end_date, active_start_time, active_end_time)
    VALUES (sp_add_jobschedule.name, coalesce(sp_add_jobschedule.enabled, 1), coalesce(sp_add_jobschedule.freq_type, 1),
            coalesce(sp_add_jobschedule.freq_interval, 0), coalesce(sp_add_jobschedule.freq_subday_type, 0),
            coalesce(sp_add_jobschedule.freq_subday_interval, 0), coalesce(sp_add_jobschedule.freq_relative_interval, 0),
            coalesce(sp_add_jobschedule.freq_recurrence_factor, 0),
            coalesce(sp_add_jobschedule.active_start_date, to_char(localtimestamp, 'YYYYMMDD')::integer),
            coalesce(sp_add_jobschedule.active_end_date, 99991231), coalesce(sp_add_jobschedule.active_start_time, 0),
            coalesce(sp_add_jobschedule.active_end_time, 235959))
    RETURNING sysschedules.schedule_id INTO sp_add_jobschedule.schedule_id;
    INSERT INTO sys.sysjobschedules (schedule_id, job_id) VALUES (sp_add_jobschedule.schedule_id, id);
END $$;

-- Changes the job's schedule of that name; the values not given stay.
CREATE OR REPLACE FUNCTION sys.sp_update_jobschedule(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, name text DEFAULT NULL,
    new_name text DEFAULT NULL, enabled integer DEFAULT NULL, freq_type integer DEFAULT NULL, freq_interval integer DEFAULT NULL,
    freq_subday_type integer DEFAULT NULL, freq_subday_interval integer DEFAULT NULL, freq_relative_interval integer DEFAULT NULL,
    freq_recurrence_factor integer DEFAULT NULL, active_start_date integer DEFAULT NULL, active_end_date integer DEFAULT NULL,
    active_start_time integer DEFAULT NULL, active_end_time integer DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_update_jobschedule.job_id, sp_update_jobschedule.job_name);
BEGIN
    UPDATE sys.sysschedules s
       SET name = coalesce(sp_update_jobschedule.new_name, s.name), enabled = coalesce(sp_update_jobschedule.enabled, s.enabled),
           freq_type = coalesce(sp_update_jobschedule.freq_type, s.freq_type),
           freq_interval = coalesce(sp_update_jobschedule.freq_interval, s.freq_interval),
           freq_subday_type = coalesce(sp_update_jobschedule.freq_subday_type, s.freq_subday_type),
           freq_subday_interval = coalesce(sp_update_jobschedule.freq_subday_interval, s.freq_subday_interval),
           freq_relative_interval = coalesce(sp_update_jobschedule.freq_relative_interval, s.freq_relative_interval),
           freq_recurrence_factor = coalesce(sp_update_jobschedule.freq_recurrence_factor, s.freq_recurrence_factor),
           active_start_date = coalesce(sp_update_jobschedule.active_start_date, s.active_start_date),
           active_end_date = coalesce(sp_update_jobschedule.active_end_date, s.active_end_date),
           active_start_time = coalesce(sp_update_jobschedule.active_start_time, s.active_start_time),
           active_end_time = coalesce(sp_update_jobschedule.active_end_time, s.active_end_time)
     WHERE s.name = sp_update_jobschedule.name
       AND s.schedule_id IN (SELECT js.schedule_id FROM sys.sysjobschedules js WHERE js.job_id = id);
    IF NOT FOUND THEN
        RAISE EXCEPTION 'The specified @name (''%'') does not exist.', sp_update_jobschedule.name USING ERRCODE = 'P0002';
    END IF;
END $$;

CREATE OR REPLACE FUNCTION sys.sp_delete_jobschedule(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, name text DEFAULT NULL)
    RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_delete_jobschedule.job_id, sp_delete_jobschedule.job_name);
BEGIN
    DELETE FROM sys.sysschedules s
     WHERE s.name = sp_delete_jobschedule.name
       AND s.schedule_id IN (SELECT js.schedule_id FROM sys.sysjobschedules js WHERE js.job_id = id);
END $$;

CREATE OR REPLACE FUNCTION sys.sp_help_jobschedule(job_id uuid DEFAULT NULL, job_name text DEFAULT NULL, schedule_name text DEFAULT NULL,
    schedule_id integer DEFAULT NULL) RETURNS refcursor LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_help_jobschedule.job_id, sp_help_jobschedule.job_name);
    result refcursor;
BEGIN
    OPEN result FOR
        SELECT s.schedule_id, s.name AS schedule_name, s.enabled, s.freq_type, s.freq_interval, s.freq_subday_type,
               s.freq_subday_interval, s.freq_relative_interval, s.freq_recurrence_factor, s.active_start_date, s.active_end_date,
               s.active_start_time, s.active_end_time, s.date_created, js.next_run_date, js.next_run_time, s.schedule_uid,
               (SELECT count(*) FROM sys.sysjobschedules c WHERE c.schedule_id = s.schedule_id)::integer AS job_count
          FROM sys.sysjobschedules js JOIN sys.sysschedules s ON s.schedule_id = js.schedule_id
         WHERE js.job_id = id AND (sp_help_jobschedule.schedule_name IS NULL OR s.name = sp_help_jobschedule.schedule_name)
           AND (sp_help_jobschedule.schedule_id IS NULL OR s.schedule_id = sp_help_jobschedule.schedule_id)
         ORDER BY s.schedule_id;
    RETURN result;
END $$;

-- Records the start of the job ("in progress") in the history; the steps are not run here.
CREATE OR REPLACE FUNCTION sys.sp_start_job(job_name text DEFAULT NULL, job_id uuid DEFAULT NULL, server_name text DEFAULT NULL,
    step_name text DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    id uuid := sys.agent_job(sp_start_job.job_id, sp_start_job.job_name);
BEGIN
    INSERT INTO sys.sysjobhistory (job_id, step_id, step_name, message, run_status, run_date, run_time, server)
    VALUES (id, 0, '(Job outcome)', 'The job was invoked by User ' || session_user || '. Its steps are not run on this machine.',
            4, to_char(localtimestamp, 'YYYYMMDD')::integer, to_char(localtimestamp, 'HH24MISS')::integer, sys.atat_servername());
END $$;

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
