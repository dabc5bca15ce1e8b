CREATE MATERIALIZED VIEW IF NOT EXISTS gtfs.nearest_stop_summary AS
SELECT s.id AS stop_id,
       n.id AS nearest_stop_id,
       n.distance
FROM gtfs.stop s
CROSS JOIN LATERAL (
    SELECT c.id,
           2 * 6371000 * asin(sqrt(power(sin(radians(c.latitude - s.latitude) / 2), 2)
               + cos(radians(s.latitude)) * cos(radians(c.latitude))
               * power(sin(radians(c.longitude - s.longitude) / 2), 2))) AS distance
    FROM (SELECT o.id, o.latitude, o.longitude
          FROM gtfs.stop o
          WHERE o.id <> s.id AND o.latitude IS NOT NULL AND o.longitude IS NOT NULL
          ORDER BY point(o.longitude, o.latitude) <-> point(s.longitude, s.latitude)
          LIMIT 8) c
    ORDER BY distance, c.id
    LIMIT 1) n
WHERE s.latitude IS NOT NULL AND s.longitude IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS nearest_stop_summary_stop_id_idx ON gtfs.nearest_stop_summary (stop_id);
