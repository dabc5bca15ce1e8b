-- Timetable calls from now until the end of today's service day, for services active today in the agency's time zone.
CREATE OR REPLACE VIEW gtfs.static_stop_monitoring AS
SELECT st.stop_id,
       s.name AS stop_name,
       st.stop_sequence,
       st.shape_dist_travelled,
       t.id AS trip_id,
       COALESCE(t.headsign, '') AS trip_headsign,
       COALESCE(t.shape_id, '') AS shape_id,
       COALESCE(t.block_id, 0) AS block_id,
       n.today + st.arrival_seconds * interval '1 second' AS aimed_arrival_date,
       n.today + st.departure_seconds * interval '1 second' AS aimed_departure_date,
       n.today + st.arrival_seconds * interval '1 second' AS nearest_arrival_time
FROM gtfs.trip t
JOIN gtfs.route r ON r.id = t.route_id
LEFT JOIN gtfs.agency a ON a.id = r.agency_id
CROSS JOIN LATERAL (SELECT now() AT TIME ZONE COALESCE(NULLIF(a.timezone, ''), current_setting('TimeZone')) AS now_local) z
CROSS JOIN LATERAL (SELECT z.now_local::date AS today) n
JOIN gtfs.stop_time st ON st.trip_id = t.id
JOIN gtfs.stop s ON s.id = st.stop_id
WHERE gtfs.is_service_active(t.service_id, n.today)
  AND n.today + st.arrival_seconds * interval '1 second' >= z.now_local;
