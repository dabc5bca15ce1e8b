CREATE OR REPLACE PROCEDURE gtfs.update_realtime_feed(p_id bigint)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE gtfs.vehicle_position v
    SET trip_pk = COALESCE(v.trip_pk, (SELECT t.trip_pk FROM gtfs.trip t WHERE t.id = v.trip_id)),
        route_pk = COALESCE(v.route_pk, (SELECT r.route_pk FROM gtfs.route r WHERE r.id = v.trip_route_id)),
        stop_pk = COALESCE(v.stop_pk, (SELECT s.stop_pk FROM gtfs.stop s WHERE s.id = v.stop_id))
    WHERE v.realtime_feed_id = p_id
      AND (v.trip_pk IS NULL OR v.route_pk IS NULL OR v.stop_pk IS NULL);

    UPDATE gtfs.trip_update u
    SET trip_pk = COALESCE(u.trip_pk, (SELECT t.trip_pk FROM gtfs.trip t WHERE t.id = u.trip_id)),
        route_pk = COALESCE(u.route_pk, (SELECT r.route_pk FROM gtfs.route r WHERE r.id = u.route_id))
    WHERE u.realtime_feed_id = p_id
      AND (u.trip_pk IS NULL OR u.route_pk IS NULL);

    UPDATE gtfs.stop_time_update s
    SET stop_pk = COALESCE(s.stop_pk, (SELECT st.stop_pk FROM gtfs.stop st WHERE st.id = s.stop_id)),
        trip_update_pk = COALESCE(s.trip_update_pk,
            (SELECT max(u.trip_update_pk) FROM gtfs.trip_update u
             WHERE u.id = s.trip_update_id AND u.realtime_feed_id = p_id))
    WHERE s.realtime_feed_id = p_id
      AND (s.stop_pk IS NULL OR s.trip_update_pk IS NULL);

    UPDATE gtfs.realtime_feed SET code = 'ready' WHERE id = p_id;

    PERFORM pg_notify('realtime_import_finished', p_id::text);
END;
$$;
