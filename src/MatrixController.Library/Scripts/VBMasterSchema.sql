-- VideoBank master (VBMaster) database tables that the Matrix Controller reads and writes, and its stored procedures (PostgreSQL).
-- They belong to the VBMaster product; they ship here so that the Matrix Controller's jobs can run against a database.
CREATE TABLE IF NOT EXISTS dbo.camerastreamsource (
    sourceid serial PRIMARY KEY,
    streamsource text,
    streamaddress text,
    active integer
);
CREATE TABLE IF NOT EXISTS dbo.encodeprofile (
    id serial PRIMARY KEY,
    channel integer,
    filename text,
    path text,
    alternativestreamurl text,
    dataip1 text,
    dataport1 integer,
    enableexternalrequest boolean,
    mmsaddress text,
    mmsport integer,
    production boolean,
    scheduledstartcr text,
    scheduledendcr text,
    setting1val text,
    setting5val text,
    setting8val text,
    setting10val text,
    streamstatus text
);
CREATE TABLE IF NOT EXISTS dbo.encodeprofilestatus (
    encodeprofilestatus_id serial PRIMARY KEY,
    encodeprofile_id integer NOT NULL,
    encodeprofilestatus_isstreaming boolean,
    encodeprofilestatus_isimageenable boolean
);
CREATE TABLE IF NOT EXISTS dbo.encodeprofileklv (
    id serial PRIMARY KEY,
    encodeprofileid integer NOT NULL,
    klvstreamsourceid integer NOT NULL
);
CREATE TABLE IF NOT EXISTS dbo.format (
    id serial PRIMARY KEY,
    isci text,
    format text,
    path text,
    filename text,
    fdate timestamp
);
CREATE TABLE IF NOT EXISTS dbo.imagegeneration (
    id serial PRIMARY KEY,
    channelid integer NOT NULL,
    imagefilename text,
    crdate timestamp
);
CREATE TABLE IF NOT EXISTS dbo.encodeprofileaudio (
    id serial PRIMARY KEY,
    encodeprofileid integer NOT NULL,
    audiostreamsourceid integer NOT NULL
);
CREATE TABLE IF NOT EXISTS dbo.audiostreamsource (
    audiostreamsourceid serial PRIMARY KEY,
    source_ip text,
    source_port text,
    restream_ip text,
    restream_port text
);
CREATE TABLE IF NOT EXISTS dbo.klvstreamsource (
    klvstreamsourceid serial PRIMARY KEY,
    klvtype text,
    source_ip text,
    source_port text,
    restream_ip text,
    restream_port text,
    capture boolean,
    production boolean
);
CREATE TABLE IF NOT EXISTS dbo.mainbank (
    id serial PRIMARY KEY,
    isci text,
    product text,
    client text
);
CREATE TABLE IF NOT EXISTS dbo.processingproducts (
    processingproductid serial PRIMARY KEY,
    productname text,
    productdate timestamp,
    processedstatus integer
);
CREATE TABLE IF NOT EXISTS dbo.processingproductsaudit (
    processingproductsauditid serial PRIMARY KEY,
    processingproductid integer NOT NULL,
    status integer,
    remarks text,
    crdate timestamp
);
CREATE TABLE IF NOT EXISTS dbo.streamlograw (
    streamlograwid serial PRIMARY KEY,
    id text,
    isci text,
    username text,
    location text,
    markin text,
    markout text,
    "offset" integer,
    processed integer,
    productdate timestamp,
    formatidkey bigint
);
CREATE TABLE IF NOT EXISTS dbo.systemservicesettings (
    id serial PRIMARY KEY,
    servicetype integer,
    serviceuniquesystemid integer,
    serviceservername text,
    serviceserverip text,
    servicecommandqueuename text,
    servicecontrolqueuename text,
    servicemsqueuename text,
    serviceguiinputqueuename text,
    serviceguioutputqueuename text,
    servicedbinformationrequestqueuename text,
    servicedbinformationupdatequeuename text,
    lastupdateddate timestamp
);
CREATE TABLE IF NOT EXISTS dbo.telemetrystreamsearch_edits (
    id serial PRIMARY KEY,
    isci text,
    searchisci text,
    edlposition integer,
    recin text,
    recinframe integer,
    recout text,
    recoutframe integer,
    editin text,
    editinframe integer,
    editout text,
    editoutframe integer,
    searchisciin text,
    searchisciinframe integer,
    searchisciout text,
    searchiscioutframe integer,
    processed smallint
);
CREATE TABLE IF NOT EXISTS dbo.virtualloggerclient (
    id serial PRIMARY KEY,
    machineip text,
    isactive boolean,
    encodeprofile_id integer,
    restreamerprofile_id integer
);
CREATE TABLE IF NOT EXISTS dbo.restreamerprofile (
    id serial PRIMARY KEY,
    name text,
    sendcommand text,
    port text,
    recievedcommand text,
    description text
);
CREATE TABLE IF NOT EXISTS dbo.webroots (
    webrootid serial PRIMARY KEY,
    webformat text,
    webroot text,
    folderpath text
);
CREATE TABLE IF NOT EXISTS dbo.webvideosettings (
    webvideosettingsid serial PRIMARY KEY,
    webroot text,
    folderpath text
);
CREATE TABLE IF NOT EXISTS dbo.systemsettings (
    settingname text,
    settingdetail text,
    active integer
);
CREATE TABLE IF NOT EXISTS dbo.errorslog (
    errorslogid serial PRIMARY KEY,
    errormessage text,
    crdate timestamp
);
CREATE TABLE IF NOT EXISTS dbo.streamlogproducts (
    streamlogproductsidkey integer NOT NULL,
    isci text
);
CREATE TABLE IF NOT EXISTS dbo.streamlogproductsdata (
    streamlogproductsdataidkey integer NOT NULL,
    streamlogproductsidkey integer
);
CREATE TABLE IF NOT EXISTS dbo.telemetrystreamsensor (
    telemetrystreamsensorid serial PRIMARY KEY,
    klvstreamsourceid integer, crdate timestamp, timecode text, mn text, sa text, so text, ta text, "to" text,
    sl text, ai text, ih text, sadecimal numeric, sodecimal numeric, tadecimal numeric, todecimal numeric, rawdata text
);
CREATE TABLE IF NOT EXISTS dbo.telemetrystreamklv (
    telemetrystreamklvid serial PRIMARY KEY,
    baseisci text, "to" text, ta text, so text, sa text, sl text, sr text, se text, ih text, vt text,
    sadecimal numeric, sodecimal numeric, tadecimal numeric, todecimal numeric, crdate timestamp DEFAULT localtimestamp
);

-- target folders (TARGET FOLDER assets) with data between the two dates
CREATE OR REPLACE FUNCTION dbo.up_geo_tf_simple(startdate timestamp, enddate timestamp, minlon integer, minlat integer, maxlon integer, maxlat integer)
RETURNS TABLE ("isci" text) AS $$
    SELECT DISTINCT b.isci FROM dbo.mainbank b
    WHERE b.client = 'TARGET FOLDER'
      AND NOT EXISTS (SELECT 1 FROM dbo.format f WHERE f.isci = b.isci AND (f.fdate < startdate OR f.fdate > enddate))
    ORDER BY b.isci
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION dbo.addtelemetrystreamsensor(klvstreamsourceid integer, crdate timestamp, timecode text, mn text, sa text, so text,
    ta text, "to" text, sl text, ai text, ih text, sadecimal numeric, sodecimal numeric, tadecimal numeric, todecimal numeric, rawdata text)
RETURNS void AS $$
    INSERT INTO dbo.telemetrystreamsensor (klvstreamsourceid, crdate, timecode, mn, sa, so, ta, "to", sl, ai, ih, sadecimal, sodecimal, tadecimal, todecimal, rawdata)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16)
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION dbo.addtelemetrystreamklv(baseisci text, "to" text, ta text, so text, sa text, sl text, sr text, se text, ih text, vt text,
    sadecimal numeric, sodecimal numeric, tadecimal numeric, todecimal numeric)
RETURNS void AS $$
    INSERT INTO dbo.telemetrystreamklv (baseisci, "to", ta, so, sa, sl, sr, se, ih, vt, sadecimal, sodecimal, tadecimal, todecimal)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14)
$$ LANGUAGE sql;

-- sensor positions of a KLV stream source, oldest first
CREATE OR REPLACE FUNCTION dbo.sensordata_demodata(klvstreamsourceid integer)
RETURNS TABLE ("LATITUDE" text, "LONGITUDE" text, "HEIGHT" text, "SPEED" text, "HEADING" text, "ACADDR" text, "TIME_HR" text) AS $$
    SELECT s.sa, s.so, s.sl, s.ai, s.ih, s.mn, s.timecode FROM dbo.telemetrystreamsensor s
    WHERE s.klvstreamsourceid = $1
    ORDER BY s.telemetrystreamsensorid
$$ LANGUAGE sql;
