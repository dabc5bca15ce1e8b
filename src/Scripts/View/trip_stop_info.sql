-- The stops of each trip. No direction column: callers join gtfs.trip for it.
CREATE OR REPLACE VIEW gtfs.trip_stop_info AS
SELECT st.trip_id,
       t.trip_pk,
       st.stop_id,
       st.stop_sequence,
       s.name AS stop_name,
       st.arrival_time,
       st.departure_time
FROM gtfs.stop_time st
JOIN gtfs.trip t ON t.id = st.trip_id
JOIN gtfs.stop s ON s.id = st.stop_id;
