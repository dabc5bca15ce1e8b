CREATE OR REPLACE PROCEDURE gtfs.match_ndov_stops()
LANGUAGE plpgsql AS $$
BEGIN
    -- An NDOV user stop code is the GTFS stop_code; the lookup is rebuilt, and the channel raised,
    -- only when that mapping differs from the stored one.
    IF EXISTS ((SELECT code, id FROM gtfs.stop WHERE NULLIF(code, '') IS NOT NULL
                EXCEPT SELECT ndov_user_stop_code, gtfs_stop_id FROM gtfs.ndov_stop_lookup)
               UNION ALL
               (SELECT ndov_user_stop_code, gtfs_stop_id FROM gtfs.ndov_stop_lookup
                EXCEPT SELECT code, id FROM gtfs.stop WHERE NULLIF(code, '') IS NOT NULL)) THEN
        DELETE FROM gtfs.ndov_stop_lookup;
        INSERT INTO gtfs.ndov_stop_lookup (ndov_user_stop_code, gtfs_stop_id)
        SELECT code, id FROM gtfs.stop WHERE NULLIF(code, '') IS NOT NULL;
        PERFORM pg_notify('ndov_stop_mapping_changed', 'match_ndov_stops');
    END IF;
END;
$$;
