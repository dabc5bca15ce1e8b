-- Realtime state of one stop of a trip update: its own stop time update, else the delay of the last
-- earlier update carried forward (GTFS-realtime propagation; Skipped stops pass it on, NoData stops it).
-- Times given only as absolute instants become delays against the schedule of p_service_date in p_timezone.
CREATE OR REPLACE FUNCTION gtfs.delay_at_stop(p_realtime_feed_id bigint, p_trip_update_id text, p_trip_id text,
    p_stop_sequence integer, p_service_date date, p_timezone text)
RETURNS TABLE (schedule_relationship text, arrival_delay integer, departure_delay integer)
LANGUAGE sql STABLE AS $$
SELECT CASE WHEN us.stop_sequence = p_stop_sequence THEN COALESCE(u.schedule_relationship, 'Scheduled') ELSE 'Scheduled' END,
       CASE WHEN x.no_time THEN NULL WHEN us.stop_sequence = p_stop_sequence THEN COALESCE(x.a, x.d) ELSE COALESCE(x.d, x.a) END,
       CASE WHEN x.no_time THEN NULL ELSE COALESCE(x.d, x.a) END
FROM gtfs.stop_time_update u
JOIN gtfs.stop_time us ON us.trip_id = p_trip_id
     AND (us.stop_sequence = u.stop_sequence OR (u.stop_sequence IS NULL AND us.stop_id = u.stop_id))
CROSS JOIN LATERAL (SELECT
    lower(u.schedule_relationship) IN ('skipped', 'nodata', 'no_data') AS no_time,
    COALESCE(u.arrival_delay, (NULLIF(u.arrival_time, 0) - extract(epoch FROM
        (p_service_date + us.arrival_seconds * interval '1 second') AT TIME ZONE p_timezone))::int) AS a,
    COALESCE(u.departure_delay, (NULLIF(u.departure_time, 0) - extract(epoch FROM
        (p_service_date + us.departure_seconds * interval '1 second') AT TIME ZONE p_timezone))::int) AS d) x
WHERE u.realtime_feed_id = p_realtime_feed_id AND u.trip_update_id = p_trip_update_id
  AND us.stop_sequence <= p_stop_sequence
  AND (us.stop_sequence = p_stop_sequence OR lower(u.schedule_relationship) IS DISTINCT FROM 'skipped')
ORDER BY us.stop_sequence DESC, u.id DESC
LIMIT 1
$$;
