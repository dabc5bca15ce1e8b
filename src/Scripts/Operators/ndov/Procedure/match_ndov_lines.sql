CREATE OR REPLACE PROCEDURE gtfs.match_ndov_lines()
LANGUAGE sql AS $$
    UPDATE gtfs.route
    SET ndov_line_planning_number = COALESCE(NULLIF(short_name, ''), id)
    WHERE ndov_line_planning_number IS DISTINCT FROM COALESCE(NULLIF(short_name, ''), id);
$$;
