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
    }
}
