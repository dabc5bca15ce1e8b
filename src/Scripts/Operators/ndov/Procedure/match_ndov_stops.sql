CREATE OR REPLACE PROCEDURE gtfs.match_ndov_stops()
LANGUAGE plpgsql AS $$
DECLARE
    v_count bigint;
BEGIN
    DELETE FROM gtfs.ndov_stop_lookup;
    INSERT INTO gtfs.ndov_stop_lookup (ndov_user_stop_code, gtfs_stop_id)
    SELECT code, id FROM gtfs.stop WHERE NULLIF(code, '') IS NOT NULL;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    PERFORM pg_notify('ndov_stop_mapping_changed', v_count::text);
END;
$$;
