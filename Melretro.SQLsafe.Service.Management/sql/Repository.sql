-- Repository database of the management service, in PostgreSQL's dialect (PostgreSQL 15).
--
-- The SQL Server stand-in (stubs/SqlServer) hands each stored-procedure call of the product
-- (EXEC dbo.ms_AddStartStatus @server_name = ..., ...) to the PostgreSQL function of the same
-- name with named arguments (the "@" dropped; names compared case-insensitively). So here:
--   * one function per stored procedure the code calls, with the callers' parameter names;
--   * OUTPUT parameters are OUT arguments with the same names;
--   * a result set is what the function returns (RETURNS TABLE with the column names the
--     callers read); a procedure without a result is a function returning void;
--   * a column read with GetByte (tinyint) is declared sys.tinyint.
-- Enum values are stored as the integers of the C# enums. Times are stored as the callers send
-- them (the agents send UTC) in "timestamp" columns; utc_offset columns hold whole hours.
--
-- The file is idempotent (CREATE ... IF NOT EXISTS, CREATE OR REPLACE): load it again to update.
-- (A function whose result columns change must be dropped first: CREATE OR REPLACE keeps the old ones.)
-- load.sh beside it creates a database and loads this file.
--
-- XML documents (@extended_params) written by StatusWriter.XmlStatusBuilder and by the policy
-- enumerator's XmlReportWriter: one root element <s>, then
--   <file name="..." index="0" mirrored="false"/>              WriteFile(name, index, mirrored)
--   <dbfile filegroup="..." logical="..." physical="..."/>     WriteDatabaseFile(fg, logical, physical)
--   <deleted name="..." date="2024-01-31T10:00:00Z"/>          WriteDeletedFile(name, date)
--   <instance name="..."><database name="..."/>...</instance>  WriteDatabasesOnInstance(instance, dbs)
--   <miss policy_guid="..." database_id="1" stat_type="17" status="7" time="..."/>  (ms_MergePolicyMisses)
-- Booleans are "true"/"false" or "1"/"0"; dates are XML dates (XmlConvert), a zone suffix is
-- converted to UTC.
--
-- OperationStatusCode values this file relies on (from the console's notification pages and
-- the order of the status switch): 0 queued, 1 executing, 2 success, 3 error, 4 cancelled,
-- 5 skipped, 6 success with warnings. An operation is pending until ms_EndAction gives it an
-- end time. stat_type (DatabaseStatisticType) = (OperationType << 4) + BackupType.

-- Columns of type sys.tinyint (from the stand-in's sqlserver_emulation.sql, which load.sh loads
-- first) are sent to clients as tinyint.

-- ===================================================================================
-- Tables
-- ===================================================================================

-- Repository schema version (read by sp_RepositoryVersion; must equal SQLsafeVersion.CurrentRepository).
CREATE TABLE IF NOT EXISTS repository_version (
    id          integer PRIMARY KEY DEFAULT 1 CHECK (id = 1),
    version     text NOT NULL,
    updated     timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC')
);
INSERT INTO repository_version (id, version) VALUES (1, '7.0.0')
ON CONFLICT (id) DO UPDATE SET version = EXCLUDED.version, updated = EXCLUDED.updated
WHERE repository_version.version <> EXCLUDED.version;

-- Hosts running a backup agent. Servers, instances and databases are named by a column "name", as
-- the console's own T-SQL reads them (StatusManager).
CREATE TABLE IF NOT EXISTS servers (
    server_id   serial PRIMARY KEY,
    name        text NOT NULL,
    server_os   text,
    num_cpus    integer,
    utc_offset  integer,
    last_seen   timestamp
);
CREATE UNIQUE INDEX IF NOT EXISTS servers_name_ux ON servers (lower(name));

-- SQL Server instances; name is the instance part only, '' for the default instance.
CREATE TABLE IF NOT EXISTS instances (
    instance_id      serial PRIMARY KEY,
    server_id        integer NOT NULL REFERENCES servers (server_id),
    name             text NOT NULL DEFAULT '',
    instance_version text,
    utc_offset       integer,
    present          boolean NOT NULL DEFAULT true,   -- listed by the agent's last database list
    last_seen        timestamp
);
CREATE UNIQUE INDEX IF NOT EXISTS instances_name_ux ON instances (server_id, lower(name));

CREATE TABLE IF NOT EXISTS databases (
    database_id    serial PRIMARY KEY,
    instance_id    integer NOT NULL REFERENCES instances (instance_id),
    name           text NOT NULL,
    database_owner text,
    sysdb          boolean NOT NULL DEFAULT false,
    present        boolean NOT NULL DEFAULT true,     -- listed by the agent's last database list
    last_seen      timestamp
);
CREATE UNIQUE INDEX IF NOT EXISTS databases_name_ux ON databases (instance_id, lower(name));

-- Backup sets, by the GUID the engine gives each one; the history part comes from ms_InsertBackupSetHistory.
CREATE TABLE IF NOT EXISTS backup_sets (
    backup_set_id          serial PRIMARY KEY,
    backup_set_guid        uuid NOT NULL UNIQUE,
    database_id            integer REFERENCES databases (database_id),
    backup_type            integer,
    backup_set_name        text NOT NULL DEFAULT '',
    backup_set_description text NOT NULL DEFAULT '',
    backup_set_index       integer,
    user_name              text,
    software_major_version smallint,
    software_minor_version smallint,
    utc_offset             integer,
    first_lsn              numeric(25, 0),
    last_lsn               numeric(25, 0),
    checkpoint_lsn         numeric(25, 0),
    database_backup_lsn    numeric(25, 0),
    backup_start_date      timestamp,
    backup_finish_date     timestamp,
    type                   text,                      -- msdb backup type letter: D, I, L, F, ...
    storage_identifier     text,
    backup_checksum        boolean NOT NULL DEFAULT false
);

-- Policies (the console's mc_* procedures write them; the management service reads them).
CREATE TABLE IF NOT EXISTS policies (
    policy_id      serial PRIMARY KEY,
    policy_guid    uuid NOT NULL UNIQUE DEFAULT gen_random_uuid(),
    policy_uid     integer NOT NULL DEFAULT 1,        -- revision, raised on each save
    name           text NOT NULL,
    type           integer NOT NULL,                  -- PolicyType: 1 backup, 2 log shipping, 3 restore
    description    text NOT NULL DEFAULT '',
    enabled        boolean NOT NULL DEFAULT true,
    notify_enabled boolean NOT NULL DEFAULT false,
    create_jobs    boolean NOT NULL DEFAULT true,
    backup_mode    integer,
    full_enabled   boolean NOT NULL DEFAULT false,
    diff_enabled   boolean NOT NULL DEFAULT false,
    log_enabled    boolean NOT NULL DEFAULT false,
    user_name      text,
    last_state     integer,
    last_modified  timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC')
);

CREATE TABLE IF NOT EXISTS policy_databases (
    policy_id   integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    database_id integer NOT NULL REFERENCES databases (database_id),
    PRIMARY KEY (policy_id, database_id)
);

CREATE TABLE IF NOT EXISTS policy_email_addresses (
    email_address_id serial PRIMARY KEY,
    policy_id        integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    email_address    text NOT NULL
);

-- Statuses that raise an alert: notify_limit NULL = once (first occurrence), 1 = every occurrence.
CREATE TABLE IF NOT EXISTS policy_alert_statuses (
    policy_guid  uuid NOT NULL REFERENCES policies (policy_guid) ON DELETE CASCADE,
    status       integer NOT NULL,
    notify_limit integer,
    PRIMARY KEY (policy_guid, status)
);

-- One operation of a policy (operation_type = BackupType), with its settings.
CREATE TABLE IF NOT EXISTS policy_operations (
    operation_id           serial PRIMARY KEY,
    policy_id              integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    operation_type         integer NOT NULL,
    verify_integrity       boolean NOT NULL DEFAULT false,
    compression_type       integer,
    encryption_type        integer,
    password               text NOT NULL DEFAULT '',
    truncate_log           boolean NOT NULL DEFAULT true,
    thread_count           integer,
    use_checksums          boolean NOT NULL DEFAULT false,
    ignore_checksum_errors boolean NOT NULL DEFAULT false,
    copy_only              boolean NOT NULL DEFAULT false,
    read_write_filegroups  boolean NOT NULL DEFAULT false,
    olr_enabled            boolean NOT NULL DEFAULT false,
    crossblade_enabled     boolean NOT NULL DEFAULT false,
    operation_type2        integer,
    constraint1            text NOT NULL DEFAULT '',
    constraint2            text NOT NULL DEFAULT '',
    retry_settings         bigint,
    include_logins         boolean NOT NULL DEFAULT false,
    grace_period           bigint NOT NULL DEFAULT 0    -- TimeSpan ticks a run may be late
);

-- Schedule of a policy operation (PolicySchedule.Save/Load).
CREATE TABLE IF NOT EXISTS policy_operation_schedules (
    policy_id                       integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    operation_id                    integer NOT NULL,
    occurrence_type                 integer NOT NULL,
    every                           integer NOT NULL,
    days_of_week                    integer NOT NULL,
    use_same_day_per_month          boolean NOT NULL,
    day_of_month                    integer NOT NULL,
    monthly_occurrence_ordinal      integer NOT NULL,
    monthly_occurrence_ordinal_type integer NOT NULL,
    once_per_day                    boolean NOT NULL,
    start_time                      timestamp NOT NULL,
    end_time                        timestamp NOT NULL,
    times_per_day                   integer NOT NULL,
    times_per_day_timeframe         integer NOT NULL,
    has_end_date                    boolean NOT NULL,
    active_start_date               timestamp NOT NULL,
    active_end_date                 timestamp NOT NULL,
    PRIMARY KEY (policy_id, operation_id)
);

-- Operations (backup, restore, verify, ...) reported by the agents, one row per operation GUID.
CREATE TABLE IF NOT EXISTS actions (
    action_id          serial PRIMARY KEY,
    action_guid        uuid NOT NULL UNIQUE,
    database_id        integer NOT NULL REFERENCES databases (database_id),
    backup_set_id      integer REFERENCES backup_sets (backup_set_id),
    policy_guid        uuid,                            -- NULL for an operation outside any policy
    operation_type     integer NOT NULL,                -- OperationType
    backup_type        integer NOT NULL,                -- BackupType
    status             integer NOT NULL,                -- OperationStatusCode
    queued_datetime    timestamp,
    start_datetime     timestamp,
    end_datetime       timestamp,                       -- NULL while the operation is pending
    username           text,
    utc_offset         integer,
    backup_version     sys.tinyint,
    backup_set_size_kb bigint,
    database_size_kb   bigint,
    uncompressed_kb    bigint NOT NULL DEFAULT 0,
    compressed_kb      bigint NOT NULL DEFAULT 0,
    compression_level  integer,
    encryption_type    integer,
    storage            integer,                         -- StorageDevice
    storage_options    text,
    crossblade_enabled boolean NOT NULL DEFAULT false,
    thread_count       sys.tinyint,
    retry_settings     bigint,
    include_logins     boolean NOT NULL DEFAULT false,
    script             text,
    result_text        text,
    notified_time      timestamp,                       -- set once ms_EnumNotifiableStatus has seen the end
    last_update        timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC')
);
CREATE INDEX IF NOT EXISTS actions_database_ix ON actions (database_id, start_datetime);
CREATE INDEX IF NOT EXISTS actions_policy_ix ON actions (policy_guid);
CREATE INDEX IF NOT EXISTS actions_unnotified_ix ON actions (action_id) WHERE notified_time IS NULL;

-- Archive files of an operation: index 0 is the main file, stripes 1..n; mirrors are flagged.
CREATE TABLE IF NOT EXISTS action_files (
    file_id      serial PRIMARY KEY,
    action_id    integer NOT NULL REFERENCES actions (action_id) ON DELETE CASCADE,
    filename     text NOT NULL,
    file_index   integer NOT NULL DEFAULT 0,
    mirrored     boolean NOT NULL DEFAULT false,
    deleted_date timestamp
);
CREATE INDEX IF NOT EXISTS action_files_action_ix ON action_files (action_id);
CREATE INDEX IF NOT EXISTS action_files_name_ix ON action_files (lower(filename));

-- Database files an operation covered (restorable file lists).
CREATE TABLE IF NOT EXISTS action_database_files (
    action_id         integer NOT NULL REFERENCES actions (action_id) ON DELETE CASCADE,
    filegroup_name    text NOT NULL DEFAULT '',
    logical_filename  text NOT NULL,
    physical_filename text NOT NULL
);
CREATE INDEX IF NOT EXISTS action_database_files_action_ix ON action_database_files (action_id);

-- Scheduled policy runs that did not happen (ms_MergePolicyMisses).
CREATE TABLE IF NOT EXISTS policy_misses (
    miss_id        serial PRIMARY KEY,
    policy_guid    uuid NOT NULL,
    database_id    integer NOT NULL REFERENCES databases (database_id),
    stat_type      integer NOT NULL,
    status         integer NOT NULL,                   -- OperationStatusCode given by the caller
    scheduled_time timestamp NOT NULL,
    recorded       timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC'),
    notified_time  timestamp,
    UNIQUE (policy_guid, database_id, stat_type, scheduled_time)
);

-- Licence key per SQL Server instance.
CREATE TABLE IF NOT EXISTS licenses (
    server_instance text NOT NULL,
    license_key     text NOT NULL,
    updated         timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC')
);
CREATE UNIQUE INDEX IF NOT EXISTS licenses_instance_ux ON licenses (lower(server_instance));

-- Shared name/value store (RepositoryRegistry, SharedDataHelper): also the configuration
-- properties table of the grooming and maintenance settings (SharedConstants names).
CREATE TABLE IF NOT EXISTS shared_data (
    name     text PRIMARY KEY,
    value    text,
    datetime timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC')
);
INSERT INTO shared_data (name, value) VALUES
    ('groom_start', '0000'),
    ('groom_duration', '240'),
    ('groom_number', '100'),
    ('groom_retain', '30'),
    ('repository_maint_running', 'False'),
    ('repository_maint_level', '0')
ON CONFLICT (name) DO NOTHING;

-- ===================================================================================
-- Internal helpers (repo_*): not called by the product
-- ===================================================================================

CREATE OR REPLACE FUNCTION repo_stat_type(operation_type integer, backup_type integer) RETURNS integer
LANGUAGE sql IMMUTABLE AS
$$ SELECT ($1 << 4) + $2 $$;

-- OperationType of the runs a policy schedules: restore policies restore, the others back up.
CREATE OR REPLACE FUNCTION repo_policy_operation_type(policy_type integer) RETURNS integer
LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN $1 = 3 THEN 2 ELSE 1 END $$;   -- OperationType: 1 backup, 2 restore

CREATE OR REPLACE FUNCTION repo_is_success(status integer) RETURNS boolean
LANGUAGE sql IMMUTABLE AS
$$ SELECT $1 IN (2, 6) $$;

-- An ended operation that neither succeeded nor was cancelled or skipped.
CREATE OR REPLACE FUNCTION repo_is_failure(status integer) RETURNS boolean
LANGUAGE sql IMMUTABLE AS
$$ SELECT $1 NOT IN (0, 1, 2, 4, 5, 6) $$;

CREATE OR REPLACE FUNCTION repo_null_guid(g uuid) RETURNS uuid
LANGUAGE sql IMMUTABLE AS
$$ SELECT nullif($1, '00000000-0000-0000-0000-000000000000'::uuid) $$;

-- "HOST\INST" -> "INST"; "MSSQLSERVER", "HOST" and NULL -> '' (default instance).
CREATE OR REPLACE FUNCTION repo_instance_part(server_name text, instance_name text) RETURNS text
LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN upper(i) IN ('MSSQLSERVER', upper(coalesce($1, ''))) THEN '' ELSE i END
   FROM (SELECT regexp_replace(btrim(coalesce($2, '')), '^.*\\', '') AS i) x $$;

-- Full SQL Server name of an instance: HOST or HOST\INST.
CREATE OR REPLACE FUNCTION repo_sql_server_name(server_name text, instance_name text) RETURNS text
LANGUAGE sql IMMUTABLE AS
$$ SELECT $1 || CASE WHEN coalesce($2, '') = '' THEN '' ELSE '\' || $2 END $$;

CREATE OR REPLACE FUNCTION repo_bool(v text) RETURNS boolean
LANGUAGE sql IMMUTABLE AS
$$ SELECT lower(btrim(coalesce($1, ''))) IN ('1', 'true') $$;

-- XML date: with a zone (Z, +hh:mm) converted to UTC, else taken as it is.
CREATE OR REPLACE FUNCTION repo_xml_time(v text) RETURNS timestamp
LANGUAGE sql STABLE AS
$$ SELECT CASE WHEN nullif(btrim($1), '') IS NULL THEN NULL
               WHEN btrim($1) ~ '(Z|[+-][0-9]{2}:?[0-9]{2})$' THEN btrim($1)::timestamptz AT TIME ZONE 'UTC'
               ELSE btrim($1)::timestamp END $$;

-- NULL or blank text gives NULL, anything else the parsed document.
CREATE OR REPLACE FUNCTION repo_xml(v text) RETURNS xml
LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN nullif(btrim($1), '') IS NULL THEN NULL ELSE xmlparse(DOCUMENT $1) END $$;

CREATE OR REPLACE FUNCTION repo_upsert_server(p_server_name text, p_server_os text, p_num_cpus integer, p_utc_offset integer)
RETURNS integer LANGUAGE plpgsql AS
$$
DECLARE
    id integer;
BEGIN
    INSERT INTO servers (name) VALUES (btrim(coalesce(p_server_name, '')))
    ON CONFLICT (lower(name)) DO NOTHING;
    UPDATE servers s
       SET server_os = coalesce(nullif(p_server_os, ''), s.server_os),
           num_cpus = coalesce(p_num_cpus, s.num_cpus),
           utc_offset = coalesce(p_utc_offset, s.utc_offset),
           last_seen = now() AT TIME ZONE 'UTC'
     WHERE lower(s.name) = lower(btrim(coalesce(p_server_name, '')))
    RETURNING s.server_id INTO id;
    RETURN id;
END
$$;

CREATE OR REPLACE FUNCTION repo_upsert_instance(p_server_id integer, p_server_name text, p_instance_name text,
                                                p_instance_version text, p_utc_offset integer)
RETURNS integer LANGUAGE plpgsql AS
$$
DECLARE
    inst text := repo_instance_part(p_server_name, p_instance_name);
    id integer;
BEGIN
    INSERT INTO instances (server_id, name) VALUES (p_server_id, inst)
    ON CONFLICT (server_id, lower(name)) DO NOTHING;
    UPDATE instances i
       SET instance_version = coalesce(nullif(p_instance_version, ''), i.instance_version),
           utc_offset = coalesce(p_utc_offset, i.utc_offset),
           last_seen = now() AT TIME ZONE 'UTC'
     WHERE i.server_id = p_server_id AND lower(i.name) = lower(inst)
    RETURNING i.instance_id INTO id;
    RETURN id;
END
$$;

CREATE OR REPLACE FUNCTION repo_upsert_database(p_instance_id integer, p_database_name text, p_database_owner text, p_sysdb boolean)
RETURNS integer LANGUAGE plpgsql AS
$$
DECLARE
    id integer;
BEGIN
    INSERT INTO databases (instance_id, name) VALUES (p_instance_id, p_database_name)
    ON CONFLICT (instance_id, lower(name)) DO NOTHING;
    UPDATE databases d
       SET database_owner = coalesce(nullif(p_database_owner, ''), d.database_owner),
           sysdb = coalesce(p_sysdb, d.sysdb),
           present = true,
           last_seen = now() AT TIME ZONE 'UTC'
     WHERE d.instance_id = p_instance_id AND lower(d.name) = lower(p_database_name)
    RETURNING d.database_id INTO id;
    RETURN id;
END
$$;

-- Backup set by GUID; empty name or description never overwrite stored ones (restores send '').
CREATE OR REPLACE FUNCTION repo_upsert_backup_set(p_guid uuid, p_database_id integer, p_backup_type integer,
                                                  p_name text, p_description text, p_index integer)
RETURNS integer LANGUAGE plpgsql AS
$$
DECLARE
    id integer;
BEGIN
    IF repo_null_guid(p_guid) IS NULL THEN
        RETURN NULL;
    END IF;
    INSERT INTO backup_sets (backup_set_guid, database_id, backup_type, backup_set_name, backup_set_description, backup_set_index)
    VALUES (p_guid, p_database_id, p_backup_type, coalesce(p_name, ''), coalesce(p_description, ''), p_index)
    ON CONFLICT (backup_set_guid) DO UPDATE
       SET database_id = coalesce(backup_sets.database_id, EXCLUDED.database_id),
           backup_type = coalesce(backup_sets.backup_type, EXCLUDED.backup_type),
           backup_set_name = coalesce(nullif(EXCLUDED.backup_set_name, ''), backup_sets.backup_set_name),
           backup_set_description = coalesce(nullif(EXCLUDED.backup_set_description, ''), backup_sets.backup_set_description),
           backup_set_index = coalesce(EXCLUDED.backup_set_index, backup_sets.backup_set_index)
    RETURNING backup_set_id INTO id;
    RETURN id;
END
$$;

-- Replaces the database file list of an operation when the document lists any <dbfile>.
CREATE OR REPLACE FUNCTION repo_write_database_files(p_action_id integer, p_doc xml) RETURNS void
LANGUAGE plpgsql AS
$$
BEGIN
    IF p_doc IS NULL OR NOT xpath_exists('/s/dbfile', p_doc) THEN
        RETURN;
    END IF;
    DELETE FROM action_database_files WHERE action_id = p_action_id;
    INSERT INTO action_database_files (action_id, filegroup_name, logical_filename, physical_filename)
    SELECT p_action_id, coalesce(x.filegroup, ''), coalesce(x.logical, ''), coalesce(x.physical, '')
      FROM XMLTABLE('/s/dbfile' PASSING p_doc
                    COLUMNS filegroup text PATH '@filegroup', logical text PATH '@logical', physical text PATH '@physical') x;
END
$$;

-- Queue and start statuses: one row per operation GUID, created by whichever comes first.
CREATE OR REPLACE FUNCTION repo_write_operation(
    p_queued boolean, server_name text, server_os text, server_num_cpus integer, instance_name text,
    instance_version text, database_name text, database_owner text, database_sysdb boolean,
    backup_set_guid uuid, backup_type integer, backup_version integer, backup_set_name text,
    backup_set_description text, backup_set_index integer, backup_set_size_kb bigint, database_size_kb bigint,
    compression_level integer, encryption_type integer, storage integer, storage_options text,
    crossblade_enabled boolean, thread_count integer, operation_type integer, action_guid uuid,
    action_datetime timestamp, username text, utc_offset integer, policy_guid uuid, retry_settings bigint,
    include_logins boolean, extended_params text, script text)
RETURNS void LANGUAGE plpgsql AS
$$
DECLARE
    v_server_id integer;
    v_instance_id integer;
    v_database_id integer;
    v_backup_set_id integer;
    v_action_id integer;
    v_doc xml := repo_xml(extended_params);
BEGIN
    v_server_id := repo_upsert_server(server_name, server_os, server_num_cpus, utc_offset);
    v_instance_id := repo_upsert_instance(v_server_id, server_name, instance_name, instance_version, utc_offset);
    v_database_id := repo_upsert_database(v_instance_id, database_name, database_owner, database_sysdb);
    v_backup_set_id := repo_upsert_backup_set(backup_set_guid, v_database_id, backup_type, backup_set_name,
                                              backup_set_description, backup_set_index);

    INSERT INTO actions AS a (action_guid, database_id, backup_set_id, policy_guid, operation_type, backup_type, status,
                              queued_datetime, start_datetime, username, utc_offset, backup_version, backup_set_size_kb,
                              database_size_kb, compression_level, encryption_type, storage, storage_options,
                              crossblade_enabled, thread_count, retry_settings, include_logins, script)
    VALUES (action_guid, v_database_id, v_backup_set_id, repo_null_guid(policy_guid), operation_type, backup_type,
            CASE WHEN p_queued THEN 0 ELSE 1 END,
            CASE WHEN p_queued THEN action_datetime END, CASE WHEN p_queued THEN NULL ELSE action_datetime END,
            username, utc_offset, backup_version, backup_set_size_kb, database_size_kb, compression_level,
            encryption_type, storage, storage_options, coalesce(crossblade_enabled, false), thread_count,
            retry_settings, coalesce(include_logins, false), nullif(script, ''))
    ON CONFLICT ON CONSTRAINT actions_action_guid_key DO UPDATE
       SET database_id = EXCLUDED.database_id,
           backup_set_id = coalesce(EXCLUDED.backup_set_id, a.backup_set_id),
           policy_guid = coalesce(EXCLUDED.policy_guid, a.policy_guid),
           operation_type = EXCLUDED.operation_type,
           backup_type = EXCLUDED.backup_type,
           -- a start moves a pending operation to executing; it never reopens an ended one
           status = CASE WHEN NOT p_queued AND a.end_datetime IS NULL AND a.status = 0 THEN 1 ELSE a.status END,
           queued_datetime = coalesce(a.queued_datetime, EXCLUDED.queued_datetime),
           start_datetime = coalesce(EXCLUDED.start_datetime, a.start_datetime),
           username = coalesce(EXCLUDED.username, a.username),
           utc_offset = coalesce(EXCLUDED.utc_offset, a.utc_offset),
           backup_version = coalesce(EXCLUDED.backup_version, a.backup_version),
           backup_set_size_kb = coalesce(EXCLUDED.backup_set_size_kb, a.backup_set_size_kb),
           database_size_kb = coalesce(EXCLUDED.database_size_kb, a.database_size_kb),
           compression_level = coalesce(EXCLUDED.compression_level, a.compression_level),
           encryption_type = coalesce(EXCLUDED.encryption_type, a.encryption_type),
           storage = coalesce(EXCLUDED.storage, a.storage),
           storage_options = coalesce(EXCLUDED.storage_options, a.storage_options),
           crossblade_enabled = EXCLUDED.crossblade_enabled,
           thread_count = coalesce(EXCLUDED.thread_count, a.thread_count),
           retry_settings = coalesce(EXCLUDED.retry_settings, a.retry_settings),
           include_logins = EXCLUDED.include_logins,
           script = coalesce(EXCLUDED.script, a.script),
           last_update = now() AT TIME ZONE 'UTC'
    RETURNING a.action_id INTO v_action_id;

    IF v_doc IS NOT NULL AND xpath_exists('/s/file', v_doc) THEN
        DELETE FROM action_files WHERE action_id = v_action_id;
        INSERT INTO action_files (action_id, filename, file_index, mirrored)
        SELECT v_action_id, x.name, coalesce(x.idx, 0), repo_bool(x.mirrored)
          FROM XMLTABLE('/s/file' PASSING v_doc
                        COLUMNS name text PATH '@name', idx integer PATH '@index', mirrored text PATH '@mirrored') x
         WHERE coalesce(x.name, '') <> '';
    END IF;
    PERFORM repo_write_database_files(v_action_id, v_doc);
END
$$;

-- ===================================================================================
-- Status writer (Shared's StatusWriter)
-- ===================================================================================

CREATE OR REPLACE FUNCTION ms_AddQueueStatus(
    server_name text, server_os text, server_num_cpus integer, instance_name text, instance_version text,
    database_name text, database_owner text, database_sysdb boolean, backup_set_guid uuid, backup_type integer,
    backup_version integer, backup_set_name text, backup_set_description text, backup_set_index integer,
    backup_set_size_kb bigint, database_size_kb bigint, compression_level integer, encryption_type integer,
    storage integer, storage_options text, crossblade_enabled boolean, thread_count integer, operation_type integer,
    action_guid uuid, action_datetime timestamp, username text, utc_offset integer, policy_guid uuid,
    retry_settings bigint, include_logins boolean DEFAULT false)
RETURNS void LANGUAGE sql AS
$$
SELECT repo_write_operation(true, server_name, server_os, server_num_cpus, instance_name, instance_version,
    database_name, database_owner, database_sysdb, backup_set_guid, backup_type, backup_version, backup_set_name,
    backup_set_description, backup_set_index, backup_set_size_kb, database_size_kb, compression_level,
    encryption_type, storage, storage_options, crossblade_enabled, thread_count, operation_type, action_guid,
    action_datetime, username, utc_offset, policy_guid, retry_settings, include_logins, NULL, NULL);
$$;

CREATE OR REPLACE FUNCTION ms_AddStartStatus(
    server_name text, server_os text, server_num_cpus integer, instance_name text, instance_version text,
    database_name text, database_owner text, database_sysdb boolean, backup_set_guid uuid, backup_type integer,
    backup_version integer, backup_set_name text, backup_set_description text, backup_set_index integer,
    backup_set_size_kb bigint, database_size_kb bigint, compression_level integer, encryption_type integer,
    storage integer, storage_options text, crossblade_enabled boolean, thread_count integer, operation_type integer,
    action_guid uuid, action_datetime timestamp, username text, utc_offset integer, policy_guid uuid,
    retry_settings bigint, extended_params text DEFAULT NULL, script text DEFAULT NULL, include_logins boolean DEFAULT false)
RETURNS void LANGUAGE sql AS
$$
SELECT repo_write_operation(false, server_name, server_os, server_num_cpus, instance_name, instance_version,
    database_name, database_owner, database_sysdb, backup_set_guid, backup_type, backup_version, backup_set_name,
    backup_set_description, backup_set_index, backup_set_size_kb, database_size_kb, compression_level,
    encryption_type, storage, storage_options, crossblade_enabled, thread_count, operation_type, action_guid,
    action_datetime, username, utc_offset, policy_guid, retry_settings, include_logins, extended_params, script);
$$;

-- Sizes, threads and database files known only once the operation runs.
CREATE OR REPLACE FUNCTION ms_AddUpdateStatus(
    backup_set_guid uuid, backup_set_index integer, backup_set_size_kb bigint, database_size_kb bigint,
    thread_count integer, action_guid uuid, extended_params text DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS
$$
DECLARE
    v_action_id integer;
    v_database_id integer;
    v_backup_type integer;
BEGIN
    UPDATE actions a
       SET backup_set_size_kb = coalesce(ms_AddUpdateStatus.backup_set_size_kb, a.backup_set_size_kb),
           database_size_kb = coalesce(ms_AddUpdateStatus.database_size_kb, a.database_size_kb),
           thread_count = coalesce(ms_AddUpdateStatus.thread_count, a.thread_count),
           last_update = now() AT TIME ZONE 'UTC'
     WHERE a.action_guid = ms_AddUpdateStatus.action_guid
    RETURNING a.action_id, a.database_id, a.backup_type INTO v_action_id, v_database_id, v_backup_type;
    IF v_action_id IS NULL THEN
        RETURN;
    END IF;
    IF repo_null_guid(ms_AddUpdateStatus.backup_set_guid) IS NOT NULL THEN
        UPDATE actions a
           SET backup_set_id = repo_upsert_backup_set(ms_AddUpdateStatus.backup_set_guid, v_database_id, v_backup_type,
                                                      NULL, NULL, ms_AddUpdateStatus.backup_set_index)
         WHERE a.action_id = v_action_id;
    END IF;
    PERFORM repo_write_database_files(v_action_id, repo_xml(extended_params));
END
$$;

-- Progress of a running operation; ignored once the operation has ended.
CREATE OR REPLACE FUNCTION ms_UpdateActionProgress(action_guid uuid, action_status integer,
                                                   uncompressed_kb bigint, compressed_kb bigint)
RETURNS void LANGUAGE sql AS
$$
UPDATE actions a
   SET status = coalesce(ms_UpdateActionProgress.action_status, a.status),
       uncompressed_kb = coalesce(ms_UpdateActionProgress.uncompressed_kb, a.uncompressed_kb),
       compressed_kb = coalesce(ms_UpdateActionProgress.compressed_kb, a.compressed_kb),
       last_update = now() AT TIME ZONE 'UTC'
 WHERE a.action_guid = ms_UpdateActionProgress.action_guid
   AND a.end_datetime IS NULL;
$$;

CREATE OR REPLACE FUNCTION ms_EndAction(action_guid uuid, policy_guid uuid, action_status integer,
                                        uncompressed_kb bigint, compressed_kb bigint, end_datetime timestamp,
                                        result_text text)
RETURNS void LANGUAGE sql AS
$$
UPDATE actions a
   SET status = ms_EndAction.action_status,
       policy_guid = coalesce(repo_null_guid(ms_EndAction.policy_guid), a.policy_guid),
       uncompressed_kb = coalesce(ms_EndAction.uncompressed_kb, a.uncompressed_kb),
       compressed_kb = coalesce(ms_EndAction.compressed_kb, a.compressed_kb),
       end_datetime = coalesce(ms_EndAction.end_datetime, now() AT TIME ZONE 'UTC'),
       start_datetime = coalesce(a.start_datetime, a.queued_datetime, ms_EndAction.end_datetime),
       result_text = nullif(ms_EndAction.result_text, ''),
       notified_time = NULL,
       last_update = now() AT TIME ZONE 'UTC'
 WHERE a.action_guid = ms_EndAction.action_guid;
$$;

-- Archive files deleted by an agent (the "deleted old files" option).
CREATE OR REPLACE FUNCTION ms_AddDeleteBackupArchiveStatus(extended_params text)
RETURNS void LANGUAGE sql AS
$$
UPDATE action_files f
   SET deleted_date = coalesce(repo_xml_time(x.deleted_at), now() AT TIME ZONE 'UTC')
  FROM XMLTABLE('/s/deleted' PASSING repo_xml(extended_params)
                COLUMNS name text PATH '@name', deleted_at text PATH '@date') x
 WHERE lower(f.filename) = lower(x.name)
   AND f.deleted_date IS NULL;
$$;

-- msdb history of a backup set (LSNs, dates), matched by backup set GUID.
CREATE OR REPLACE FUNCTION ms_InsertBackupSetHistory(
    backup_set_guid uuid, backupset_name text, backupset_description text, user_name text,
    software_major_version integer, software_minor_version integer, utc_offset integer,
    first_lsn numeric, last_lsn numeric, checkpoint_lsn numeric, database_backup_lsn numeric,
    backup_start_date timestamp, backup_finish_date timestamp, type text, storage_identifier text)
RETURNS void LANGUAGE plpgsql AS
$$
BEGIN
    IF repo_null_guid(backup_set_guid) IS NULL THEN
        RETURN;
    END IF;
    PERFORM repo_upsert_backup_set(backup_set_guid, NULL, NULL, backupset_name, backupset_description, NULL);
    UPDATE backup_sets b
       SET user_name = ms_InsertBackupSetHistory.user_name,
           software_major_version = ms_InsertBackupSetHistory.software_major_version,
           software_minor_version = ms_InsertBackupSetHistory.software_minor_version,
           utc_offset = ms_InsertBackupSetHistory.utc_offset,
           first_lsn = ms_InsertBackupSetHistory.first_lsn,
           last_lsn = ms_InsertBackupSetHistory.last_lsn,
           checkpoint_lsn = ms_InsertBackupSetHistory.checkpoint_lsn,
           database_backup_lsn = ms_InsertBackupSetHistory.database_backup_lsn,
           backup_start_date = ms_InsertBackupSetHistory.backup_start_date,
           backup_finish_date = ms_InsertBackupSetHistory.backup_finish_date,
           type = btrim(ms_InsertBackupSetHistory.type),
           storage_identifier = ms_InsertBackupSetHistory.storage_identifier
     WHERE b.backup_set_guid = ms_InsertBackupSetHistory.backup_set_guid;
END
$$;

-- The databases on each instance of a host, as the agent lists them. Databases and instances
-- missing from the list are kept (their history stays) and flagged not present.
CREATE OR REPLACE FUNCTION ms_AddInstanceDatabaseListStatus(server_name text, server_utc_offset integer,
                                                            extended_params text)
RETURNS void LANGUAGE plpgsql AS
$$
DECLARE
    v_doc xml := repo_xml(extended_params);
    v_server_id integer;
    v_instance_id integer;
    v_instances integer[] := '{}';
    v_databases integer[];
    inst record;
BEGIN
    v_server_id := repo_upsert_server(server_name, NULL, NULL, server_utc_offset);
    IF v_doc IS NULL THEN
        RETURN;
    END IF;
    FOR inst IN
        SELECT coalesce(x.name, '') AS name
          FROM XMLTABLE('/s/instance' PASSING v_doc COLUMNS name text PATH '@name') x
    LOOP
        v_instance_id := repo_upsert_instance(v_server_id, ms_AddInstanceDatabaseListStatus.server_name, inst.name,
                                              NULL, server_utc_offset);
        UPDATE instances SET present = true WHERE instance_id = v_instance_id;
        v_instances := v_instances || v_instance_id;

        SELECT coalesce(array_agg(repo_upsert_database(v_instance_id, d.name, NULL, NULL)), '{}')
          INTO v_databases
          FROM XMLTABLE('/s/instance/database' PASSING v_doc
                        COLUMNS instance_name text PATH '../@name', name text PATH '@name') d
         WHERE coalesce(d.instance_name, '') = inst.name
           AND coalesce(d.name, '') <> '';
        UPDATE databases SET present = false
         WHERE instance_id = v_instance_id AND present AND NOT (database_id = ANY (v_databases));
    END LOOP;
    UPDATE instances SET present = false
     WHERE server_id = v_server_id AND present AND NOT (instance_id = ANY (v_instances));
END
$$;

-- ===================================================================================
-- Licences (management service: LicenseRepository)
-- ===================================================================================

CREATE OR REPLACE FUNCTION ms_GetLicense(server_instance text, OUT license_key text)
LANGUAGE sql STABLE AS
$$
SELECT (SELECT l.license_key FROM licenses l WHERE lower(l.server_instance) = lower(ms_GetLicense.server_instance));
$$;

CREATE OR REPLACE FUNCTION ms_AddLicense(server_instance text, license_key text)
RETURNS void LANGUAGE sql AS
$$
INSERT INTO licenses AS l (server_instance, license_key) VALUES (ms_AddLicense.server_instance, ms_AddLicense.license_key)
ON CONFLICT (lower(server_instance)) DO UPDATE
   SET server_instance = EXCLUDED.server_instance, license_key = EXCLUDED.license_key, updated = EXCLUDED.updated;
$$;

CREATE OR REPLACE FUNCTION ms_RemoveLicense(server_instance text)
RETURNS void LANGUAGE sql AS
$$
DELETE FROM licenses l WHERE lower(l.server_instance) = lower(ms_RemoveLicense.server_instance);
$$;

-- ===================================================================================
-- Shared data (Shared's RepositoryRegistry; the console's SharedDataHelper uses the ss_XxxSharedData names)
-- ===================================================================================

CREATE OR REPLACE FUNCTION ss_get_shared_data(name text)
RETURNS TABLE (value text, datetime timestamp) LANGUAGE sql STABLE AS
$$
SELECT d.value, d.datetime FROM shared_data d WHERE d.name = ss_get_shared_data.name;
$$;

CREATE OR REPLACE FUNCTION ss_set_shared_data(name text, value text)
RETURNS void LANGUAGE sql AS
$$
INSERT INTO shared_data AS d (name, value, datetime)
VALUES (ss_set_shared_data.name, ss_set_shared_data.value, now() AT TIME ZONE 'UTC')
ON CONFLICT (name) DO UPDATE SET value = EXCLUDED.value, datetime = EXCLUDED.datetime;
$$;

CREATE OR REPLACE FUNCTION ss_delete_shared_data(name text)
RETURNS void LANGUAGE sql AS
$$
DELETE FROM shared_data d WHERE d.name = ss_delete_shared_data.name;
$$;

CREATE OR REPLACE FUNCTION ss_GetSharedData(name text)
RETURNS TABLE (value text, datetime timestamp) LANGUAGE sql STABLE AS
$$ SELECT * FROM ss_get_shared_data(ss_GetSharedData.name); $$;

CREATE OR REPLACE FUNCTION ss_SetSharedData(name text, value text)
RETURNS void LANGUAGE sql AS
$$ SELECT ss_set_shared_data(ss_SetSharedData.name, ss_SetSharedData.value); $$;

CREATE OR REPLACE FUNCTION ss_DeleteSharedData(name text)
RETURNS void LANGUAGE sql AS
$$ SELECT ss_delete_shared_data(ss_DeleteSharedData.name); $$;

-- ===================================================================================
-- Repository version (SharedConstants.Query_RepositoryVersion, SharedResources.Tsql_GetRepositoryVersion)
-- ===================================================================================

CREATE OR REPLACE FUNCTION sp_RepositoryVersion()
RETURNS text LANGUAGE sql STABLE AS
$$ SELECT version FROM repository_version WHERE id = 1; $$;

-- ===================================================================================
-- Policy operation schedule (Shared's PolicySchedule)
-- ===================================================================================

CREATE OR REPLACE FUNCTION mc_save_policy_operation_schedule(
    policy_id integer, operation_id integer, occurrence_type integer, every integer, days_of_week integer,
    use_same_day_per_month boolean, day_of_month integer, monthly_occurrence_ordinal integer,
    monthly_occurrence_ordinal_type integer, once_per_day boolean, start_time timestamp, end_time timestamp,
    times_per_day integer, times_per_day_timeframe integer, has_end_date boolean,
    active_start_date timestamp, active_end_date timestamp)
RETURNS void LANGUAGE sql AS
$$
INSERT INTO policy_operation_schedules AS s (policy_id, operation_id, occurrence_type, every, days_of_week,
    use_same_day_per_month, day_of_month, monthly_occurrence_ordinal, monthly_occurrence_ordinal_type, once_per_day,
    start_time, end_time, times_per_day, times_per_day_timeframe, has_end_date, active_start_date, active_end_date)
VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17)
ON CONFLICT ON CONSTRAINT policy_operation_schedules_pkey DO UPDATE
   SET occurrence_type = EXCLUDED.occurrence_type, every = EXCLUDED.every, days_of_week = EXCLUDED.days_of_week,
       use_same_day_per_month = EXCLUDED.use_same_day_per_month, day_of_month = EXCLUDED.day_of_month,
       monthly_occurrence_ordinal = EXCLUDED.monthly_occurrence_ordinal,
       monthly_occurrence_ordinal_type = EXCLUDED.monthly_occurrence_ordinal_type,
       once_per_day = EXCLUDED.once_per_day, start_time = EXCLUDED.start_time, end_time = EXCLUDED.end_time,
       times_per_day = EXCLUDED.times_per_day, times_per_day_timeframe = EXCLUDED.times_per_day_timeframe,
       has_end_date = EXCLUDED.has_end_date, active_start_date = EXCLUDED.active_start_date,
       active_end_date = EXCLUDED.active_end_date;
$$;

CREATE OR REPLACE FUNCTION mc_get_policy_operation_schedule(policy_id integer, operation_id integer)
RETURNS TABLE (occurrence_type integer, every integer, days_of_week integer, use_same_day_per_month boolean,
               day_of_month integer, monthly_occurrence_ordinal integer, monthly_occurrence_ordinal_type integer,
               once_per_day boolean, start_time timestamp, end_time timestamp, times_per_day integer,
               times_per_day_timeframe integer, has_end_date boolean, active_start_date timestamp,
               active_end_date timestamp)
LANGUAGE sql STABLE AS
$$
SELECT s.occurrence_type, s.every, s.days_of_week, s.use_same_day_per_month, s.day_of_month,
       s.monthly_occurrence_ordinal, s.monthly_occurrence_ordinal_type, s.once_per_day, s.start_time, s.end_time,
       s.times_per_day, s.times_per_day_timeframe, s.has_end_date, s.active_start_date, s.active_end_date
  FROM policy_operation_schedules s
 WHERE s.policy_id = $1 AND s.operation_id = $2;
$$;

-- ===================================================================================
-- Policy monitoring (management service: Notifications.PolicyEnumerator)
-- ===================================================================================

-- All policies: policy_type is PolicyType (0 ad hoc, 1 backup, 2 log shipping, 3 restore).
CREATE OR REPLACE FUNCTION ms_EnumPolicies()
RETURNS TABLE (policy_guid uuid, policy_id integer, name text, enabled boolean, notify boolean, policy_type integer)
LANGUAGE sql STABLE AS
$$
SELECT p.policy_guid, p.policy_id, p.name, p.enabled, p.notify_enabled, p.type FROM policies p ORDER BY p.policy_id;
$$;

-- Alert recipients of every policy.
CREATE OR REPLACE FUNCTION ms_EnumPolicyEmailAddresses()
RETURNS TABLE (policy_guid uuid, email_address text)
LANGUAGE sql STABLE AS
$$
SELECT p.policy_guid, e.email_address
  FROM policy_email_addresses e JOIN policies p ON p.policy_id = e.policy_id
 ORDER BY p.policy_id, e.email_address_id;
$$;

-- One row per enabled policy, member database and scheduled operation, with the times of the
-- latest runs: last_pending (started or queued, not ended), last_success, last_failure and
-- last_filename of this policy's runs; other_success/other_filename of runs of the same kind
-- outside this policy. stat_id is the latest recorded miss of the row (NULL when none).
CREATE OR REPLACE FUNCTION ms_EnumPolicyMissedCandidates()
RETURNS TABLE (policy_guid uuid, policy_type integer, stat_id integer, stat_type integer, database_id integer,
               grace_period bigint, occurrence_type integer, every integer, days_of_week integer,
               use_same_day_per_month boolean, day_of_month integer, monthly_occurrence_ordinal integer,
               monthly_occurrence_ordinal_type integer, once_per_day boolean, start_time timestamp,
               end_time timestamp, times_per_day integer, times_per_day_timeframe integer, has_end_date boolean,
               active_start_date timestamp, active_end_date timestamp, utc_offset integer,
               last_pending timestamp, last_success timestamp, other_success timestamp, last_failure timestamp,
               last_filename text, other_filename text)
LANGUAGE sql STABLE AS
$$
SELECT p.policy_guid, p.type, m.miss_id, st.stat_type, pd.database_id, po.grace_period,
       s.occurrence_type, s.every, s.days_of_week, s.use_same_day_per_month, s.day_of_month,
       s.monthly_occurrence_ordinal, s.monthly_occurrence_ordinal_type, s.once_per_day, s.start_time, s.end_time,
       s.times_per_day, s.times_per_day_timeframe, s.has_end_date, s.active_start_date, s.active_end_date,
       coalesce(i.utc_offset, sv.utc_offset),
       mine.last_pending, mine.last_success, other.last_success, mine.last_failure,
       mine.last_filename, other.last_filename
  FROM policies p
  JOIN policy_databases pd ON pd.policy_id = p.policy_id
  JOIN databases d ON d.database_id = pd.database_id
  JOIN instances i ON i.instance_id = d.instance_id
  JOIN servers sv ON sv.server_id = i.server_id
  JOIN policy_operations po ON po.policy_id = p.policy_id
  JOIN policy_operation_schedules s ON s.policy_id = po.policy_id AND s.operation_id = po.operation_id
 CROSS JOIN LATERAL (SELECT repo_stat_type(repo_policy_operation_type(p.type), po.operation_type) AS stat_type) st
  LEFT JOIN LATERAL (
        SELECT max(coalesce(a.start_datetime, a.queued_datetime)) FILTER (WHERE a.end_datetime IS NULL) AS last_pending,
               max(a.end_datetime) FILTER (WHERE a.end_datetime IS NOT NULL AND repo_is_success(a.status)) AS last_success,
               max(a.end_datetime) FILTER (WHERE a.end_datetime IS NOT NULL AND repo_is_failure(a.status)) AS last_failure,
               (SELECT f.filename FROM actions a2 JOIN action_files f ON f.action_id = a2.action_id
                 WHERE a2.database_id = pd.database_id AND a2.policy_guid = p.policy_guid
                   AND repo_stat_type(a2.operation_type, a2.backup_type) = st.stat_type
                   AND a2.end_datetime IS NOT NULL AND repo_is_success(a2.status) AND NOT f.mirrored
                 ORDER BY a2.end_datetime DESC, f.file_index LIMIT 1) AS last_filename
          FROM actions a
         WHERE a.database_id = pd.database_id AND a.policy_guid = p.policy_guid
           AND repo_stat_type(a.operation_type, a.backup_type) = st.stat_type) mine ON true
  LEFT JOIN LATERAL (
        SELECT a.end_datetime AS last_success,
               (SELECT f.filename FROM action_files f WHERE f.action_id = a.action_id AND NOT f.mirrored
                 ORDER BY f.file_index LIMIT 1) AS last_filename
          FROM actions a
         WHERE a.database_id = pd.database_id AND a.policy_guid IS DISTINCT FROM p.policy_guid
           AND repo_stat_type(a.operation_type, a.backup_type) = st.stat_type
           AND a.end_datetime IS NOT NULL AND repo_is_success(a.status)
         ORDER BY a.end_datetime DESC LIMIT 1) other ON true
  LEFT JOIN LATERAL (
        SELECT max(pm.miss_id) AS miss_id FROM policy_misses pm
         WHERE pm.policy_guid = p.policy_guid AND pm.database_id = pd.database_id AND pm.stat_type = st.stat_type) m ON true
 WHERE p.enabled
 ORDER BY p.policy_id, pd.database_id, st.stat_type;
$$;

-- Records missed runs: <s><miss policy_guid="" database_id="" stat_type="" status="" time=""/>...</s>,
-- status being the OperationStatusCode to report (the missed-run code); a miss already recorded
-- for the same policy, database, statistic type and time is left as it is.
CREATE OR REPLACE FUNCTION ms_MergePolicyMisses(extended_params text)
RETURNS void LANGUAGE sql AS
$$
INSERT INTO policy_misses (policy_guid, database_id, stat_type, status, scheduled_time)
SELECT x.policy_guid, x.database_id, x.stat_type, x.status, repo_xml_time(x.scheduled)
  FROM XMLTABLE('/s/miss' PASSING repo_xml(extended_params)
                COLUMNS policy_guid uuid PATH '@policy_guid', database_id integer PATH '@database_id',
                        stat_type integer PATH '@stat_type', status integer PATH '@status',
                        scheduled text PATH '@time') x
 WHERE EXISTS (SELECT 1 FROM databases d WHERE d.database_id = x.database_id)
ON CONFLICT (policy_guid, database_id, stat_type, scheduled_time) DO NOTHING;
$$;

-- Ended policy runs and recorded misses not reported before, for policies with notification on:
-- a run whose status is one the policy alerts on (policy_alert_statuses; notify_limit NULL = only
-- when the status differs from the previous one of the same database and statistic type, 1 =
-- every time), and every missed run (the console offers no status for it; the registry's
-- DisableAlertsForMissed stops the service recording misses). result_text is the run's message.
-- Every ended run and miss seen is marked, so each is reported once.
DROP FUNCTION IF EXISTS ms_EnumNotifiableStatus();
CREATE FUNCTION ms_EnumNotifiableStatus()
RETURNS TABLE (policy_guid uuid, instance_name text, database_name text, database_id integer, stat_type integer,
               last_status integer, last_status_time timestamp, utc_offset integer, action_id integer, result_text text)
LANGUAGE plpgsql AS
$$
DECLARE
    v_now timestamp := now() AT TIME ZONE 'UTC';
BEGIN
    RETURN QUERY
    WITH events AS (
        SELECT a.policy_guid AS pg, a.database_id AS db, repo_stat_type(a.operation_type, a.backup_type) AS st,
               a.status AS code, a.end_datetime AS at, a.utc_offset AS off, a.action_id AS aid, NULL::integer AS mid,
               a.notified_time IS NULL AS fresh, a.result_text AS msg
          FROM actions a
         WHERE a.policy_guid IS NOT NULL AND a.end_datetime IS NOT NULL
        UNION ALL
        SELECT pm.policy_guid, pm.database_id, pm.stat_type, pm.status, pm.scheduled_time, NULL, NULL, pm.miss_id,
               pm.notified_time IS NULL, 'The scheduled run did not start.'
          FROM policy_misses pm
    ), ordered AS (
        SELECT e.*, lag(e.code) OVER (PARTITION BY e.pg, e.db, e.st ORDER BY e.at, e.aid, e.mid) AS previous
          FROM events e
    ), marked_actions AS (
        UPDATE actions a SET notified_time = v_now
         WHERE a.notified_time IS NULL AND a.end_datetime IS NOT NULL
    ), marked_misses AS (
        UPDATE policy_misses pm SET notified_time = v_now WHERE pm.notified_time IS NULL
    )
    SELECT o.pg, repo_sql_server_name(sv.name, i.name), d.name, o.db, o.st,
           o.code, o.at, coalesce(o.off, i.utc_offset, sv.utc_offset, 0), o.aid, o.msg
      FROM ordered o
      JOIN policies p ON p.policy_guid = o.pg AND p.notify_enabled
      LEFT JOIN policy_alert_statuses pas ON pas.policy_guid = o.pg AND pas.status = o.code
      JOIN databases d ON d.database_id = o.db
      JOIN instances i ON i.instance_id = d.instance_id
      JOIN servers sv ON sv.server_id = i.server_id
     WHERE o.fresh
       AND (o.mid IS NOT NULL OR pas.status IS NOT NULL AND (pas.notify_limit = 1 OR o.previous IS DISTINCT FROM o.code))
     ORDER BY o.at;
END
$$;

-- ===================================================================================
-- Licence refresh and grooming (management service: Licensing.RefreshScheduler, Callbacks.GroomingScheduler)
-- ===================================================================================

-- Every licence the repository holds.
CREATE OR REPLACE FUNCTION ms_EnumLicenses()
RETURNS TABLE (server_instance text, license_key text)
LANGUAGE sql STABLE AS
$$
SELECT l.server_instance, l.license_key FROM licenses l ORDER BY lower(l.server_instance);
$$;

-- Deletes up to max_count of the oldest operations that ended more than retain_days days ago
-- (with their files), then the backup sets finished before that which no operation refers to and
-- the misses scheduled before that; returns the number of operations deleted.
CREATE OR REPLACE FUNCTION ms_GroomRepository(retain_days integer, max_count integer)
RETURNS integer LANGUAGE plpgsql AS
$$
DECLARE
    v_cutoff timestamp := (now() AT TIME ZONE 'UTC') - make_interval(days => retain_days);
    v_count integer;
BEGIN
    WITH old AS (
        SELECT a.action_id FROM actions a WHERE a.end_datetime < v_cutoff ORDER BY a.end_datetime LIMIT max_count
    ), gone AS (
        DELETE FROM actions a USING old WHERE a.action_id = old.action_id RETURNING a.action_id
    )
    SELECT count(*) INTO v_count FROM gone;

    DELETE FROM backup_sets b
     WHERE b.backup_finish_date < v_cutoff
       AND NOT EXISTS (SELECT 1 FROM actions a WHERE a.backup_set_id = b.backup_set_id);
    DELETE FROM policy_misses pm WHERE pm.scheduled_time < v_cutoff;
    RETURN v_count;
END
$$;

-- ===================================================================================
-- Management commands (ManagementCommands): status list and details, restorable instances, databases and
-- backup sets, archive import. They read the tables the status writer fills.
-- ===================================================================================

-- One row per operation as the status grid reads it (ServerStatusItem.FromRepository), with
-- the keys the filters need. Instance is the SQL Server name (HOST or HOST\INST); Deleted is
-- true once every archive file of the operation has been deleted; Progress is the percentage
-- of the backup size processed so far.
CREATE OR REPLACE FUNCTION repo_status_rows()
RETURNS TABLE ("ActionID" integer, "DatabaseID" integer, "BackupsetID" integer, "DatabaseSizeKb" bigint,
               "BackupSizeKb" bigint, "CompressedKb" bigint, "UncompressedKb" bigint, "Progress" integer,
               "StartTime" timestamp, "EndTime" timestamp, "Server" text, "Instance" text, "Database" text,
               "Description" text, "CrossbladeEnabled" boolean, "Storage" integer, "OperationType" integer,
               "BackupType" integer, "Encryption" integer, "Compression" integer, "StorageOptions" text,
               "ThreadCount" sys.tinyint, "StatusCode" integer, "Deleted" boolean,
               instance_id integer, policy_guid uuid)
LANGUAGE sql STABLE AS
$$
SELECT a.action_id, a.database_id, a.backup_set_id, a.database_size_kb, a.backup_set_size_kb,
       a.compressed_kb, a.uncompressed_kb,
       CASE WHEN coalesce(a.backup_set_size_kb, 0) > 0
            THEN least(100, greatest(0, a.uncompressed_kb * 100 / a.backup_set_size_kb))::integer ELSE 0 END,
       coalesce(a.start_datetime, a.queued_datetime), a.end_datetime,
       sv.name, repo_sql_server_name(sv.name, i.name), d.name,
       coalesce(b.backup_set_description, ''), a.crossblade_enabled, coalesce(a.storage, 0), a.operation_type,
       a.backup_type, coalesce(a.encryption_type, 0), coalesce(a.compression_level, 0),
       coalesce(a.storage_options, ''), a.thread_count, a.status,
       EXISTS (SELECT 1 FROM action_files f WHERE f.action_id = a.action_id)
         AND NOT EXISTS (SELECT 1 FROM action_files f WHERE f.action_id = a.action_id AND f.deleted_date IS NULL),
       i.instance_id, a.policy_guid
  FROM actions a
  JOIN databases d ON d.database_id = a.database_id
  JOIN instances i ON i.instance_id = d.instance_id
  JOIN servers sv ON sv.server_id = i.server_id
  LEFT JOIN backup_sets b ON b.backup_set_id = a.backup_set_id;
$$;

-- "3,7,12" (or "12,15," with a trailing comma) -> {3,7,12}; blanks are skipped.
CREATE OR REPLACE FUNCTION repo_id_list(ids text) RETURNS integer[]
LANGUAGE sql IMMUTABLE AS
$$ SELECT coalesce(array_agg(btrim(x)::integer), '{}') FROM unnest(string_to_array(coalesce($1, ''), ',')) x
   WHERE btrim(x) <> '' $$;

-- Whether a status row passes the flags of the console's status filter (ServerStatusFilter).
-- A row whose archives are all deleted is shown by showDeleted alone; other rows by the flag
-- of their status, of their operation type and of their backup type. Operation types without
-- a flag of their own (object restore, erase, archive) and backup type Unknown always pass;
-- showHydrate has no operation type of its own in the repository.
CREATE OR REPLACE FUNCTION repo_status_filter(status integer, deleted boolean, operation_type integer, backup_type integer,
    showQueued boolean, showProcessing boolean, showCompleted boolean, showError boolean, showCanceled boolean,
    showBackup boolean, showRestore boolean, showVerify boolean, showInstantRestore boolean,
    showSkipped boolean, showSuccessWarning boolean, showDeleted boolean,
    showFullBackup boolean, showDiffBackup boolean, showLogBackup boolean, showFileBackup boolean)
RETURNS boolean LANGUAGE sql IMMUTABLE AS
$$
SELECT CASE WHEN deleted THEN coalesce(showDeleted, false)
            ELSE CASE WHEN status = 0 THEN showQueued
                      WHEN status IN (1, 7) THEN showProcessing
                      WHEN status = 2 THEN showCompleted
                      WHEN status = 4 THEN showCanceled
                      WHEN status = 5 THEN showSkipped
                      WHEN status = 6 THEN showSuccessWarning
                      ELSE showError END END
   AND CASE operation_type WHEN 1 THEN showBackup WHEN 2 THEN showRestore WHEN 3 THEN showVerify
                           WHEN 4 THEN showInstantRestore ELSE true END
   AND CASE backup_type WHEN 1 THEN showFullBackup WHEN 2 THEN showDiffBackup WHEN 3 THEN showLogBackup
                        WHEN 4 THEN showFileBackup ELSE true END
$$;

-- Operations of today in the console's time zone (utcOffset hours from UTC): started, queued
-- or ended today, and those still pending; newest first, at most maxCount (0 or less: all).
CREATE OR REPLACE FUNCTION mc_GetServerStatusToday(maxCount integer, utcOffset integer)
RETURNS TABLE ("ActionID" integer, "DatabaseID" integer, "BackupsetID" integer, "DatabaseSizeKb" bigint,
               "BackupSizeKb" bigint, "CompressedKb" bigint, "UncompressedKb" bigint, "Progress" integer,
               "StartTime" timestamp, "EndTime" timestamp, "Server" text, "Instance" text, "Database" text,
               "Description" text, "CrossbladeEnabled" boolean, "Storage" integer, "OperationType" integer,
               "BackupType" integer, "Encryption" integer, "Compression" integer, "StorageOptions" text,
               "ThreadCount" sys.tinyint, "StatusCode" integer, "Deleted" boolean)
LANGUAGE sql STABLE AS
$$
SELECT r."ActionID", r."DatabaseID", r."BackupsetID", r."DatabaseSizeKb", r."BackupSizeKb", r."CompressedKb",
       r."UncompressedKb", r."Progress", r."StartTime", r."EndTime", r."Server", r."Instance", r."Database",
       r."Description", r."CrossbladeEnabled", r."Storage", r."OperationType", r."BackupType", r."Encryption",
       r."Compression", r."StorageOptions", r."ThreadCount", r."StatusCode", r."Deleted"
  FROM repo_status_rows() r
  CROSS JOIN (SELECT make_interval(hours => coalesce($2, 0)) AS shift) z
 WHERE r."EndTime" IS NULL
    OR (greatest(r."StartTime", r."EndTime") + z.shift)::date = ((now() AT TIME ZONE 'UTC') + z.shift)::date
 ORDER BY r."StartTime" DESC NULLS LAST, r."ActionID" DESC
 LIMIT CASE WHEN $1 > 0 THEN $1 END;
$$;

-- Filtered status rows of a scope (kind 'D': database ids, 'I': instance ids, 'P': policy id),
-- started (or queued) between from and to (UTC); newest first, at most maxCount.
CREATE OR REPLACE FUNCTION repo_server_status(kind char, ids integer[], maxCount integer,
    showQueued boolean, showProcessing boolean, showCompleted boolean, showError boolean, showCanceled boolean,
    showBackup boolean, showRestore boolean, showVerify boolean, showInstantRestore boolean,
    showSkipped boolean, showSuccessWarning boolean, showDeleted boolean,
    showFullBackup boolean, showDiffBackup boolean, showLogBackup boolean, showFileBackup boolean,
    "from" timestamp, "to" timestamp)
RETURNS TABLE ("ActionID" integer, "DatabaseID" integer, "BackupsetID" integer, "DatabaseSizeKb" bigint,
               "BackupSizeKb" bigint, "CompressedKb" bigint, "UncompressedKb" bigint, "Progress" integer,
               "StartTime" timestamp, "EndTime" timestamp, "Server" text, "Instance" text, "Database" text,
               "Description" text, "CrossbladeEnabled" boolean, "Storage" integer, "OperationType" integer,
               "BackupType" integer, "Encryption" integer, "Compression" integer, "StorageOptions" text,
               "ThreadCount" sys.tinyint, "StatusCode" integer, "Deleted" boolean)
LANGUAGE sql STABLE AS
$$
SELECT r."ActionID", r."DatabaseID", r."BackupsetID", r."DatabaseSizeKb", r."BackupSizeKb", r."CompressedKb",
       r."UncompressedKb", r."Progress", r."StartTime", r."EndTime", r."Server", r."Instance", r."Database",
       r."Description", r."CrossbladeEnabled", r."Storage", r."OperationType", r."BackupType", r."Encryption",
       r."Compression", r."StorageOptions", r."ThreadCount", r."StatusCode", r."Deleted"
  FROM repo_status_rows() r
 WHERE CASE $1 WHEN 'D' THEN r."DatabaseID" = ANY ($2)
               WHEN 'I' THEN r.instance_id = ANY ($2)
               ELSE r.policy_guid IN (SELECT p.policy_guid FROM policies p WHERE p.policy_id = ANY ($2)) END
   AND r."StartTime" BETWEEN $20 AND $21
   AND repo_status_filter(r."StatusCode", r."Deleted", r."OperationType", r."BackupType",
                          $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19)
 ORDER BY r."StartTime" DESC, r."ActionID" DESC
 LIMIT CASE WHEN $3 > 0 THEN $3 END;
$$;

-- Status rows of the databases whose ids are listed in ids ("3,7,12").
CREATE OR REPLACE FUNCTION mc_GetServerStatusDatabase(maxCount integer,
    showQueued boolean, showProcessing boolean, showCompleted boolean, showError boolean, showCanceled boolean,
    showBackup boolean, showRestore boolean, showVerify boolean, showInstantRestore boolean, showHydrate boolean,
    showSkipped boolean, showSuccessWarning boolean, showDeleted boolean,
    showFullBackup boolean, showDiffBackup boolean, showLogBackup boolean, showFileBackup boolean,
    "from" timestamp, "to" timestamp, ids text)
RETURNS TABLE ("ActionID" integer, "DatabaseID" integer, "BackupsetID" integer, "DatabaseSizeKb" bigint,
               "BackupSizeKb" bigint, "CompressedKb" bigint, "UncompressedKb" bigint, "Progress" integer,
               "StartTime" timestamp, "EndTime" timestamp, "Server" text, "Instance" text, "Database" text,
               "Description" text, "CrossbladeEnabled" boolean, "Storage" integer, "OperationType" integer,
               "BackupType" integer, "Encryption" integer, "Compression" integer, "StorageOptions" text,
               "ThreadCount" sys.tinyint, "StatusCode" integer, "Deleted" boolean)
LANGUAGE sql STABLE AS
$$
SELECT * FROM repo_server_status('D', repo_id_list($21), $1, $2, $3, $4, $5, $6, $7, $8, $9, $10,
                                 $12, $13, $14, $15, $16, $17, $18, $19, $20);
$$;

-- Status rows of the databases on the instances whose ids are listed in ids.
CREATE OR REPLACE FUNCTION mc_GetServerStatusInstance(maxCount integer,
    showQueued boolean, showProcessing boolean, showCompleted boolean, showError boolean, showCanceled boolean,
    showBackup boolean, showRestore boolean, showVerify boolean, showInstantRestore boolean, showHydrate boolean,
    showSkipped boolean, showSuccessWarning boolean, showDeleted boolean,
    showFullBackup boolean, showDiffBackup boolean, showLogBackup boolean, showFileBackup boolean,
    "from" timestamp, "to" timestamp, ids text)
RETURNS TABLE ("ActionID" integer, "DatabaseID" integer, "BackupsetID" integer, "DatabaseSizeKb" bigint,
               "BackupSizeKb" bigint, "CompressedKb" bigint, "UncompressedKb" bigint, "Progress" integer,
               "StartTime" timestamp, "EndTime" timestamp, "Server" text, "Instance" text, "Database" text,
               "Description" text, "CrossbladeEnabled" boolean, "Storage" integer, "OperationType" integer,
               "BackupType" integer, "Encryption" integer, "Compression" integer, "StorageOptions" text,
               "ThreadCount" sys.tinyint, "StatusCode" integer, "Deleted" boolean)
LANGUAGE sql STABLE AS
$$
SELECT * FROM repo_server_status('I', repo_id_list($21), $1, $2, $3, $4, $5, $6, $7, $8, $9, $10,
                                 $12, $13, $14, $15, $16, $17, $18, $19, $20);
$$;

-- Status rows of the runs of one policy, identified by its policy_id.
CREATE OR REPLACE FUNCTION mc_GetServerStatusPolicy(maxCount integer,
    showQueued boolean, showProcessing boolean, showCompleted boolean, showError boolean, showCanceled boolean,
    showBackup boolean, showRestore boolean, showVerify boolean, showInstantRestore boolean, showHydrate boolean,
    showSkipped boolean, showSuccessWarning boolean, showDeleted boolean,
    showFullBackup boolean, showDiffBackup boolean, showLogBackup boolean, showFileBackup boolean,
    "from" timestamp, "to" timestamp, policy_uid integer)
RETURNS TABLE ("ActionID" integer, "DatabaseID" integer, "BackupsetID" integer, "DatabaseSizeKb" bigint,
               "BackupSizeKb" bigint, "CompressedKb" bigint, "UncompressedKb" bigint, "Progress" integer,
               "StartTime" timestamp, "EndTime" timestamp, "Server" text, "Instance" text, "Database" text,
               "Description" text, "CrossbladeEnabled" boolean, "Storage" integer, "OperationType" integer,
               "BackupType" integer, "Encryption" integer, "Compression" integer, "StorageOptions" text,
               "ThreadCount" sys.tinyint, "StatusCode" integer, "Deleted" boolean)
LANGUAGE sql STABLE AS
$$
SELECT * FROM repo_server_status('P', ARRAY[$21], $1, $2, $3, $4, $5, $6, $7, $8, $9, $10,
                                 $12, $13, $14, $15, $16, $17, $18, $19, $20);
$$;

-- Archive files of an operation (ServerStatusDetailItem.RefreshDetails): the main file and its
-- stripes in order, then the mirrors.
CREATE OR REPLACE FUNCTION mc_GetOperationArchives(action_id integer)
RETURNS TABLE (filename text) LANGUAGE sql STABLE AS
$$
SELECT f.filename FROM action_files f
 WHERE f.action_id = $1
 ORDER BY f.mirrored, f.file_index, f.file_id;
$$;

-- Name, description and storage options of an operation's backup set ('' when unknown).
CREATE OR REPLACE FUNCTION mc_GetOperationBackupsetInfo(action_id integer)
RETURNS TABLE (backup_set_name text, backup_set_description text, storage_options text) LANGUAGE sql STABLE AS
$$
SELECT coalesce(b.backup_set_name, ''), coalesce(b.backup_set_description, ''), coalesce(a.storage_options, '')
  FROM actions a LEFT JOIN backup_sets b ON b.backup_set_id = a.backup_set_id
 WHERE a.action_id = $1;
$$;

-- Result text of an ended operation (NULL when none).
CREATE OR REPLACE FUNCTION mc_GetOperationResult(action_id integer)
RETURNS text LANGUAGE sql STABLE AS
$$ SELECT a.result_text FROM actions a WHERE a.action_id = $1; $$;

-- The console's operation status view (console: OperationStatusModel, TodayStatusModel).
-- Sets an operation's status (the console cancels with it); a status that is no longer
-- pending ends the operation now if it has not ended yet.
CREATE OR REPLACE FUNCTION mc_SetOperationStatus(action_id integer, status integer)
RETURNS void LANGUAGE sql AS
$$
UPDATE actions a
   SET status = $2,
       end_datetime = CASE WHEN $2 IN (0, 1, 7) THEN a.end_datetime
                           ELSE coalesce(a.end_datetime, now() AT TIME ZONE 'UTC') END,
       last_update = now() AT TIME ZONE 'UTC'
 WHERE a.action_id = $1;
$$;

-- Marks an archive file deleted (every operation that lists it).
CREATE OR REPLACE FUNCTION ms_DeleteArchive(filename text, deleted_date timestamp)
RETURNS void LANGUAGE sql AS
$$
UPDATE action_files f
   SET deleted_date = coalesce($2, now() AT TIME ZONE 'UTC')
 WHERE lower(f.filename) = lower($1)
   AND f.deleted_date IS NULL;
$$;

-- Savings of compression: megabytes saved by the successful backups that ended today, this month,
-- this year (UTC) and ever, and the share of their uncompressed size saved, in percent.
CREATE OR REPLACE FUNCTION mc_GetROI()
RETURNS TABLE (daily_savings numeric, daily_ratio numeric, monthly_savings numeric, monthly_ratio numeric,
               yearly_savings numeric, yearly_ratio numeric, total_savings numeric, total_ratio numeric)
LANGUAGE sql STABLE AS
$$
WITH b AS (
    SELECT a.end_datetime AS at, a.uncompressed_kb::numeric AS u, a.compressed_kb::numeric AS c
      FROM actions a
     WHERE a.operation_type = 1 AND repo_is_success(a.status) AND a.end_datetime IS NOT NULL
), p AS (
    SELECT (now() AT TIME ZONE 'UTC') AS now
), s AS (
    SELECT sum(b.u - b.c) FILTER (WHERE b.at >= date_trunc('day', p.now)) AS ds,
           sum(b.u) FILTER (WHERE b.at >= date_trunc('day', p.now)) AS du,
           sum(b.u - b.c) FILTER (WHERE b.at >= date_trunc('month', p.now)) AS ms,
           sum(b.u) FILTER (WHERE b.at >= date_trunc('month', p.now)) AS mu,
           sum(b.u - b.c) FILTER (WHERE b.at >= date_trunc('year', p.now)) AS ys,
           sum(b.u) FILTER (WHERE b.at >= date_trunc('year', p.now)) AS yu,
           sum(b.u - b.c) AS ts, sum(b.u) AS tu
      FROM b CROSS JOIN p
)
SELECT round(coalesce(ds, 0) / 1024, 2), round(coalesce(100 * ds / nullif(du, 0), 0)),
       round(coalesce(ms, 0) / 1024, 2), round(coalesce(100 * ms / nullif(mu, 0), 0)),
       round(coalesce(ys, 0) / 1024, 2), round(coalesce(100 * ys / nullif(yu, 0), 0)),
       round(coalesce(ts, 0) / 1024, 2), round(coalesce(100 * ts / nullif(tu, 0), 0))
  FROM s;
$$;

-- A successful backup whose main archive file is still there: what a restore can start from.
CREATE OR REPLACE FUNCTION repo_is_restorable_backup(action_id integer) RETURNS boolean
LANGUAGE sql STABLE AS
$$
SELECT EXISTS (SELECT 1 FROM actions a
                WHERE a.action_id = $1 AND a.operation_type = 1 AND a.end_datetime IS NOT NULL
                  AND repo_is_success(a.status) AND a.backup_set_id IS NOT NULL)
   AND EXISTS (SELECT 1 FROM action_files f
                WHERE f.action_id = $1 AND NOT f.mirrored AND f.file_index = 0 AND f.deleted_date IS NULL);
$$;

-- Instances with at least one restorable backup; name is the SQL Server name (HOST or HOST\INST).
CREATE OR REPLACE FUNCTION mc_GetRestorableInstances()
RETURNS TABLE (instance_id integer, server_name text, name text) LANGUAGE sql STABLE AS
$$
SELECT i.instance_id, sv.name, repo_sql_server_name(sv.name, i.name)
  FROM instances i JOIN servers sv ON sv.server_id = i.server_id
 WHERE EXISTS (SELECT 1 FROM databases d JOIN actions a ON a.database_id = d.database_id
                WHERE d.instance_id = i.instance_id AND repo_is_restorable_backup(a.action_id))
 ORDER BY lower(sv.name), lower(i.name);
$$;

-- Databases of an instance with a restorable backup (database restore).
CREATE OR REPLACE FUNCTION mc_GetRestorableDatabases(instance_id integer)
RETURNS TABLE (database_id integer, name text) LANGUAGE sql STABLE AS
$$
SELECT d.database_id, d.name FROM databases d
 WHERE d.instance_id = $1
   AND EXISTS (SELECT 1 FROM actions a WHERE a.database_id = d.database_id AND repo_is_restorable_backup(a.action_id))
 ORDER BY lower(d.name);
$$;

-- Databases of an instance with a restorable backup that lists its database files (file restore).
CREATE OR REPLACE FUNCTION mc_GetRestorableFiles(instance_id integer)
RETURNS TABLE (database_id integer, name text) LANGUAGE sql STABLE AS
$$
SELECT d.database_id, d.name FROM databases d
 WHERE d.instance_id = $1
   AND EXISTS (SELECT 1 FROM actions a
                WHERE a.database_id = d.database_id AND repo_is_restorable_backup(a.action_id)
                  AND EXISTS (SELECT 1 FROM action_database_files df WHERE df.action_id = a.action_id))
 ORDER BY lower(d.name);
$$;

-- Restorable backup sets as RestorableBackupsetsModel.LoadRows reads them, one row per backup.
CREATE OR REPLACE FUNCTION repo_restorable_backupsets()
RETURNS TABLE (backup_set_id integer, backup_type integer, action_id integer, database_id integer,
               backup_set_guid uuid, encryption_type integer, storage integer, backup_set_index integer,
               start_datetime timestamp, backup_set_name text, backup_set_description text,
               backup_version sys.tinyint, storage_options text, first_lsn numeric, last_lsn numeric,
               checkpoint_lsn numeric, database_backup_lsn numeric, include_logins boolean,
               crossblade_enabled boolean, storage_identifier text, backup_checksum boolean)
LANGUAGE sql STABLE AS
$$
SELECT b.backup_set_id, a.backup_type, a.action_id, a.database_id, b.backup_set_guid,
       coalesce(a.encryption_type, 0), coalesce(a.storage, 0), coalesce(b.backup_set_index, 1),
       a.start_datetime, b.backup_set_name, b.backup_set_description, a.backup_version, a.storage_options,
       b.first_lsn, b.last_lsn, b.checkpoint_lsn, b.database_backup_lsn, a.include_logins,
       a.crossblade_enabled, b.storage_identifier, b.backup_checksum
  FROM actions a JOIN backup_sets b ON b.backup_set_id = a.backup_set_id
 WHERE repo_is_restorable_backup(a.action_id);
$$;

-- Restorable backups of a database started at or after from, oldest first.
CREATE OR REPLACE FUNCTION mc_GetRestorableDatabaseBackupsets(database_id integer, "from" timestamp)
RETURNS TABLE (backup_set_id integer, backup_type integer, action_id integer, backup_set_guid uuid,
               encryption_type integer, storage integer, backup_set_index integer, start_datetime timestamp,
               backup_set_name text, backup_set_description text, backup_version sys.tinyint,
               storage_options text, first_lsn numeric, last_lsn numeric, checkpoint_lsn numeric,
               database_backup_lsn numeric, include_logins boolean, crossblade_enabled boolean,
               storage_identifier text, backup_checksum boolean)
LANGUAGE sql STABLE AS
$$
SELECT r.backup_set_id, r.backup_type, r.action_id, r.backup_set_guid, r.encryption_type, r.storage,
       r.backup_set_index, r.start_datetime, r.backup_set_name, r.backup_set_description, r.backup_version,
       r.storage_options, r.first_lsn, r.last_lsn, r.checkpoint_lsn, r.database_backup_lsn, r.include_logins,
       r.crossblade_enabled, r.storage_identifier, r.backup_checksum
  FROM repo_restorable_backupsets() r
 WHERE r.database_id = $1 AND r.start_datetime >= coalesce($2, '-infinity')
 ORDER BY r.start_datetime, r.action_id;
$$;

-- As above for a file restore: one row per backup and database file it covered.
CREATE OR REPLACE FUNCTION mc_GetRestorableFileBackupsets(database_id integer, "from" timestamp)
RETURNS TABLE (backup_set_id integer, backup_type integer, action_id integer, backup_set_guid uuid,
               encryption_type integer, storage integer, backup_set_index integer, start_datetime timestamp,
               backup_set_name text, backup_set_description text, backup_version sys.tinyint,
               storage_options text, first_lsn numeric, last_lsn numeric, checkpoint_lsn numeric,
               database_backup_lsn numeric, include_logins boolean, crossblade_enabled boolean,
               storage_identifier text, backup_checksum boolean,
               filegroup_name text, logical_filename text, physical_filename text)
LANGUAGE sql STABLE AS
$$
SELECT r.backup_set_id, r.backup_type, r.action_id, r.backup_set_guid, r.encryption_type, r.storage,
       r.backup_set_index, r.start_datetime, r.backup_set_name, r.backup_set_description, r.backup_version,
       r.storage_options, r.first_lsn, r.last_lsn, r.checkpoint_lsn, r.database_backup_lsn, r.include_logins,
       r.crossblade_enabled, r.storage_identifier, r.backup_checksum,
       df.filegroup_name, df.logical_filename, df.physical_filename
  FROM repo_restorable_backupsets() r
  JOIN action_database_files df ON df.action_id = r.action_id
 WHERE r.database_id = $1 AND r.start_datetime >= coalesce($2, '-infinity')
 ORDER BY r.start_datetime, r.action_id, lower(df.logical_filename);
$$;

-- The backups a log-shipping secondary is initialized from: the latest restorable full backup,
-- the latest differential after it, and the log backups after the later of the two.
CREATE OR REPLACE FUNCTION mc_GetLogShipInitializationBackupsets(database_id integer)
RETURNS TABLE (backup_set_id integer, backup_type integer, action_id integer, backup_set_guid uuid,
               encryption_type integer, storage integer, backup_set_index integer, start_datetime timestamp,
               backup_set_name text, backup_set_description text, backup_version sys.tinyint,
               storage_options text, first_lsn numeric, last_lsn numeric, checkpoint_lsn numeric,
               database_backup_lsn numeric, include_logins boolean, crossblade_enabled boolean,
               storage_identifier text, backup_checksum boolean)
LANGUAGE sql STABLE AS
$$
WITH sets AS (SELECT * FROM repo_restorable_backupsets() r WHERE r.database_id = $1),
full_backup AS (SELECT * FROM sets WHERE sets.backup_type = 1 ORDER BY sets.start_datetime DESC, sets.action_id DESC LIMIT 1),
diff_backup AS (SELECT s.* FROM sets s, full_backup f
                 WHERE s.backup_type = 2 AND s.start_datetime >= f.start_datetime
                 ORDER BY s.start_datetime DESC, s.action_id DESC LIMIT 1),
chain AS (SELECT * FROM full_backup UNION ALL SELECT * FROM diff_backup
          UNION ALL
          SELECT s.* FROM sets s
           WHERE s.backup_type = 3
             AND s.start_datetime >= (SELECT max(c.start_datetime)
                                        FROM (SELECT start_datetime FROM full_backup
                                              UNION ALL SELECT start_datetime FROM diff_backup) c))
SELECT c.backup_set_id, c.backup_type, c.action_id, c.backup_set_guid, c.encryption_type, c.storage,
       c.backup_set_index, c.start_datetime, c.backup_set_name, c.backup_set_description, c.backup_version,
       c.storage_options, c.first_lsn, c.last_lsn, c.checkpoint_lsn, c.database_backup_lsn, c.include_logins,
       c.crossblade_enabled, c.storage_identifier, c.backup_checksum
  FROM chain c
 ORDER BY c.start_datetime, c.action_id;
$$;

-- Archive files (main file and stripes, in order) of the listed operations ("12,15,").
CREATE OR REPLACE FUNCTION mc_GetBackupsetStripeFiles(action_ids text)
RETURNS TABLE (action_id integer, filename text) LANGUAGE sql STABLE AS
$$
SELECT f.action_id, f.filename FROM action_files f
 WHERE f.action_id = ANY (repo_id_list($1)) AND NOT f.mirrored
 ORDER BY f.action_id, f.file_index, f.file_id;
$$;

-- Database files covered by the listed operations ("12,15,").
CREATE OR REPLACE FUNCTION mc_GetRestorableDatabaseFiles(action_ids text)
RETURNS TABLE (action_id integer, filegroup_name text, logical_filename text, physical_filename text)
LANGUAGE sql STABLE AS
$$
SELECT df.action_id, df.filegroup_name, df.logical_filename, df.physical_filename
  FROM action_database_files df
 WHERE df.action_id = ANY (repo_id_list($1))
 ORDER BY df.action_id, lower(df.logical_filename);
$$;

-- Mirror copies of main archive files: filenames is "a.bak|b.bak"; one row (primary, mirror)
-- per mirror, matched without regard to case.
CREATE OR REPLACE FUNCTION mc_GetBackupArchiveMirrors(filenames text)
RETURNS TABLE (primary_filename text, mirror_filename text) LANGUAGE sql STABLE AS
$$
SELECT p.filename, m.filename
  FROM action_files p
  JOIN action_files m ON m.action_id = p.action_id AND m.mirrored
 WHERE NOT p.mirrored AND p.file_index = 0
   AND lower(p.filename) IN (SELECT lower(x) FROM unnest(string_to_array(coalesce($1, ''), '|')) x WHERE x <> '')
 ORDER BY lower(p.filename), m.file_id;
$$;

-- Repository id of a backup set already recorded by an operation (NULL when none): the archive
-- import writes a start status only for sets not yet there.
CREATE OR REPLACE FUNCTION ss_GetBackupsetID(backup_set_guid uuid, OUT backup_set_id integer)
LANGUAGE sql STABLE AS
$$
SELECT (SELECT b.backup_set_id FROM backup_sets b
         WHERE b.backup_set_guid = $1
           AND EXISTS (SELECT 1 FROM actions a WHERE a.backup_set_id = b.backup_set_id));
$$;

-- ===================================================================================
-- Management console (console): the policy tree and its status, read at start-up and by the
-- policy refresher (PolicyRegistrationHelper), and the operation history count.
-- ===================================================================================

-- Every policy of the console's tree; type is PolicyType (1 backup, 2 log shipping, 3 restore).
CREATE OR REPLACE FUNCTION mc_GetPolicies()
RETURNS TABLE (policy_id integer, policy_guid uuid, policy_uid integer, name text, type integer,
               last_modified timestamp)
LANGUAGE sql STABLE AS
$$
SELECT p.policy_id, p.policy_guid, p.policy_uid, p.name, p.type, p.last_modified
  FROM policies p
 WHERE p.type IN (1, 2, 3)
 ORDER BY p.type, lower(p.name), p.policy_id;
$$;

-- The latest status of each database and statistic type (stat_type = (OperationType << 4) +
-- BackupType) a policy has run, from its operations and its missed runs: last_status and its
-- time, the times of the last success and the last failure, and the operation behind the last
-- status (0 for a missed run). A policy with nothing run yet gives one row with a NULL stat_id.
-- instance_name is the SQL Server name (HOST or HOST\INST); utc_offset is the instance's.
CREATE OR REPLACE FUNCTION mc_EnumPolicyStatus()
RETURNS TABLE (policy_guid uuid, stat_id integer, instance_name text, database_name text,
               stat_type integer, last_status integer, last_status_time timestamp,
               last_success timestamp, last_failure timestamp, utc_offset integer,
               database_id integer, last_action_id integer)
LANGUAGE sql STABLE AS
$$
WITH runs AS (
    SELECT a.policy_guid, a.database_id, repo_stat_type(a.operation_type, a.backup_type) AS stat_type,
           a.status, coalesce(a.end_datetime, a.start_datetime, a.queued_datetime) AS at,
           a.action_id, a.end_datetime IS NOT NULL AS ended
      FROM actions a
     WHERE a.policy_guid IS NOT NULL
    UNION ALL
    SELECT m.policy_guid, m.database_id, m.stat_type, m.status, m.scheduled_time, NULL, true
      FROM policy_misses m
), latest AS (
    SELECT DISTINCT ON (r.policy_guid, r.database_id, r.stat_type)
           r.policy_guid, r.database_id, r.stat_type, r.status, r.at, r.action_id
      FROM runs r
     ORDER BY r.policy_guid, r.database_id, r.stat_type, r.at DESC NULLS LAST, r.action_id DESC NULLS LAST
), stat AS (
    SELECT l.*,
           (SELECT max(r.at) FROM runs r
             WHERE r.policy_guid = l.policy_guid AND r.database_id = l.database_id
               AND r.stat_type = l.stat_type AND r.ended AND repo_is_success(r.status)) AS last_success,
           (SELECT max(r.at) FROM runs r
             WHERE r.policy_guid = l.policy_guid AND r.database_id = l.database_id
               AND r.stat_type = l.stat_type AND r.ended AND repo_is_failure(r.status)) AS last_failure,
           row_number() OVER (ORDER BY l.policy_guid, l.database_id, l.stat_type)::integer AS stat_id
      FROM latest l
)
SELECT p.policy_guid, s.stat_id, repo_sql_server_name(sv.name, i.name), d.name,
       s.stat_type, s.status, s.at, s.last_success, s.last_failure,
       coalesce(i.utc_offset, sv.utc_offset, 0), s.database_id, coalesce(s.action_id, 0)
  FROM policies p
  LEFT JOIN stat s ON s.policy_guid = p.policy_guid
  LEFT JOIN databases d ON d.database_id = s.database_id
  LEFT JOIN instances i ON i.instance_id = d.instance_id
  LEFT JOIN servers sv ON sv.server_id = i.server_id
 WHERE p.type IN (1, 2, 3)
 ORDER BY p.policy_id, s.stat_id;
$$;

-- Number of operations in the history.
CREATE OR REPLACE FUNCTION mc_GetActionsCount()
RETURNS integer LANGUAGE sql STABLE AS
$$ SELECT count(*)::integer FROM actions $$;

-- ===================================================================================
-- Backup policies (console: PolicyWizardModel, DatabasePolicyOperation and its location,
-- PolicyNotificationEventSettings): the console saves a policy inside one transaction by
-- clearing its parts (mc_DeleteBackupPolicy with @save = 1, which keeps the row and its id) and
-- writing them again; mc_DeleteBackupPolicy without @save deletes the policy.
-- ===================================================================================

-- The instances of a backup policy with their DatabaseBackupMode; policy_databases holds the
-- listed databases (included ones for a specified list, excluded ones for the other modes).
CREATE TABLE IF NOT EXISTS policy_instances (
    policy_id   integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    instance_id integer NOT NULL REFERENCES instances (instance_id),
    mode        integer NOT NULL,
    PRIMARY KEY (policy_id, instance_id)
);

-- The SQL Server Agent jobs of a policy: instance_name is the SQL Server name (HOST or
-- HOST\INST), backup_type the BackupType, creation_status_type the JobCreationStatus.
CREATE TABLE IF NOT EXISTS policy_jobs (
    policy_job_id        serial PRIMARY KEY,
    policy_id            integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    creation_status_type integer NOT NULL,
    status_message       text NOT NULL DEFAULT '',
    job_guid             uuid NOT NULL,
    instance_name        text NOT NULL,
    backup_type          integer NOT NULL,
    job_name             text NOT NULL,
    description          text NOT NULL DEFAULT ''
);

-- Where an operation writes its archives (location_type: PolicyLocationType; timeframes:
-- DeleteArchiveTimeframe); the mirror or stripe paths are in policy_operation_location_paths.
CREATE TABLE IF NOT EXISTS policy_operation_locations (
    location_id                  serial PRIMARY KEY,
    policy_id                    integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    operation_id                 integer NOT NULL REFERENCES policy_operations (operation_id) ON DELETE CASCADE,
    location_type                integer NOT NULL,
    archive_location             text,
    create_folder                boolean NOT NULL DEFAULT false,
    append_archive               boolean NOT NULL DEFAULT false,
    file_extension               text,
    delete_old_files             boolean NOT NULL DEFAULT false,
    delete_old_files_scalar      integer NOT NULL DEFAULT 0,
    delete_old_files_timeframe   integer NOT NULL DEFAULT 0,
    high_level                   text,
    low_level                    text,
    configuration_file_location  text,
    management_class             text,
    enable_mirrors               boolean NOT NULL DEFAULT false,
    ignore_mirror_failures       boolean NOT NULL DEFAULT false,
    delete_old_mirrors           boolean NOT NULL DEFAULT false,
    delete_old_mirrors_scalar    integer NOT NULL DEFAULT 0,
    delete_old_mirrors_timeframe integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS policy_operation_location_paths (
    path_id     serial PRIMARY KEY,
    location_id integer NOT NULL REFERENCES policy_operation_locations (location_id) ON DELETE CASCADE,
    path        text NOT NULL
);

-- The repository's instance row of a SQL Server (server and instance part), made when missing.
CREATE OR REPLACE FUNCTION repo_policy_instance(p_server_name text, p_instance_name text) RETURNS integer
LANGUAGE sql AS
$$ SELECT repo_upsert_instance(repo_upsert_server(p_server_name, NULL, NULL, NULL), p_server_name, p_instance_name, NULL, NULL) $$;

-- With save = 1 the parts of the policy are cleared for the save that follows, else the policy
-- goes. Returns the policy's last state (-1 when there is none).
CREATE OR REPLACE FUNCTION mc_DeleteBackupPolicy(policy_id integer, save boolean DEFAULT false)
RETURNS TABLE (last_state integer) LANGUAGE plpgsql AS
$$
DECLARE
    state integer;
BEGIN
    SELECT coalesce(p.last_state, -1) INTO state FROM policies p WHERE p.policy_id = mc_DeleteBackupPolicy.policy_id;
    IF state IS NULL THEN
        RETURN;
    END IF;
    IF save THEN
        DELETE FROM policy_operations o WHERE o.policy_id = mc_DeleteBackupPolicy.policy_id;
        DELETE FROM policy_operation_schedules s WHERE s.policy_id = mc_DeleteBackupPolicy.policy_id;
        DELETE FROM policy_instances i WHERE i.policy_id = mc_DeleteBackupPolicy.policy_id;
        DELETE FROM policy_databases d WHERE d.policy_id = mc_DeleteBackupPolicy.policy_id;
        DELETE FROM policy_email_addresses e WHERE e.policy_id = mc_DeleteBackupPolicy.policy_id;
        DELETE FROM policy_jobs j WHERE j.policy_id = mc_DeleteBackupPolicy.policy_id;
    ELSE
        DELETE FROM policies p WHERE p.policy_id = mc_DeleteBackupPolicy.policy_id;
    END IF;
    last_state := state;
    RETURN NEXT;
END
$$;

-- Creates the policy or, by its GUID, updates it (a new policy_uid revision); selects its id.
CREATE OR REPLACE FUNCTION mc_SaveBackupPolicy(
    name text, type integer, create_jobs boolean, description text, backup_mode integer, user_name text,
    full_enabled boolean, diff_enabled boolean, log_enabled boolean, notify_enabled boolean, last_state integer,
    enabled boolean, policy_guid uuid, OUT last_modified timestamp, OUT policy_uid integer, OUT result refcursor)
LANGUAGE plpgsql AS
$$
DECLARE
    id integer;
BEGIN
    INSERT INTO policies AS p (policy_guid, name, type, description, enabled, notify_enabled, create_jobs, backup_mode,
                               full_enabled, diff_enabled, log_enabled, user_name, last_state, last_modified)
    VALUES (mc_SaveBackupPolicy.policy_guid, mc_SaveBackupPolicy.name, mc_SaveBackupPolicy.type,
            coalesce(mc_SaveBackupPolicy.description, ''), mc_SaveBackupPolicy.enabled, mc_SaveBackupPolicy.notify_enabled,
            mc_SaveBackupPolicy.create_jobs, mc_SaveBackupPolicy.backup_mode, mc_SaveBackupPolicy.full_enabled,
            mc_SaveBackupPolicy.diff_enabled, mc_SaveBackupPolicy.log_enabled, mc_SaveBackupPolicy.user_name,
            mc_SaveBackupPolicy.last_state, date_trunc('milliseconds', now() AT TIME ZONE 'UTC'))
    ON CONFLICT ON CONSTRAINT policies_policy_guid_key DO UPDATE
       SET name = EXCLUDED.name, type = EXCLUDED.type, description = EXCLUDED.description, enabled = EXCLUDED.enabled,
           notify_enabled = EXCLUDED.notify_enabled, create_jobs = EXCLUDED.create_jobs, backup_mode = EXCLUDED.backup_mode,
           full_enabled = EXCLUDED.full_enabled, diff_enabled = EXCLUDED.diff_enabled, log_enabled = EXCLUDED.log_enabled,
           user_name = EXCLUDED.user_name, last_state = EXCLUDED.last_state, last_modified = EXCLUDED.last_modified,
           policy_uid = p.policy_uid + 1
    RETURNING p.policy_id, p.last_modified, p.policy_uid
         INTO id, mc_SaveBackupPolicy.last_modified, mc_SaveBackupPolicy.policy_uid;
    OPEN result FOR SELECT id AS policy_id;
END
$$;

CREATE OR REPLACE FUNCTION mc_GetBackupPolicy(policy_id integer)
RETURNS TABLE (name text, create_jobs boolean, description text, full_enabled boolean, diff_enabled boolean,
               log_enabled boolean, enabled boolean, last_modified timestamp, policy_guid uuid, policy_uid integer)
LANGUAGE sql STABLE AS
$$
SELECT p.name, p.create_jobs, p.description, p.full_enabled, p.diff_enabled, p.log_enabled, p.enabled, p.last_modified,
       p.policy_guid, p.policy_uid
  FROM policies p WHERE p.policy_id = $1 AND p.type = 1;
$$;

CREATE OR REPLACE FUNCTION mc_SavePolicyEmailAddress(policy_id integer, email_address text) RETURNS void
LANGUAGE sql AS
$$ INSERT INTO policy_email_addresses (policy_id, email_address) VALUES ($1, $2); $$;

CREATE OR REPLACE FUNCTION mc_GetBackupPolicyEmailAddresses(policy_id integer)
RETURNS TABLE (email_address text) LANGUAGE sql STABLE AS
$$ SELECT e.email_address FROM policy_email_addresses e WHERE e.policy_id = $1 ORDER BY e.email_address_id; $$;

CREATE OR REPLACE FUNCTION mc_DeleteBackupPolicyMembership(policy_id integer) RETURNS void
LANGUAGE sql AS
$$ DELETE FROM policy_databases d WHERE d.policy_id = $1; $$;

-- The repository's row of a database the policy names (made when missing); dbid is its id.
CREATE OR REPLACE FUNCTION mc_SaveBackupPolicyDatabaseInclude(policy_id integer, servername text, instancename text,
    databasename text, utc_offset integer, sysdb boolean, INOUT dbid integer)
LANGUAGE plpgsql AS
$$
DECLARE
    instance integer := repo_policy_instance(servername, instancename);
BEGIN
    UPDATE instances i SET utc_offset = coalesce(i.utc_offset, mc_SaveBackupPolicyDatabaseInclude.utc_offset)
     WHERE i.instance_id = instance;
    IF dbid IS NULL OR NOT EXISTS (SELECT 1 FROM databases d WHERE d.database_id = dbid AND d.instance_id = instance) THEN
        dbid := repo_upsert_database(instance, databasename, NULL, sysdb);
    END IF;
END
$$;

-- ids: comma-separated database ids.
CREATE OR REPLACE FUNCTION mc_SaveBackupPolicyDatabase(policy_id integer, ids text) RETURNS void
LANGUAGE sql AS
$$ INSERT INTO policy_databases (policy_id, database_id) SELECT $1, unnest(repo_id_list($2)) ON CONFLICT DO NOTHING; $$;

CREATE OR REPLACE FUNCTION mc_SaveBackupPolicyInstanceMode(policy_id integer, server_name text, instance_name text,
    backup_mode integer) RETURNS void
LANGUAGE sql AS
$$
INSERT INTO policy_instances AS p (policy_id, instance_id, mode) VALUES ($1, repo_policy_instance($2, $3), $4)
ON CONFLICT (policy_id, instance_id) DO UPDATE SET mode = EXCLUDED.mode;
$$;

CREATE OR REPLACE FUNCTION mc_GetBackupPolicyInstances(policy_id integer)
RETURNS TABLE (instance_id integer, instance_name text, server_name text, mode integer) LANGUAGE sql STABLE AS
$$
SELECT i.instance_id, i.name, s.name, p.mode
  FROM policy_instances p JOIN instances i ON i.instance_id = p.instance_id JOIN servers s ON s.server_id = i.server_id
 WHERE p.policy_id = $1 ORDER BY lower(s.name), lower(i.name);
$$;

-- Every database the repository knows on the instance.
CREATE OR REPLACE FUNCTION mc_GetBackupPolicyInstanceDatabases(instance_id integer)
RETURNS TABLE (database_id integer, name text, sysdb boolean, utc_offset integer) LANGUAGE sql STABLE AS
$$
SELECT d.database_id, d.name, d.sysdb, i.utc_offset
  FROM databases d JOIN instances i ON i.instance_id = d.instance_id
 WHERE d.instance_id = $1 ORDER BY lower(d.name);
$$;

CREATE OR REPLACE FUNCTION mc_GetBackupPolicyDatabases(policy_id integer)
RETURNS TABLE (database_id integer) LANGUAGE sql STABLE AS
$$ SELECT d.database_id FROM policy_databases d WHERE d.policy_id = $1 ORDER BY d.database_id; $$;

CREATE OR REPLACE FUNCTION mc_SaveBackupPolicyJob(policy_id integer, creation_status_type integer, status_message text,
    job_guid uuid, instance_name text, backup_type integer, job_name text, description text)
RETURNS TABLE (policy_job_id integer) LANGUAGE sql AS
$$
INSERT INTO policy_jobs (policy_id, creation_status_type, status_message, job_guid, instance_name, backup_type, job_name, description)
VALUES ($1, $2, coalesce($3, ''), $4, $5, $6, $7, coalesce($8, ''))
RETURNING policy_job_id;
$$;

CREATE OR REPLACE FUNCTION mc_GetBackupPolicyJobs(policy_id integer)
RETURNS TABLE (instance_name text, backup_type integer, creation_status_type integer, status_message text,
               job_guid uuid, job_name text, description text) LANGUAGE sql STABLE AS
$$
SELECT j.instance_name, j.backup_type, j.creation_status_type, j.status_message, j.job_guid, j.job_name, j.description
  FROM policy_jobs j WHERE j.policy_id = $1 ORDER BY j.policy_job_id;
$$;

-- One operation of a policy (operation_type: BackupType); selects the operation's id.
CREATE OR REPLACE FUNCTION mc_save_policy_operation(
    policy_id integer, operation_type integer, verify_integrity boolean, compression_type integer, encrytpion_type integer,
    password text, truncate_log boolean, thread_count integer, use_checksums boolean, ignore_checksum_errors boolean,
    copy_only boolean, read_write_filegroups boolean, olr_enabled boolean, crossblade_enabled boolean, operation_type2 integer,
    constraint1 text, constraint2 text, retry_settings bigint, include_logins boolean)
RETURNS TABLE (operation_id integer) LANGUAGE sql AS
$$
INSERT INTO policy_operations (policy_id, operation_type, verify_integrity, compression_type, encryption_type, password,
    truncate_log, thread_count, use_checksums, ignore_checksum_errors, copy_only, read_write_filegroups, olr_enabled,
    crossblade_enabled, operation_type2, constraint1, constraint2, retry_settings, include_logins)
VALUES ($1, $2, $3, $4, $5, coalesce($6, ''), $7, $8, $9, $10, $11, $12, $13, $14, $15, coalesce($16, ''), coalesce($17, ''), $18, $19)
RETURNING operation_id;
$$;

CREATE OR REPLACE FUNCTION mc_get_policy_operation(policy_id integer, operation_type integer)
RETURNS TABLE (operation_id integer, operation_type integer, verify_integrity boolean, compression_type integer,
               encryption_type integer, password text, truncate_log boolean, thread_count integer, use_checksums boolean,
               ignore_checksum_errors boolean, copy_only boolean, read_write_filegroups boolean, olr_enabled boolean,
               crossblade_enabled boolean, operation_type2 integer, constraint1 text, constraint2 text,
               retry_settings bigint, include_logins boolean)
LANGUAGE sql STABLE AS
$$
SELECT o.operation_id, o.operation_type, o.verify_integrity, o.compression_type, o.encryption_type, o.password,
       o.truncate_log, o.thread_count, o.use_checksums, o.ignore_checksum_errors, o.copy_only, o.read_write_filegroups,
       o.olr_enabled, o.crossblade_enabled, o.operation_type2, o.constraint1, o.constraint2, o.retry_settings, o.include_logins
  FROM policy_operations o WHERE o.policy_id = $1 AND o.operation_type = $2
 ORDER BY o.operation_id DESC LIMIT 1;
$$;

CREATE OR REPLACE FUNCTION mc_save_policy_operation_location(
    policy_id integer, operation_id integer, location_type integer, archive_location text, create_folder boolean,
    append_archive boolean, file_extension text, delete_old_files boolean, delete_old_files_scalar integer,
    delete_old_files_timeframe integer, high_level text, low_level text, configuration_file_location text,
    management_class text, enablemirrors boolean, ignoremirrorfailures boolean, delete_old_mirrors boolean,
    delete_old_mirrors_scalar integer, delete_old_mirrors_timeframe integer, OUT location_id integer)
LANGUAGE sql AS
$$
INSERT INTO policy_operation_locations (policy_id, operation_id, location_type, archive_location, create_folder,
    append_archive, file_extension, delete_old_files, delete_old_files_scalar, delete_old_files_timeframe, high_level,
    low_level, configuration_file_location, management_class, enable_mirrors, ignore_mirror_failures, delete_old_mirrors,
    delete_old_mirrors_scalar, delete_old_mirrors_timeframe)
VALUES ($1, $2, $3, $4, coalesce($5, false), coalesce($6, false), $7, coalesce($8, false), coalesce($9, 0), coalesce($10, 0),
        $11, $12, $13, $14, coalesce($15, false), coalesce($16, false), coalesce($17, false), coalesce($18, 0), coalesce($19, 0))
RETURNING location_id;
$$;

CREATE OR REPLACE FUNCTION mc_save_policy_operation_location_path(policy_id integer, operation_id integer,
    location_id integer, path text) RETURNS void
LANGUAGE sql AS
$$ INSERT INTO policy_operation_location_paths (location_id, path) VALUES ($3, coalesce($4, '')); $$;

CREATE OR REPLACE FUNCTION mc_get_policy_operation_location(policy_id integer, operation_id integer)
RETURNS TABLE (location_id integer, location_type integer, archive_location text, create_folder boolean,
               append_archive boolean, file_extension text, delete_old_files boolean, delete_old_files_scalar integer,
               delete_old_files_timeframe integer, high_level text, low_level text, configuration_file_location text,
               management_class text, enable_mirrors boolean, ignore_mirror_failures boolean, delete_old_mirrors boolean,
               delete_old_mirrors_scalar integer, delete_old_mirrors_timeframe integer)
LANGUAGE sql STABLE AS
$$
SELECT l.location_id, l.location_type, l.archive_location, l.create_folder, l.append_archive, l.file_extension,
       l.delete_old_files, l.delete_old_files_scalar, l.delete_old_files_timeframe, l.high_level, l.low_level,
       l.configuration_file_location, l.management_class, l.enable_mirrors, l.ignore_mirror_failures, l.delete_old_mirrors,
       l.delete_old_mirrors_scalar, l.delete_old_mirrors_timeframe
  FROM policy_operation_locations l WHERE l.policy_id = $1 AND l.operation_id = $2
 ORDER BY l.location_id DESC LIMIT 1;
$$;

CREATE OR REPLACE FUNCTION mc_get_policy_operation_location_paths(policy_id integer, operation_id integer, location_id integer)
RETURNS TABLE (path text) LANGUAGE sql STABLE AS
$$ SELECT p.path FROM policy_operation_location_paths p WHERE p.location_id = $3 ORDER BY p.path_id; $$;

-- status and notify_limit: parallel comma lists (notify_limit 1 or NULL per status); they
-- replace the policy's alert statuses.
CREATE OR REPLACE FUNCTION mc_set_policy_alert_statuses(policy_guid uuid, status text, notify_limit text) RETURNS void
LANGUAGE sql AS
$$
DELETE FROM policy_alert_statuses a WHERE a.policy_guid = $1;
INSERT INTO policy_alert_statuses (policy_guid, status, notify_limit)
SELECT $1, s::integer, nullif(upper(btrim(l)), 'NULL')::integer
  FROM unnest(string_to_array(nullif($2, ''), ','), string_to_array(nullif($3, ''), ',')) AS x(s, l);
$$;

CREATE OR REPLACE FUNCTION mc_get_policy_alert_statuses(policy_guid uuid)
RETURNS TABLE (status integer, notify_limit integer) LANGUAGE sql STABLE AS
$$ SELECT a.status, a.notify_limit FROM policy_alert_statuses a WHERE a.policy_guid = $1 ORDER BY a.status; $$;

-- ===================================================================================
-- Log shipping policies (console: LogShippingWizardModel) and restore policies (console:
-- RestorePolicyWizardModel, RestorePolicyTarget, RestorePolicySource): the policy's row in
-- policies, its settings in policies_ls or policies_r, a log shipping policy's secondaries in
-- policies_ls_secondaries; recipients in policy_email_addresses. Schedules (PolicySchedule's
-- columns) stand in the rows they belong to. Durations are TimeSpan ticks.
-- ===================================================================================

CREATE TABLE IF NOT EXISTS policies_ls (
    policy_id                       integer PRIMARY KEY REFERENCES policies (policy_id) ON DELETE CASCADE,
    instance_name                   text NOT NULL,
    instance_version                integer NOT NULL DEFAULT 0,
    database_name                   text NOT NULL,
    backup_enabled                  boolean NOT NULL DEFAULT true,
    compression_level               integer NOT NULL DEFAULT 0,
    encryption_type                 integer NOT NULL DEFAULT 0,
    encryption_password             text NOT NULL DEFAULT '',
    thread_count                    integer NOT NULL DEFAULT 1,
    backup_location                 text NOT NULL DEFAULT '',
    backup_ncred_1                  text NOT NULL DEFAULT '',
    backup_ncred_2                  text NOT NULL DEFAULT '',
    backup_ncred_3                  text NOT NULL DEFAULT '',
    backup_lifetime                 bigint NOT NULL DEFAULT 0,
    backup_graceperiod              bigint NOT NULL DEFAULT 0,
    retry_settings                  bigint NOT NULL DEFAULT 0,
    job_guid                        uuid,
    mirror_location_1               text NOT NULL DEFAULT '',
    mirror_location_2               text NOT NULL DEFAULT '',
    mirror_lifetime                 bigint NOT NULL DEFAULT 0,
    fail_mirror_errors              boolean NOT NULL DEFAULT false,
    last_compliance_state           integer NOT NULL DEFAULT -1,
    occurrence_type                 integer NOT NULL,
    every                           integer NOT NULL,
    days_of_week                    integer NOT NULL,
    use_same_day_per_month          boolean NOT NULL,
    day_of_month                    integer NOT NULL,
    monthly_occurrence_ordinal      integer NOT NULL,
    monthly_occurrence_ordinal_type integer NOT NULL,
    once_per_day                    boolean NOT NULL,
    start_time                      timestamp NOT NULL,
    end_time                        timestamp NOT NULL,
    times_per_day                   integer NOT NULL,
    times_per_day_timeframe         integer NOT NULL,
    has_end_date                    boolean NOT NULL,
    active_start_date               timestamp NOT NULL,
    active_end_date                 timestamp NOT NULL
);

-- restore_recovery_state: RecoveryMode; backup_location and its credential: the secondary's own
-- copy of the log backups ('' = the policy's location).
CREATE TABLE IF NOT EXISTS policies_ls_secondaries (
    policy_id                           integer NOT NULL REFERENCES policies (policy_id) ON DELETE CASCADE,
    instance_name                       text NOT NULL,
    database_name                       text NOT NULL,
    restore_job_enabled                 boolean NOT NULL DEFAULT true,
    restore_alternate_datafile_location text NOT NULL DEFAULT '',
    restore_alternate_logfile_location  text NOT NULL DEFAULT '',
    undofile_location                   text NOT NULL DEFAULT '',
    restore_disconnect_users            boolean NOT NULL DEFAULT true,
    restore_recovery_state              integer NOT NULL DEFAULT 0,
    restore_delay                       bigint NOT NULL DEFAULT 0,
    restore_grace_period                bigint NOT NULL DEFAULT 0,
    job_guid                            uuid,
    backup_location                     text NOT NULL DEFAULT '',
    backup_ncred_1                      text NOT NULL DEFAULT '',
    backup_ncred_2                      text NOT NULL DEFAULT '',
    backup_ncred_3                      text NOT NULL DEFAULT '',
    occurrence_type                     integer NOT NULL,
    every                               integer NOT NULL,
    days_of_week                        integer NOT NULL,
    use_same_day_per_month              boolean NOT NULL,
    day_of_month                        integer NOT NULL,
    monthly_occurrence_ordinal          integer NOT NULL,
    monthly_occurrence_ordinal_type     integer NOT NULL,
    once_per_day                        boolean NOT NULL,
    start_time                          timestamp NOT NULL,
    end_time                            timestamp NOT NULL,
    times_per_day                       integer NOT NULL,
    times_per_day_timeframe             integer NOT NULL,
    has_end_date                        boolean NOT NULL,
    active_start_date                   timestamp NOT NULL,
    active_end_date                     timestamp NOT NULL,
    PRIMARY KEY (policy_id, instance_name, database_name)
);

-- backup_location_type: PolicyLocationType; restore_options: RestorePolicyDatabaseOptions;
-- recovery_mode: RecoveryMode; backup_policy_guid: the backup policy whose archives it restores.
CREATE TABLE IF NOT EXISTS policies_r (
    policy_id                       integer PRIMARY KEY REFERENCES policies (policy_id) ON DELETE CASCADE,
    instance_name                   text NOT NULL,
    database_name                   text NOT NULL,
    encryption_password             text NOT NULL DEFAULT '',
    backup_location                 text NOT NULL DEFAULT '',
    backup_location_type            integer NOT NULL DEFAULT 0,
    backup_ncred_1                  text NOT NULL DEFAULT '',
    backup_ncred_2                  text NOT NULL DEFAULT '',
    backup_ncred_3                  text NOT NULL DEFAULT '',
    retry_settings                  bigint NOT NULL DEFAULT 0,
    job_guid                        uuid,
    datafile_location               text NOT NULL DEFAULT '',
    logfile_location                text NOT NULL DEFAULT '',
    move_data                       text,
    restore_options                 integer NOT NULL DEFAULT 0,
    source_instance                 text NOT NULL DEFAULT '',
    source_database_id              integer NOT NULL DEFAULT -1,
    source_database_name            text NOT NULL DEFAULT '',
    recovery_mode                   integer NOT NULL DEFAULT 0,
    backup_policy_guid              uuid NOT NULL,
    occurrence_type                 integer NOT NULL,
    every                           integer NOT NULL,
    days_of_week                    integer NOT NULL,
    use_same_day_per_month          boolean NOT NULL,
    day_of_month                    integer NOT NULL,
    monthly_occurrence_ordinal      integer NOT NULL,
    monthly_occurrence_ordinal_type integer NOT NULL,
    once_per_day                    boolean NOT NULL,
    start_time                      timestamp NOT NULL,
    end_time                        timestamp NOT NULL,
    times_per_day                   integer NOT NULL,
    times_per_day_timeframe         integer NOT NULL,
    has_end_date                    boolean NOT NULL,
    active_start_date               timestamp NOT NULL,
    active_end_date                 timestamp NOT NULL
);

-- The policy's row in policies, made or (by its GUID) updated as a new policy_uid revision.
CREATE OR REPLACE FUNCTION repo_save_policy(p_guid uuid, p_name text, p_type integer, p_description text, p_enabled boolean,
    p_notify_enabled boolean, p_create_jobs boolean, OUT id integer, OUT modified timestamp, OUT uid integer)
LANGUAGE sql AS
$$
INSERT INTO policies AS p (policy_guid, name, type, description, enabled, notify_enabled, create_jobs, last_modified)
VALUES (p_guid, p_name, p_type, coalesce(p_description, ''), p_enabled, p_notify_enabled, p_create_jobs,
        date_trunc('milliseconds', now() AT TIME ZONE 'UTC'))
ON CONFLICT ON CONSTRAINT policies_policy_guid_key DO UPDATE
   SET name = EXCLUDED.name, description = EXCLUDED.description, enabled = EXCLUDED.enabled,
       notify_enabled = EXCLUDED.notify_enabled, create_jobs = EXCLUDED.create_jobs,
       last_modified = EXCLUDED.last_modified, policy_uid = p.policy_uid + 1
RETURNING p.policy_id, p.last_modified, p.policy_uid;
$$;

CREATE OR REPLACE FUNCTION mc_SaveLogShipPolicy(
    policy_guid uuid, name text, description text, instance_name text, instance_version integer, database_name text,
    create_jobs boolean, enabled boolean, backup_enabled boolean, notify_enabled boolean, compression_level integer,
    encryption_type integer, encryption_password text, thread_count integer, backup_location text, backup_ncred_1 text,
    backup_ncred_2 text, backup_ncred_3 text, backup_lifetime bigint, backup_graceperiod bigint, occurrence_type integer,
    every integer, days_of_week integer, use_same_day_per_month boolean, day_of_month integer,
    monthly_occurrence_ordinal integer, monthly_occurrence_ordinal_type integer, once_per_day boolean,
    start_time timestamp, end_time timestamp, times_per_day integer, times_per_day_timeframe integer,
    has_end_date boolean, active_start_date timestamp, active_end_date timestamp, last_compliance_state integer,
    retry_settings bigint, job_guid uuid, mirror_location_1 text, mirror_location_2 text, mirror_lifetime bigint,
    fail_mirror_errors boolean, OUT last_modified timestamp, OUT policy_uid integer, OUT result refcursor)
LANGUAGE plpgsql AS
$$
DECLARE
    id integer;
BEGIN
    SELECT s.id, s.modified, s.uid INTO id, mc_SaveLogShipPolicy.last_modified, mc_SaveLogShipPolicy.policy_uid
      FROM repo_save_policy($1, $2, 2, $3, $8, $10, $7) s;
    DELETE FROM policies_ls l WHERE l.policy_id = id;
    INSERT INTO policies_ls VALUES (id, $4, coalesce($5, 0), $6, $9, $11, $12, coalesce($13, ''), $14, coalesce($15, ''),
        coalesce($16, ''), coalesce($17, ''), coalesce($18, ''), $19, $20, $37, repo_null_guid($38), coalesce($39, ''),
        coalesce($40, ''), $41, $42, $36, $21, $22, $23, $24, $25, $26, $27, $28, $29, $30, $31, $32, $33, $34, $35);
    OPEN result FOR SELECT id AS policy_id;
END
$$;

CREATE OR REPLACE FUNCTION mc_GetLogShipPolicy(policy_id integer)
RETURNS TABLE (policy_guid uuid, policy_uid integer, name text, description text, enabled boolean, last_modified timestamp,
               instance_name text, instance_version sys.tinyint, database_name text, backup_enabled boolean,
               compression_level integer, encryption_type integer, encryption_password text, thread_count integer,
               backup_location text, backup_ncred_1 text, backup_ncred_2 text, backup_ncred_3 text, backup_lifetime bigint,
               backup_graceperiod bigint, retry_settings bigint, job_guid uuid, mirror_location_1 text,
               mirror_location_2 text, mirror_lifetime bigint, fail_mirror_errors boolean, last_compliance_state integer,
               occurrence_type integer, every integer, days_of_week integer, use_same_day_per_month boolean,
               day_of_month integer, monthly_occurrence_ordinal integer, monthly_occurrence_ordinal_type integer,
               once_per_day boolean, start_time timestamp, end_time timestamp, times_per_day integer,
               times_per_day_timeframe integer, has_end_date boolean, active_start_date timestamp,
               active_end_date timestamp)
LANGUAGE sql STABLE AS
$$
SELECT p.policy_guid, p.policy_uid, p.name, p.description, p.enabled, p.last_modified, l.instance_name,
       l.instance_version::sys.tinyint, l.database_name, l.backup_enabled, l.compression_level, l.encryption_type,
       l.encryption_password, l.thread_count, l.backup_location, l.backup_ncred_1, l.backup_ncred_2, l.backup_ncred_3,
       l.backup_lifetime, l.backup_graceperiod, l.retry_settings, l.job_guid, l.mirror_location_1, l.mirror_location_2,
       l.mirror_lifetime, l.fail_mirror_errors, l.last_compliance_state, l.occurrence_type, l.every, l.days_of_week,
       l.use_same_day_per_month, l.day_of_month, l.monthly_occurrence_ordinal, l.monthly_occurrence_ordinal_type,
       l.once_per_day, l.start_time, l.end_time, l.times_per_day, l.times_per_day_timeframe, l.has_end_date,
       l.active_start_date, l.active_end_date
  FROM policies p JOIN policies_ls l ON l.policy_id = p.policy_id
 WHERE p.policy_id = $1;
$$;

CREATE OR REPLACE FUNCTION mc_SaveLogShipPolicySecondary(
    policy_id integer, instance_name text, database_name text, restore_job_enabled boolean,
    restore_alternate_datafile_location text, restore_alternate_logfile_location text, undofile_location text,
    restore_disconnect_users boolean, restore_recovery_state integer, restore_delay bigint, restore_grace_period bigint,
    occurrence_type integer, every integer, days_of_week integer, use_same_day_per_month boolean, day_of_month integer,
    monthly_occurrence_ordinal integer, monthly_occurrence_ordinal_type integer, once_per_day boolean,
    start_time timestamp, end_time timestamp, times_per_day integer, times_per_day_timeframe integer,
    has_end_date boolean, active_start_date timestamp, active_end_date timestamp, job_guid uuid, backup_location text,
    backup_ncred_1 text, backup_ncred_2 text, backup_ncred_3 text)
RETURNS void LANGUAGE sql AS
$$
DELETE FROM policies_ls_secondaries s WHERE s.policy_id = $1 AND s.instance_name = $2 AND s.database_name = $3;
INSERT INTO policies_ls_secondaries VALUES ($1, $2, $3, $4, coalesce($5, ''), coalesce($6, ''), coalesce($7, ''), $8, $9,
    $10, $11, repo_null_guid($27), coalesce($28, ''), coalesce($29, ''), coalesce($30, ''), coalesce($31, ''),
    $12, $13, $14, $15, $16, $17, $18, $19, $20, $21, $22, $23, $24, $25, $26);
$$;

CREATE OR REPLACE FUNCTION mc_GetLogShipPolicySecondaries(policy_id integer)
RETURNS SETOF policies_ls_secondaries LANGUAGE sql STABLE AS
$$ SELECT * FROM policies_ls_secondaries s WHERE s.policy_id = $1 ORDER BY lower(s.instance_name), s.database_name; $$;

CREATE OR REPLACE FUNCTION mc_DeleteLogShipPolicySecondary(policy_id integer, instancename text, databasename text)
RETURNS void LANGUAGE sql AS
$$ DELETE FROM policies_ls_secondaries s WHERE s.policy_id = $1 AND s.instance_name = $2 AND s.database_name = $3; $$;

-- A policy's recipients: saving one it has already keeps it once.
CREATE OR REPLACE FUNCTION mc_SaveLogShipPolicyEmailAddress(policy_id integer, email_address text) RETURNS void
LANGUAGE sql AS
$$
INSERT INTO policy_email_addresses (policy_id, email_address) SELECT $1, $2
 WHERE NOT EXISTS (SELECT 1 FROM policy_email_addresses e WHERE e.policy_id = $1 AND e.email_address = $2);
$$;

CREATE OR REPLACE FUNCTION mc_GetLogShipPolicyEmailAddresses(policy_id integer)
RETURNS TABLE (email_address_id integer, email_address text) LANGUAGE sql STABLE AS
$$ SELECT e.email_address_id, e.email_address FROM policy_email_addresses e WHERE e.policy_id = $1 ORDER BY e.email_address_id; $$;

CREATE OR REPLACE FUNCTION mc_DeleteLogShipPolicyRecipient(policy_id integer, email_address_id integer) RETURNS void
LANGUAGE sql AS
$$ DELETE FROM policy_email_addresses e WHERE e.policy_id = $1 AND e.email_address_id = $2; $$;

CREATE OR REPLACE FUNCTION mc_DeleteLogShipPolicy(policy_id integer) RETURNS void
LANGUAGE sql AS
$$ DELETE FROM policies p WHERE p.policy_id = $1 AND p.type = 2; $$;

CREATE OR REPLACE FUNCTION mc_SaveRestorePolicy(
    policy_guid uuid, name text, description text, instance_name text, database_name text, enabled boolean,
    notify_enabled boolean, encryption_password text, backup_location text, backup_location_type integer,
    backup_ncred_1 text, backup_ncred_2 text, backup_ncred_3 text, occurrence_type integer, every integer,
    days_of_week integer, use_same_day_per_month boolean, day_of_month integer, monthly_occurrence_ordinal integer,
    monthly_occurrence_ordinal_type integer, once_per_day boolean, start_time timestamp, end_time timestamp,
    times_per_day integer, times_per_day_timeframe integer, has_end_date boolean, active_start_date timestamp,
    active_end_date timestamp, retry_settings bigint, job_guid uuid, datafile_location text, logfile_location text,
    move_data text, restore_options integer, source_instance text, source_database_name text,
    source_database_id integer, recovery_mode integer, backup_policy_guid uuid,
    OUT last_modified timestamp, OUT policy_uid integer, OUT result refcursor)
LANGUAGE plpgsql AS
$$
DECLARE
    id integer;
BEGIN
    SELECT s.id, s.modified, s.uid INTO id, mc_SaveRestorePolicy.last_modified, mc_SaveRestorePolicy.policy_uid
      FROM repo_save_policy($1, $2, 3, $3, $6, $7, true) s;
    DELETE FROM policies_r r WHERE r.policy_id = id;
    INSERT INTO policies_r VALUES (id, $4, $5, coalesce($8, ''), coalesce($9, ''), $10, coalesce($11, ''), coalesce($12, ''),
        coalesce($13, ''), $29, repo_null_guid($30), coalesce($31, ''), coalesce($32, ''), $33, $34, coalesce($35, ''),
        $37, coalesce($36, ''), $38, $39, $14, $15, $16, $17, $18, $19, $20, $21, $22, $23, $24, $25, $26, $27, $28);
    OPEN result FOR SELECT id AS policy_id;
END
$$;

CREATE OR REPLACE FUNCTION mc_GetRestorePolicy(policy_id integer)
RETURNS TABLE (policy_guid uuid, policy_uid integer, name text, description text, enabled boolean, last_modified timestamp,
               instance_name text, database_name text, encryption_password text, backup_location text,
               backup_location_type integer, backup_ncred_1 text, backup_ncred_2 text, backup_ncred_3 text,
               retry_settings bigint, job_guid uuid, datafile_location text, logfile_location text, move_data text,
               restore_options integer, source_instance text, source_database_id integer, source_database_name text,
               recovery_mode integer, backup_policy_guid uuid, occurrence_type integer, every integer,
               days_of_week integer, use_same_day_per_month boolean, day_of_month integer,
               monthly_occurrence_ordinal integer, monthly_occurrence_ordinal_type integer, once_per_day boolean,
               start_time timestamp, end_time timestamp, times_per_day integer, times_per_day_timeframe integer,
               has_end_date boolean, active_start_date timestamp, active_end_date timestamp)
LANGUAGE sql STABLE AS
$$
SELECT p.policy_guid, p.policy_uid, p.name, p.description, p.enabled, p.last_modified, r.instance_name, r.database_name,
       r.encryption_password, r.backup_location, r.backup_location_type, r.backup_ncred_1, r.backup_ncred_2,
       r.backup_ncred_3, r.retry_settings, r.job_guid, r.datafile_location, r.logfile_location, r.move_data,
       r.restore_options, r.source_instance, r.source_database_id, r.source_database_name, r.recovery_mode,
       r.backup_policy_guid, r.occurrence_type, r.every, r.days_of_week, r.use_same_day_per_month, r.day_of_month,
       r.monthly_occurrence_ordinal, r.monthly_occurrence_ordinal_type, r.once_per_day, r.start_time, r.end_time,
       r.times_per_day, r.times_per_day_timeframe, r.has_end_date, r.active_start_date, r.active_end_date
  FROM policies p JOIN policies_r r ON r.policy_id = p.policy_id
 WHERE p.policy_id = $1;
$$;

CREATE OR REPLACE FUNCTION mc_SaveRestorePolicyEmailAddress(policy_id integer, email_address text) RETURNS void
LANGUAGE sql AS
$$ SELECT mc_SaveLogShipPolicyEmailAddress($1, $2); $$;

CREATE OR REPLACE FUNCTION mc_GetRestorePolicyEmailAddresses(policy_id integer)
RETURNS TABLE (email_address_id integer, email_address text) LANGUAGE sql STABLE AS
$$ SELECT * FROM mc_GetLogShipPolicyEmailAddresses($1); $$;

CREATE OR REPLACE FUNCTION mc_policies_r_delete_recipient(policy_id integer, email_address_id integer) RETURNS void
LANGUAGE sql AS
$$ SELECT mc_DeleteLogShipPolicyRecipient($1, $2); $$;

CREATE OR REPLACE FUNCTION mc_DeleteRestorePolicy(policy_id integer) RETURNS void
LANGUAGE sql AS
$$ DELETE FROM policies p WHERE p.policy_id = $1 AND p.type = 3; $$;

-- Where the backup policies write each database's archives (for a restore policy's source): one
-- row per database a policy backs up and backup operation (its latest location), with the
-- location (locations: the archive location, or for a striped one its paths joined by '|'),
-- backup and encryption type and schedule. A listed policy backs up its included databases; the
-- other modes back up the instance's databases of their kind, less the excluded ones. A database
-- is listed under each name the repository has for its host: the policy's rows of an instance
-- registered with a port name the server "host,port", its agent's rows name the host.
CREATE OR REPLACE FUNCTION mc_EnumPolicyLocations()
RETURNS TABLE (instance_name text, database_id integer, database_name text, policy_guid uuid, policy_name text,
               location_type integer, locations text, backup_type integer, encryption_type integer,
               occurrence_type integer, every integer, days_of_week integer, use_same_day_per_month boolean,
               day_of_month integer, monthly_occurrence_ordinal integer, monthly_occurrence_ordinal_type integer,
               once_per_day boolean, start_time timestamp, end_time timestamp, times_per_day integer,
               times_per_day_timeframe integer, has_end_date boolean, active_start_date timestamp,
               active_end_date timestamp)
LANGUAGE sql STABLE AS
$$
WITH covered AS (
    SELECT pi.policy_id, d.database_id
      FROM policy_instances pi JOIN databases d ON d.instance_id = pi.instance_id
     WHERE CASE pi.mode WHEN 4 THEN EXISTS (SELECT 1 FROM policy_databases pd WHERE pd.policy_id = pi.policy_id AND pd.database_id = d.database_id)
                        ELSE NOT EXISTS (SELECT 1 FROM policy_databases pd WHERE pd.policy_id = pi.policy_id AND pd.database_id = d.database_id)
                             AND (pi.mode NOT IN (2, 3) OR d.sysdb = (pi.mode = 3)) END
), named AS (
    SELECT c.policy_id, d2.database_id, d2.name, repo_sql_server_name(s2.name, i2.name) AS instance_name
      FROM covered c
      JOIN databases d ON d.database_id = c.database_id
      JOIN instances i ON i.instance_id = d.instance_id
      JOIN servers sv ON sv.server_id = i.server_id
      JOIN servers s2 ON lower(split_part(s2.name, ',', 1)) = lower(split_part(sv.name, ',', 1))
      JOIN instances i2 ON i2.server_id = s2.server_id AND lower(i2.name) = lower(i.name)
      JOIN databases d2 ON d2.instance_id = i2.instance_id AND lower(d2.name) = lower(d.name)
), operations AS (
    SELECT DISTINCT ON (o.policy_id, o.operation_type) o.*, l.location_id, l.location_type, l.archive_location
      FROM policy_operations o JOIN policy_operation_locations l ON l.operation_id = o.operation_id
     ORDER BY o.policy_id, o.operation_type, o.operation_id DESC, l.location_id DESC
)
SELECT n.instance_name, n.database_id, n.name, p.policy_guid, p.name, o.location_type,
       CASE WHEN o.location_type = 2
            THEN concat_ws('|', o.archive_location, (SELECT string_agg(x.path, '|' ORDER BY x.path_id)
                                                       FROM policy_operation_location_paths x WHERE x.location_id = o.location_id))
            ELSE coalesce(o.archive_location, '') END,
       o.operation_type, coalesce(o.encryption_type, 0), s.occurrence_type, s.every, s.days_of_week,
       s.use_same_day_per_month, s.day_of_month, s.monthly_occurrence_ordinal, s.monthly_occurrence_ordinal_type,
       s.once_per_day, s.start_time, s.end_time, s.times_per_day, s.times_per_day_timeframe, s.has_end_date,
       s.active_start_date, s.active_end_date
  FROM named n
  JOIN policies p ON p.policy_id = n.policy_id AND p.type = 1
  JOIN operations o ON o.policy_id = p.policy_id
  JOIN policy_operation_schedules s ON s.policy_id = p.policy_id AND s.operation_id = o.operation_id
 WHERE (o.operation_type = 1 AND p.full_enabled) OR (o.operation_type = 2 AND p.diff_enabled) OR (o.operation_type = 3 AND p.log_enabled)
 ORDER BY lower(p.name), n.database_id, o.operation_type;
$$;
