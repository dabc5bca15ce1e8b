CREATE OR REPLACE VIEW gtfs.line_to_route_lookup AS
SELECT ndov_line_planning_number, array_agg(id ORDER BY id) AS route_ids
FROM gtfs.route
WHERE ndov_line_planning_number IS NOT NULL
GROUP BY ndov_line_planning_number;
