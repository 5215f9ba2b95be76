-- Stand-in for SQL Server: what the commands' T-SQL needs from PostgreSQL. Loaded before src/db/*.sql.
create schema if not exists dbo;
do $$ begin execute format('alter database %I set search_path = dbo, public', current_database()); end $$;
set search_path = dbo, public;

-- isnull(a, b)
create function isnull(anycompatible, anycompatible) returns anycompatible
    language sql immutable as 'select coalesce($1, $2)';
create function isnull(boolean, integer) returns boolean
    language sql immutable as 'select coalesce($1, $2 <> 0)';

-- iif(condition, a, b)
create function iif(boolean, anycompatible, anycompatible) returns anycompatible
    language sql immutable as 'select case when $1 then $2 else $3 end';

-- sysutcdatetime()
create function sysutcdatetime() returns timestamp
    language sql stable as $$select now() at time zone 'utc'$$;

-- contains(column, condition): full-text search, here every term of "a AND b" as a case-insensitive substring
create function contains(text, text) returns boolean
    language sql immutable as
$$select bool_and($1 ilike '%' || trim(both '"*' from term) || '%')
  from regexp_split_to_table($2, '\s+and\s+', 'i') as term$$;

-- operator + on text
create operator + (leftarg = text, rightarg = text, function = textcat);

-- bit columns: boolean compared with and assigned from 0 and 1
create function bool_eq_int(boolean, integer) returns boolean
    language sql immutable as 'select $1 = ($2 <> 0)';
create function int_eq_bool(integer, boolean) returns boolean
    language sql immutable as 'select ($1 <> 0) = $2';
create function bool_ne_int(boolean, integer) returns boolean
    language sql immutable as 'select $1 <> ($2 <> 0)';
create operator = (leftarg = boolean, rightarg = integer, function = bool_eq_int, commutator = =, negator = <>);
create operator = (leftarg = integer, rightarg = boolean, function = int_eq_bool, commutator = =);
create operator <> (leftarg = boolean, rightarg = integer, function = bool_ne_int, negator = =);
update pg_cast set castcontext = 'a'
where castsource = 'integer'::regtype and casttarget = 'boolean'::regtype;

-- a number compared with text converts the text, failing when it is not a number
create function bigint_eq_text(bigint, text) returns boolean
    language sql immutable as 'select $1 = $2::bigint';
create operator = (leftarg = bigint, rightarg = text, function = bigint_eq_text, commutator = =);
create function text_eq_bigint(text, bigint) returns boolean
    language sql immutable as 'select $1::bigint = $2';
create operator = (leftarg = text, rightarg = bigint, function = text_eq_bigint, commutator = =);
