-- Newest position of each vehicle label, with its trip, route and agency; reports without coordinates are
-- left out, as the readers map both as non-null.
CREATE OR REPLACE VIEW gtfs.vehicle_position_current AS
SELECT DISTINCT ON (vp.vehicle_label)
       vp.vehicle_label,
       vp.vehicle_id,
       vp.vehicle_license_plate,
       r.agency_id,
       COALESCE(t.route_id, vp.trip_route_id) AS route_id,
       r.type AS route_type,
       vp.trip_id,
       t.trip_pk,
       vp.stop_id,
       vp.current_status,
       vp.current_stop_sequence,
       vp.position_latitude,
       vp.position_longitude,
       vp.position_bearing,
       vp.position_speed,
       vp.position_odometer,
       vp.trip_direction_id,
       vp.trip_start_date,
       vp.trip_start_time,
       vp.occupancy_status,
       vp.congestion_level,
       vp.timestamp,
       to_timestamp(vp.timestamp)::timestamp AS vehicle_timestamp,
       COALESCE(vp.active, false) AS is_active,
       vp.version,
       vp.realtime_feed_id
FROM gtfs.vehicle_position vp
LEFT JOIN gtfs.trip t ON t.id = vp.trip_id
LEFT JOIN gtfs.route r ON r.id = COALESCE(t.route_id, vp.trip_route_id)
WHERE vp.vehicle_label IS NOT NULL AND vp.position_latitude IS NOT NULL AND vp.position_longitude IS NOT NULL
ORDER BY vp.vehicle_label, vp.timestamp DESC NULLS LAST, vp.id DESC;
