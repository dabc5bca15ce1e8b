CREATE OR REPLACE VIEW gtfs.gtfs_stop_lookup AS
SELECT gtfs_stop_id, array_agg(DISTINCT ndov_user_stop_code ORDER BY ndov_user_stop_code) AS ndov_user_stop_codes
FROM gtfs.ndov_stop_lookup
GROUP BY gtfs_stop_id;
