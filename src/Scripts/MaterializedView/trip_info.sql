CREATE MATERIALIZED VIEW IF NOT EXISTS gtfs.trip_info AS
SELECT t.id AS trip_id,
       COALESCE(t.route_id, '') AS route_id,
       COALESCE(t.short_name, '') AS trip_name,
       COALESCE(t.bikes_allowed, '') AS bikes_allowed,
       COALESCE(t.headsign, '') AS trip_headsign,
       t.block_id,
       COALESCE(r.agency_id, '') AS agency_id,
       COALESCE(r.short_name, '') AS route_short_name,
       COALESCE(r.long_name, '') AS route_long_name,
       COALESCE(r.color, '') AS route_color,
       COALESCE(r.text_color, '') AS route_text_color,
       COALESCE(r.description, '') AS route_description,
       e.first_stop_sequence,
       fs.id AS first_stop_id,
       e.first_departure_time,
       COALESCE(fs.name, '') AS first_stop_stop_name,
       e.last_stop_sequence,
       ls.id AS last_stop_id,
       e.last_arrival_time,
       COALESCE(ls.name, '') AS last_stop_stop_name
FROM gtfs.trip t
JOIN gtfs.trip_endpoint e ON e.trip_pk = t.trip_pk
JOIN gtfs.stop fs ON fs.stop_pk = e.first_stop_pk
JOIN gtfs.stop ls ON ls.stop_pk = e.last_stop_pk
LEFT JOIN gtfs.route r ON r.id = t.route_id;
CREATE UNIQUE INDEX IF NOT EXISTS trip_info_trip_id_idx ON gtfs.trip_info (trip_id);
