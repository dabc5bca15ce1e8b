using Xunit;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>J5.</summary>
public class StaticImportTests
{
    static readonly GtfsDatabase Db = new();

    [Fact]
    public async Task ImportAsync_LoadsFeed()
    {
        await Db.ImportTestFeedAsync();
        Assert.Equal(2L, GtfsDatabase.Count("agency"));
        Assert.Equal(10L, GtfsDatabase.Count("stop_time"));

        var services = new Services.GTFSRealTimeDataWriteServices(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory);
        var saved = await services.SaveRealTimeDataAsync(TestSnapshot.Build(TestSnapshot.UnixNow));
        Assert.True(saved.IsSuccess, saved.Message);
        Assert.Equal(3L, GtfsDatabase.Count("vehicle_position"));
        Assert.True((await services.SaveAlertDataAsync(TestSnapshot.Alerts(TestSnapshot.UnixNow))).IsSuccess);
    }
}
