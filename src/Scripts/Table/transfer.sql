CREATE TABLE IF NOT EXISTS gtfs.transfer (
    from_stop_id text,
    to_stop_id text,
    from_stop_pk bigint,
    to_stop_pk bigint,
    from_route_id text,
    to_route_id text,
    from_trip_id text,
    to_trip_id text,
    transfer_type text,
    minimum_transfer_time integer
);
