CREATE TABLE IF NOT EXISTS gtfs.stop_time (
    trip_id text,
    stop_sequence integer,
    trip_pk bigint,
    stop_id text,
    stop_pk bigint,
    stop_headsign text,
    arrival_time time,
    arrival_seconds integer,
    departure_time time,
    departure_seconds integer,
    pickup_type text,
    drop_off_type text,
    shape_dist_travelled double precision,
    timepoint_type text,
    PRIMARY KEY (trip_id, stop_sequence)
);
