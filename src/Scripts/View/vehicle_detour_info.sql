-- Alerts active now (a missing start or end leaves that side open), one row per informed entity.
CREATE OR REPLACE VIEW gtfs.vehicle_detour_info AS
SELECT COALESCE(to_timestamp(NULLIF(a.start, 0))::timestamp, a.create_date) AS start_date,
       to_timestamp(NULLIF(a."end", 0))::timestamp AS end_date,
       e.agency_id,
       e.route_id,
       e.route_type,
       e.stop_id,
       e.trip_id,
       a.effect,
       a.cause,
       a.description_text,
       a.header_text
FROM gtfs.alert a
LEFT JOIN gtfs.entity_selector e ON e.alert_id = a.id
WHERE (NULLIF(a.start, 0) IS NULL OR a.start <= extract(epoch FROM now()))
  AND (NULLIF(a."end", 0) IS NULL OR a."end" >= extract(epoch FROM now()));
