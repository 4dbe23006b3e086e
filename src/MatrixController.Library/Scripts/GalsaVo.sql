-- The Matrix Controller's own objects in a VBMaster database (PostgreSQL)

-- removes an ARCHIVE mission: its format and main bank rows
CREATE OR REPLACE FUNCTION dbo.mc_spmissionpurge(product_name text, processnum integer) RETURNS void AS $$
    DELETE FROM dbo.format WHERE isci IN (SELECT isci FROM dbo.mainbank WHERE client = 'ARCHIVE' AND product = $1);
    DELETE FROM dbo.mainbank WHERE client = 'ARCHIVE' AND product = $1;
$$ LANGUAGE sql;

-- removes a target folder: its format and main bank rows
CREATE OR REPLACE FUNCTION dbo.mc_sptargetfolderpurge(product_name text, processnum integer) RETURNS void AS $$
    DELETE FROM dbo.format WHERE isci = $1;
    DELETE FROM dbo.mainbank WHERE client = 'TARGET FOLDER' AND isci = $1;
$$ LANGUAGE sql;
