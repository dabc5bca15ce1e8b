CREATE OR REPLACE VIEW gtfs.route_to_line_lookup AS
SELECT id AS route_id, ndov_line_planning_number
FROM gtfs.route
WHERE ndov_line_planning_number IS NOT NULL;
