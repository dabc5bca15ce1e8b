CREATE MATERIALIZED VIEW IF NOT EXISTS gtfs.shape_info AS
WITH p AS (
    SELECT id, sequence, latitude, longitude, distance_travelled,
           lag(latitude) OVER w AS prev_latitude,
           lag(longitude) OVER w AS prev_longitude
    FROM gtfs.shape
    WHERE latitude IS NOT NULL AND longitude IS NOT NULL
    WINDOW w AS (PARTITION BY id ORDER BY sequence)
), d AS (
    SELECT id, sequence, latitude, longitude,
           COALESCE(distance_travelled,
               sum(COALESCE(2 * 6371000 * asin(sqrt(power(sin(radians(latitude - prev_latitude) / 2), 2)
                   + cos(radians(prev_latitude)) * cos(radians(latitude))
                   * power(sin(radians(longitude - prev_longitude) / 2), 2))), 0))
                   OVER (PARTITION BY id ORDER BY sequence)) AS distance
    FROM p
)
SELECT t.id AS trip_id, t.trip_pk, d.sequence, d.latitude, d.longitude, d.distance
FROM gtfs.trip t
JOIN d ON d.id = t.shape_id;
