-- True when the service runs on the date: a calendar_date exception decides, else the calendar's weekday and range.
CREATE OR REPLACE FUNCTION gtfs.is_service_active(p_service_id text, p_date date)
RETURNS boolean
LANGUAGE sql STABLE AS $$
SELECT COALESCE(
    (SELECT cd.exception_type = 'Added' FROM gtfs.calendar_date cd WHERE cd.service_id = p_service_id AND cd.date = p_date),
    (SELECT p_date BETWEEN c.start_date AND c.end_date
            AND (ARRAY[c.sunday, c.monday, c.tuesday, c.wednesday, c.thursday, c.friday, c.saturday])[extract(dow FROM p_date)::int + 1]
     FROM gtfs.calendar c WHERE c.service_id = p_service_id),
    false)
$$;
