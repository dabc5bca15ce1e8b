CREATE TABLE IF NOT EXISTS gtfs.new_shape (
    trip_id text,
    sequence integer,
    latitude double precision,
    longitude double precision,
    realtime_feed_id bigint,
    PRIMARY KEY (trip_id, sequence)
);
