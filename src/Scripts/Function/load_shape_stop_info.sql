-- The stops of one trip in sequence. arrival_min (minutes from now to the aimed arrival) is set only
-- for the stops the vehicle has passed: those before the current stop of its newest position on this trip.
CREATE OR REPLACE FUNCTION gtfs.load_shape_stop_info(p_trip_key bigint, p_vehicle_label text)
RETURNS TABLE (arrival_min integer, stop_id text, stop_name text, sequence integer, latitude double precision, longitude double precision)
LANGUAGE sql STABLE AS $$
SELECT CASE WHEN st.stop_sequence < v.current_stop_sequence THEN
           floor(extract(epoch FROM COALESCE(v.trip_start_date, z.now_local::date)
                 + st.arrival_seconds * interval '1 second' - z.now_local) / 60)::int END,
       s.id, COALESCE(s.name, ''), st.stop_sequence, s.latitude, s.longitude
FROM gtfs.trip t
JOIN gtfs.route r ON r.id = t.route_id
LEFT JOIN gtfs.agency a ON a.id = r.agency_id
CROSS JOIN LATERAL (SELECT now() AT TIME ZONE COALESCE(NULLIF(a.timezone, ''), current_setting('TimeZone')) AS now_local) z
LEFT JOIN LATERAL (SELECT vp.current_stop_sequence, vp.trip_start_date FROM gtfs.vehicle_position vp
                   WHERE vp.vehicle_label = p_vehicle_label AND vp.trip_id = t.id
                   ORDER BY vp.timestamp DESC NULLS LAST, vp.id DESC LIMIT 1) v ON true
JOIN gtfs.stop_time st ON st.trip_id = t.id
JOIN gtfs.stop s ON s.id = st.stop_id
WHERE t.trip_pk = p_trip_key
ORDER BY st.stop_sequence
$$;
