-- Configuration database of the Matrix Controller (PostgreSQL): tables, settings and stored procedures
CREATE TABLE IF NOT EXISTS dbo.activeuser (
    activeuser_id serial PRIMARY KEY,
    activeuser_name text,
    activeuser_machinename text,
    activeuser_isdeleted boolean
);
CREATE TABLE IF NOT EXISTS dbo.appconfig (
    appconfig_id serial PRIMARY KEY,
    appconfig_key text,
    appconfig_value text
);
CREATE TABLE IF NOT EXISTS dbo.appprocess (
    appprocess_id serial PRIMARY KEY,
    servernameid integer NOT NULL,
    appprocess_name text,
    appprocess_description text,
    appprocess_pid integer NOT NULL,
    appprocess_version text,
    appprocess_isdeleted boolean
);
CREATE TABLE IF NOT EXISTS dbo.component (
    componentid serial PRIMARY KEY,
    componentclassid integer NOT NULL,
    servernameid integer NOT NULL,
    componentversion text,
    component_configuration text,
    component_configurationisapplied boolean,
    component_isinstalled boolean,
    component_location text,
    component_logconfigapplied boolean,
    component_mode integer,
    component_servicerequest smallint,
    component_servicestatus smallint
);
CREATE TABLE IF NOT EXISTS dbo.componentclass (
    componentclassid serial PRIMARY KEY,
    componentclassname text,
    componentclassdisplayname text,
    componenttypeid smallint,
    componentservicename text,
    componentservicetype smallint
);
CREATE TABLE IF NOT EXISTS dbo.dbserver (
    dbserver_id serial PRIMARY KEY,
    dbserver_servername text,
    dbserver_dbname text,
    dbserver_username text,
    dbserver_password text
);
CREATE TABLE IF NOT EXISTS dbo.externalapplication (
    externalapp_id serial PRIMARY KEY,
    externalapp_name text,
    externalapp_description text,
    externalapp_machine text,
    externalapp_version text,
    externalapp_running boolean
);
CREATE TABLE IF NOT EXISTS dbo.servername (
    servernameid serial PRIMARY KEY,
    servername text,
    serverprimaryipaddress text,
    serveruserid text,
    serveruserpw text,
    server_description text,
    server_isdeleted boolean NOT NULL DEFAULT false,
    serveragentheartbeat timestamp
);
CREATE TABLE IF NOT EXISTS dbo.sysaudit (
    sysaudit_id serial PRIMARY KEY,
    sysaudit_action text,
    sysaction_description text,
    sysaudit_class text,
    sysaudit_crby text,
    sysaudit_crdate timestamp DEFAULT localtimestamp,
    sysaudit_status integer,
    sysaudit_isdeleted boolean
);
CREATE TABLE IF NOT EXISTS dbo.syslogger (
    syslogger_id serial PRIMARY KEY,
    servernameid integer,
    servername text,
    source_id integer,
    syslogger_type text,
    syslogger_application text,
    syslogger_message text,
    syslogger_crdate timestamp,
    syslogger_markread boolean
);
CREATE TABLE IF NOT EXISTS dbo.system (
    system_id serial PRIMARY KEY,
    system_name text,
    system_description text,
    dbserver_id integer,
    system_errorlogdb integer,
    system_logfilelevel smallint,
    system_logviewerlevel smallint,
    system_isdeleted boolean
);
CREATE TABLE IF NOT EXISTS dbo.systemcomponent (
    systemcomponent_id serial PRIMARY KEY,
    system_id integer NOT NULL,
    componentid integer NOT NULL
);
CREATE TABLE IF NOT EXISTS dbo.template (
    template_id serial PRIMARY KEY,
    template_servername text,
    template_content text
);

INSERT INTO dbo.appconfig (appconfig_key, appconfig_value)
SELECT k, '' FROM (VALUES ('ImportConfig'), ('NlogAddress')) AS s(k)
WHERE NOT EXISTS (SELECT 1 FROM dbo.appconfig a WHERE a.appconfig_key = s.k);

-- log rows of the chosen servers (comma-separated ids, null or -1 for all) and applications (quoted,
-- comma-separated; none for all), and the rows of the error log DB source (whatever their server), of the chosen
-- levels and dates, unread only for notifications (never marked is unread); newest first, numCount rows, or
-- selRange rows older than selID when paging
CREATE OR REPLACE FUNCTION dbo.spgetsyslogger(servers text, selid integer, selrange integer, numcount integer, errorlogdb integer,
    levels text, applications text, datefrom timestamp, dateto timestamp, isnotification boolean)
RETURNS TABLE ("SysLogger_Id" integer, "ServerNameID" integer, "ServerName" text, "Source_Id" integer, "SysLogger_Type" text,
    "SysLogger_Application" text, "SysLogger_Message" text, "SysLogger_CrDate" timestamp, "SysLogger_MarkRead" boolean) AS $$
    SELECT l.syslogger_id, l.servernameid, l.servername, l.source_id, l.syslogger_type, l.syslogger_application,
        l.syslogger_message, l.syslogger_crdate, coalesce(l.syslogger_markread, false)
    FROM dbo.syslogger l
    WHERE ((servers IS NULL OR servers = '-1' OR l.servernameid::text = ANY (string_to_array(servers, ',')))
           AND (coalesce(applications, '') = ''
                OR l.syslogger_application = ANY (string_to_array(replace(applications, '''', ''), ',')))
           OR (errorlogdb > 0 AND l.source_id = errorlogdb))
      AND l.syslogger_type = ANY (string_to_array(replace(levels, '''', ''), ','))
      AND (datefrom IS NULL OR l.syslogger_crdate >= datefrom)
      AND (dateto IS NULL OR l.syslogger_crdate <= dateto)
      AND (NOT coalesce(isnotification, false) OR coalesce(l.syslogger_markread, false) = false)
      AND (coalesce(selid, -1) <= 0 OR l.syslogger_id < selid)
    ORDER BY l.syslogger_id DESC
    LIMIT CASE WHEN coalesce(selid, -1) > 0 THEN selrange ELSE numcount END
$$ LANGUAGE sql;

-- log rows of one component: its server, written by its application
CREATE OR REPLACE FUNCTION dbo.spmessagelogger(componentid integer)
RETURNS TABLE ("SysLogger_Id" integer, "ServerNameID" integer, "ServerName" text, "Source_Id" integer, "SysLogger_Type" text,
    "SysLogger_Application" text, "SysLogger_Message" text, "SysLogger_CrDate" timestamp, "SysLogger_MarkRead" boolean) AS $$
    SELECT l.syslogger_id, l.servernameid, l.servername, l.source_id, l.syslogger_type, l.syslogger_application,
        l.syslogger_message, l.syslogger_crdate, l.syslogger_markread
    FROM dbo.syslogger l
    JOIN dbo.component c ON c.componentid = spmessagelogger.componentid AND c.servernameid = l.servernameid
    JOIN dbo.componentclass cc ON cc.componentclassid = c.componentclassid
    WHERE l.syslogger_application IN (cc.componentclassname, cc.componentservicename)
    ORDER BY l.syslogger_id DESC
$$ LANGUAGE sql;
