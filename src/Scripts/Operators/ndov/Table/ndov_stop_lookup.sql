CREATE TABLE IF NOT EXISTS gtfs.ndov_stop_lookup (
    ndov_user_stop_code text NOT NULL,
    gtfs_stop_id text NOT NULL
);
