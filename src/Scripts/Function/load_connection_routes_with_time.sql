-- Today's departures at p_stop_id of routes other than p_route_id from the arrival time on
-- (p_arrival_time is TimeSpan text: '08:05:00' or '1.02:00:00'). A transfer rule at the stop that
-- matches the arriving route and the departing route/trip applies: NotPossible drops the departure,
-- MinimumTime needs minimum_transfer_time seconds. Realtime delays from the newest trip update,
-- whose cancelled trips and skipped stops are left out; times are times of day.
CREATE OR REPLACE FUNCTION gtfs.load_connection_routes_with_time(p_stop_id text, p_route_id text, p_arrival_time text)
RETURNS TABLE (agency_id text, agency_name text, route_id text, route_short_name text, route_long_name text,
    route_shortcut text, route_type text, trip_id text, stop_id text, stop_sequence integer,
    aimed_arrival_time time, expected_arrival_time time, arrival_delay integer,
    aimed_departure_time time, expected_departure_time time, departure_delay integer, min_transfer_time integer)
LANGUAGE sql STABLE AS $$
SELECT COALESCE(r.agency_id, ''), COALESCE(a.name, ''), r.id, COALESCE(r.short_name, ''), COALESCE(r.long_name, ''),
       r.shortcut, COALESCE(r.type, ''), t.id, st.stop_id, st.stop_sequence,
       ((st.arrival_seconds % 86400) * interval '1 second')::time,
       (((st.arrival_seconds + rt.arrival_delay) % 86400 + 86400) % 86400 * interval '1 second')::time,
       rt.arrival_delay,
       ((st.departure_seconds % 86400) * interval '1 second')::time,
       (((st.departure_seconds + rt.departure_delay) % 86400 + 86400) % 86400 * interval '1 second')::time,
       rt.departure_delay,
       COALESCE(tr.minimum_transfer_time, 0)
FROM gtfs.stop_time st
JOIN gtfs.trip t ON t.id = st.trip_id
JOIN gtfs.route r ON r.id = t.route_id
LEFT JOIN gtfs.agency a ON a.id = r.agency_id
CROSS JOIN LATERAL (SELECT COALESCE(NULLIF(a.timezone, ''), current_setting('TimeZone')) AS tz) z
CROSS JOIN LATERAL (SELECT (now() AT TIME ZONE z.tz)::date AS today,
                           extract(epoch FROM regexp_replace(p_arrival_time, '^(-?\d+)\.', '\1 days ')::interval) AS arrival) p
LEFT JOIN LATERAL (SELECT u.realtime_feed_id, u.id, u.schedule_relationship FROM gtfs.trip_update u WHERE u.trip_id = t.id
                   ORDER BY u.realtime_feed_id DESC, u.timestamp DESC NULLS LAST, u.trip_update_pk DESC LIMIT 1) tu ON true
LEFT JOIN LATERAL gtfs.delay_at_stop(tu.realtime_feed_id, tu.id, t.id, st.stop_sequence, p.today, z.tz) rt ON true
LEFT JOIN LATERAL (SELECT x.transfer_type, x.minimum_transfer_time FROM gtfs.transfer x
                   WHERE x.from_stop_id = p_stop_id AND x.to_stop_id = p_stop_id
                     AND COALESCE(x.from_trip_id, '') = ''
                     AND COALESCE(x.from_route_id, '') IN ('', p_route_id)
                     AND COALESCE(x.to_route_id, '') IN ('', r.id)
                     AND COALESCE(x.to_trip_id, '') IN ('', t.id)
                   ORDER BY (COALESCE(x.to_trip_id, '') <> '') DESC,
                            (COALESCE(x.from_route_id, '') <> '')::int + (COALESCE(x.to_route_id, '') <> '')::int DESC
                   LIMIT 1) tr ON true
WHERE st.stop_id = p_stop_id
  AND t.route_id IS DISTINCT FROM p_route_id
  AND gtfs.is_service_active(t.service_id, p.today)
  AND tu.schedule_relationship IS DISTINCT FROM 'Canceled'
  AND lower(rt.schedule_relationship) IS DISTINCT FROM 'skipped'
  AND COALESCE(tr.transfer_type, '') <> 'NotPossible'
  AND st.departure_seconds + COALESCE(rt.departure_delay, 0) >= p.arrival
      + CASE WHEN tr.transfer_type = 'MinimumTime' THEN COALESCE(tr.minimum_transfer_time, 0) ELSE 0 END
$$;
