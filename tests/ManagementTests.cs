/*
 * Runs each management operation once per implementation, GtfsDataManagementServices and
 * GTFSDataManagementServices, chosen by the theory's name argument, all on the one shared
 * database. Every test but the first resets the schema through that database. Rows are set up with
 * plain SQL or a CSV file, and results are checked mostly with SQL counts and queries.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Xunit;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>Creating and removing structures, removing data, export and import, and the stop-name map, through both management services.</summary>
public class ManagementTests
{
    /// <summary>
    /// One static instance serves every case of every theory, so all cases work on the same gtfs
    /// schema.
    /// </summary>
    static readonly GtfsDatabase Db = new();

    public static TheoryData<string> Services => new() { "Gtfs", "GTFS" };

    static IGTFSDataManagementServices Create(string name) => name == "Gtfs"
        ? new GtfsDataManagementServices(Db.ReadFactory, Db.LoggerFactory)
        : new GTFSDataManagementServices(Db.ReadFactory, Db.LoggerFactory);

    [Theory, MemberData(nameof(Services))]
    public void CreateAllStructures_CreatesTablesThatAnswerQueries(string name)
    {
        var services = Create(name);
        services.RemoveAllStructures();
        services.CreateAllStructures();
        // The operator's scripts run again on the schema without error.
        services.CreateAllStructures("ndov");

        using var context = Db.ReadFactory.Create();
        // Every set is queried, so a table the scripts did not create would make its query throw.
        // A sum of zero shows that all of them are empty.
        Assert.Equal(0, context.Agencies.Count() + context.Routes.Count() + context.Stops.Count() + context.StopTimes.Count()
            + context.Trips.Count() + context.Shapes.Count() + context.Calendars.Count() + context.CalendarDates.Count()
            + context.Transfers.Count() + context.FeedInfos.Count() + context.VehiclePositions.Count()
            + context.TripUpdates.Count() + context.StopTimeUpdates.Count() + context.Alerts.Count()
            + context.EntitySelectors.Count() + context.NewShapes.Count() + context.RealTimeFeeds.Count()
            + context.StopNameMaps.Count() + context.TripEndpoints.Count());
        Assert.Equal(0L, GtfsDatabase.Count("line_to_route_lookup"));
    }

    [Theory, MemberData(nameof(Services))]
    public void RemoveAllDataThenStructures(string name)
    {
        var services = Create(name);
        Db.ResetSchema();
        GtfsDatabase.Scalar("INSERT INTO gtfs.agency (id, name) VALUES ('A', 'Agency')");

        services.RemoveAllData();
        Assert.Equal(0L, GtfsDatabase.Count("agency"));

        services.RemoveAllStructures();
        // Scalar gives null when no row matches, so null means the gtfs schema is gone.
        Assert.Null(GtfsDatabase.Scalar("SELECT 1 FROM pg_namespace WHERE nspname = 'gtfs'"));
    }

    [Theory, MemberData(nameof(Services))]
    public void ExportThenImport_RestoresRows(string name)
    {
        var services = Create(name);
        Db.ResetSchema();
        // The comma and double quotes in S1's name check that the CSV export and import keep
        // quoted fields intact.
        GtfsDatabase.Scalar("INSERT INTO gtfs.stop (id, name, latitude, longitude) VALUES ('S1', 'Dam, \"oost\"', 52.1, 4.2), ('S2', 'Noord', 52.2, 4.3)");
        var folder = Directory.CreateTempSubdirectory().FullName;

        services.ExportAllData(folder);
        services.RemoveAllData();
        services.ImportAllData(folder);

        Assert.Equal(2L, GtfsDatabase.Count("stop"));
        Assert.Equal("Dam, \"oost\"", GtfsDatabase.Scalar("SELECT name FROM gtfs.stop WHERE id = 'S1'"));
        // Generated keys go on after the imported ones.
        GtfsDatabase.Scalar("INSERT INTO gtfs.stop (id, name, latitude, longitude) VALUES ('S3', 'Oost', 52.3, 4.4)");
        // S3's generated stop_pk must differ from both imported keys, so three distinct values
        // show that key generation moved on past the imported rows.
        Assert.Equal(3L, GtfsDatabase.Scalar("SELECT count(DISTINCT stop_pk) FROM gtfs.stop"));
    }

    [Theory, MemberData(nameof(Services))]
    public void PopulateStaticStopNameMappingData_LoadsCsv(string name)
    {
        var services = Create(name);
        Db.ResetSchema();
        // The server reads the file itself, so it goes where the postgres user can read it.
        var workingDirectory = Directory.CreateTempSubdirectory();
        var folder = Directory.CreateDirectory(Path.Combine(workingDirectory.FullName, "static", "GTFS"));
        // A header and two data rows, the second quoted because it holds a comma. A count of two
        // shows that the header is not loaded as a row.
        File.WriteAllText(Path.Combine(folder.FullName, "stop_name_map.csv"),
            "original_name,mapped_name\nCENTRAAL STATION,Centraal\n\"DAM, PLEIN\",Dam\n");
        // 0b111_101_101 is octal 755: the owner may read, write and enter, and everyone else may
        // read and enter. It is set on all three folders so the file can be reached.
        foreach (var path in new[] { workingDirectory.FullName, Path.Combine(workingDirectory.FullName, "static"), folder.FullName })
            File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);

        // The file sits at static/GTFS/stop_name_map.csv under the directory passed here. Passing
        // folder afterwards points the service at a path with no such file.
        services.PopulateStaticStopNameMappingData(workingDirectory.FullName);

        Assert.Equal(2L, GtfsDatabase.Count("stop_name_map"));
        Assert.Equal("Dam", GtfsDatabase.Scalar("SELECT mapped_name FROM gtfs.stop_name_map WHERE original_name = 'DAM, PLEIN'"));
        // Without the file the load fails, as the code says.
        Assert.ThrowsAny<IOException>(() => services.PopulateStaticStopNameMappingData(folder.FullName));
    }
}
