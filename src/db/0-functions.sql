-- For a trigger on a table whose "no reference" is NULL where the entity writes 0: the columns named as the
-- trigger's arguments store 0 as NULL.
create function ZeroAsNull() returns trigger
    language plpgsql as
$$
declare
    name text;
begin
    foreach name in array tg_argv
        loop
            if to_jsonb(new) ->> lower(name) = '0' then
                new := jsonb_populate_record(new, jsonb_build_object(lower(name), null));
            end if;
        end loop;
    return new;
end
$$;
