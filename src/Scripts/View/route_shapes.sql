-- One row per shape point of each trip of each route.
CREATE OR REPLACE VIEW gtfs.route_shapes AS
SELECT r.id AS route_id,
       r.long_name AS route_name,
       r.short_name,
       r.shortcut,
       r.color,
       t.id AS trip_id,
       sh.id AS shape_id,
       sh.sequence,
       sh.latitude,
       sh.longitude,
       sh.distance_travelled
FROM gtfs.route r
JOIN gtfs.trip t ON t.route_id = r.id
JOIN gtfs.shape sh ON sh.id = t.shape_id;
