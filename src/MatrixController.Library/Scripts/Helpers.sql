-- PostgreSQL helpers that the SQL of the Matrix Controller expects from SQL Server
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE OR REPLACE FUNCTION dbo.getdate() RETURNS timestamp AS $$ SELECT localtimestamp $$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION dbo.charindex(text, text) RETURNS integer AS $$ SELECT strpos($2, $1) $$ LANGUAGE sql IMMUTABLE;

CREATE OR REPLACE FUNCTION dbo.text_concat(text, text) RETURNS text AS $$ SELECT $1 || $2 $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION dbo.bool_eq_int(boolean, integer) RETURNS boolean AS $$ SELECT $1 = ($2 <> 0) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION dbo.int_eq_bool(integer, boolean) RETURNS boolean AS $$ SELECT ($1 <> 0) = $2 $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION dbo.bool_ne_int(boolean, integer) RETURNS boolean AS $$ SELECT $1 <> ($2 <> 0) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION dbo.int_ne_bool(integer, boolean) RETURNS boolean AS $$ SELECT ($1 <> 0) <> $2 $$ LANGUAGE sql IMMUTABLE;

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator o JOIN pg_namespace n ON n.oid = o.oprnamespace WHERE n.nspname = 'dbo' AND o.oprname = '+') THEN
        CREATE OPERATOR dbo.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = dbo.text_concat);
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_operator o JOIN pg_namespace n ON n.oid = o.oprnamespace WHERE n.nspname = 'dbo' AND o.oprname = '=') THEN
        CREATE OPERATOR dbo.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.bool_eq_int);
        CREATE OPERATOR dbo.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.int_eq_bool);
        CREATE OPERATOR dbo.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.bool_ne_int);
        CREATE OPERATOR dbo.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.int_ne_bool);
    END IF;
END $$;
