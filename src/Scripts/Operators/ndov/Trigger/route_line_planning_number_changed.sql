CREATE OR REPLACE FUNCTION gtfs.notify_route_line_planning_number_changed()
RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    PERFORM pg_notify('route_line_planning_number_changed', TG_TABLE_NAME);
    RETURN NULL;
END;
$$;
DROP TRIGGER IF EXISTS route_line_planning_number_changed ON gtfs.route;
CREATE TRIGGER route_line_planning_number_changed
AFTER UPDATE OF ndov_line_planning_number ON gtfs.route
FOR EACH STATEMENT EXECUTE FUNCTION gtfs.notify_route_line_planning_number_changed();
