CREATE MATERIALIZED VIEW IF NOT EXISTS gtfs.stop_info AS
SELECT s.id AS stop_id,
       s.stop_pk,
       COALESCE(s.name, '') AS stop_name,
       s.latitude,
       s.longitude,
       COALESCE(r.route_ids, '{}') AS route_ids
FROM gtfs.stop s
LEFT JOIN (SELECT st.stop_id, array_agg(DISTINCT t.route_id ORDER BY t.route_id) AS route_ids
           FROM gtfs.stop_time st
           JOIN gtfs.trip t ON t.id = st.trip_id
           WHERE t.route_id IS NOT NULL
           GROUP BY st.stop_id) r ON r.stop_id = s.id;
CREATE UNIQUE INDEX IF NOT EXISTS stop_info_stop_id_idx ON gtfs.stop_info (stop_id);
