CREATE OR REPLACE FUNCTION gtfs.active_route_ids_for_line(p_line_planning_number text)
RETURNS TABLE(route_id text)
LANGUAGE sql STABLE AS $$
    SELECT r.id
    FROM gtfs.route r
    LEFT JOIN gtfs.agency a ON a.id = r.agency_id
    WHERE r.ndov_line_planning_number = p_line_planning_number
      AND EXISTS (
          SELECT 1
          FROM gtfs.trip t
          WHERE t.route_id = r.id
            AND gtfs.is_service_active(t.service_id,
                    COALESCE((now() AT TIME ZONE NULLIF(a.timezone, ''))::date, current_date)))
    ORDER BY r.id;
$$;
