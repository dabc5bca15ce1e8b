-- The last stop of each trip, per route.
CREATE OR REPLACE VIEW gtfs.route_destinations AS
SELECT t.route_id,
       t.id AS trip_id,
       s.id AS stop_id,
       s.name AS stop_name
FROM gtfs.trip t
JOIN gtfs.trip_endpoint e ON e.trip_pk = t.trip_pk
JOIN gtfs.stop s ON s.stop_pk = e.last_stop_pk;
