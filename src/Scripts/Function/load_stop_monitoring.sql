-- For each vehicle's current position on a timetable trip: the trip's calls from its current stop on,
-- with aimed times (service date + timetable seconds, agency time zone) and realtime times from the
-- newest trip update. NULL arguments do not filter; p_stop_id keeps only the call at that stop.
-- direction_id is the DirectionType value of trip.direction (None = -1).
-- plpgsql because it reads the view gtfs.vehicle_position_current, created after the functions.
CREATE OR REPLACE FUNCTION gtfs.load_stop_monitoring(p_agency_id text DEFAULT NULL, p_vehicle_label text DEFAULT NULL, p_stop_id text DEFAULT NULL)
RETURNS TABLE (
    stop_id text, stop_sequence integer, stop_name text, stop_platform_name text, stop_platform_code text, tts_stop_name text,
    stop_longitude double precision, stop_latitude double precision, stop_schedule_relationship text,
    route_id text, route_short_name text, route_long_name text, route_description text, route_shortcut text,
    route_type text, route_color text, route_text_color text,
    trip_id text, trip_schedule_relationship text, trip_headsign text, direction_id integer,
    aimed_arrival_date timestamp, aimed_departure_date timestamp, expected_arrival_date timestamp, expected_departure_date timestamp,
    origin_stop_id text, origin_stop_name text, origin_departure_date timestamp,
    destination_stop_id text, destination_stop_name text, destination_arrival_date timestamp,
    position_longitude double precision, position_latitude double precision, position_bearing double precision, position_speed double precision,
    agency_id text, block_id bigint, shape_id text, vehicle_label text, journey_id text,
    congestion_level text, occupancy_status text, current_status text, current_stop_sequence integer,
    arrival_delay integer, departure_delay integer, arrival_min integer, shape_dist_travelled double precision,
    recorded_at timestamp, bikes_allowed text, wheelchair_boarding text, version text, trip_pk bigint, stop_pk bigint)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
BEGIN
RETURN QUERY
SELECT s.id, st.stop_sequence, COALESCE(s.name, ''),
       CASE WHEN NULLIF(s.platform_code, '') IS NOT NULL THEN s.name || ' ' || s.platform_code END,
       s.platform_code, s.tts_name,
       s.longitude, s.latitude, COALESCE(rt.schedule_relationship, 'Scheduled'),
       r.id, COALESCE(r.short_name, ''), COALESCE(r.long_name, ''), COALESCE(r.description, ''), r.shortcut,
       COALESCE(r.type, ''), COALESCE(r.color, ''), COALESCE(r.text_color, ''),
       t.id, COALESCE(tu.schedule_relationship, 'Scheduled'), COALESCE(NULLIF(t.headsign, ''), ds.name, ''),
       CASE t.direction WHEN 'OneDirection' THEN 0 WHEN 'OppositeDirection' THEN 1 ELSE -1 END,
       x.aimed_arr, x.aimed_dep,
       x.aimed_arr + rt.arrival_delay * interval '1 second',
       x.aimed_dep + rt.departure_delay * interval '1 second',
       os.id, COALESCE(os.name, ''), d.day + e.first_departure_seconds * interval '1 second',
       ds.id, COALESCE(ds.name, ''), d.day + e.last_arrival_seconds * interval '1 second',
       COALESCE(vp.position_longitude, 0), COALESCE(vp.position_latitude, 0),
       COALESCE(vp.position_bearing, 0), COALESCE(vp.position_speed, 0),
       COALESCE(r.agency_id, ''), COALESCE(t.block_id, 0), COALESCE(t.shape_id, ''), vp.vehicle_label,
       COALESCE(NULLIF(t.short_name, ''), t.id),
       COALESCE(vp.congestion_level, ''), COALESCE(vp.occupancy_status, ''), COALESCE(vp.current_status, ''),
       COALESCE(vp.current_stop_sequence, 0),
       COALESCE(rt.arrival_delay, 0), COALESCE(rt.departure_delay, 0),
       CASE WHEN x.arr >= z.now_local THEN floor(extract(epoch FROM x.arr - z.now_local) / 60)::int END,
       st.shape_dist_travelled,
       to_timestamp(COALESCE(NULLIF(vp.timestamp, 0), extract(epoch FROM now()))) AT TIME ZONE z.tz,
       t.bikes_allowed,
       CASE s.wheelchair_boarding WHEN 'Unknown' THEN '0' WHEN 'Available' THEN '1' WHEN 'NotAvailable' THEN '2'
            ELSE COALESCE(s.wheelchair_boarding, '0') END,
       COALESCE(vp.version, ''), t.trip_pk, s.stop_pk
FROM gtfs.vehicle_position_current vp
JOIN gtfs.trip t ON t.id = vp.trip_id
JOIN gtfs.route r ON r.id = t.route_id
LEFT JOIN gtfs.agency a ON a.id = r.agency_id
JOIN gtfs.trip_endpoint e ON e.trip_pk = t.trip_pk
JOIN gtfs.stop os ON os.stop_pk = e.first_stop_pk
JOIN gtfs.stop ds ON ds.stop_pk = e.last_stop_pk
LEFT JOIN LATERAL (SELECT u.* FROM gtfs.trip_update u WHERE u.trip_id = t.id
                   ORDER BY u.realtime_feed_id DESC, u.timestamp DESC NULLS LAST, u.trip_update_pk DESC LIMIT 1) tu ON true
CROSS JOIN LATERAL (SELECT COALESCE(NULLIF(a.timezone, ''), current_setting('TimeZone')) AS tz,
                           now() AT TIME ZONE COALESCE(NULLIF(a.timezone, ''), current_setting('TimeZone')) AS now_local) z
CROSS JOIN LATERAL (SELECT COALESCE(vp.trip_start_date, tu.trip_start_date, z.now_local::date) AS day) d
JOIN gtfs.stop_time st ON st.trip_id = t.id AND st.stop_sequence >= COALESCE(vp.current_stop_sequence, 0)
JOIN gtfs.stop s ON s.id = st.stop_id
LEFT JOIN LATERAL gtfs.delay_at_stop(tu.realtime_feed_id, tu.id, t.id, st.stop_sequence, d.day, z.tz) rt ON true
CROSS JOIN LATERAL (SELECT d.day + st.arrival_seconds * interval '1 second' AS aimed_arr,
                           d.day + st.departure_seconds * interval '1 second' AS aimed_dep,
                           d.day + (st.arrival_seconds + COALESCE(rt.arrival_delay, 0)) * interval '1 second' AS arr) x
WHERE (p_agency_id IS NULL OR r.agency_id = p_agency_id)
  AND (p_vehicle_label IS NULL OR vp.vehicle_label = p_vehicle_label)
  AND (p_stop_id IS NULL OR st.stop_id = p_stop_id)
ORDER BY vp.vehicle_label, st.stop_sequence;
END
$$;
