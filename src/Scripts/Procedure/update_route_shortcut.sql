CREATE OR REPLACE PROCEDURE gtfs.update_route_shortcut()
LANGUAGE sql AS $$
    UPDATE gtfs.route
    SET shortcut = COALESCE(NULLIF(short_name, ''), id)
    WHERE shortcut IS DISTINCT FROM COALESCE(NULLIF(short_name, ''), id);
$$;
