CREATE OR REPLACE PROCEDURE gtfs.cleanup_realtime_all(p_limit integer)
LANGUAGE plpgsql AS $$
DECLARE
    v_oldest_kept bigint;
BEGIN
    SELECT COALESCE(min(id), 9223372036854775807) INTO v_oldest_kept
    FROM (SELECT id FROM gtfs.realtime_feed ORDER BY id DESC LIMIT greatest(p_limit, 0)) k;

    DELETE FROM gtfs.stop_time_update WHERE realtime_feed_id < v_oldest_kept;
    DELETE FROM gtfs.trip_update WHERE realtime_feed_id < v_oldest_kept;
    DELETE FROM gtfs.vehicle_position WHERE realtime_feed_id < v_oldest_kept;
    DELETE FROM gtfs.entity_selector WHERE realtime_feed_id < v_oldest_kept;
    DELETE FROM gtfs.alert WHERE realtime_feed_id < v_oldest_kept;
    DELETE FROM gtfs.new_shape WHERE realtime_feed_id < v_oldest_kept;
    DELETE FROM gtfs.realtime_feed WHERE id < v_oldest_kept;
END;
$$;
