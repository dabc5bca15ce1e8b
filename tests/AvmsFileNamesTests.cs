/*
 * Checks how AvmsFileNames builds output paths: Update gives bare file names with their
 * extensions, while UpdateWithOutputFolder puts them under the output folder, in a folder per
 * vehicle.
 */
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Xunit;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>AVMS output file names: extensions and vehicle folders.</summary>
public class AvmsFileNamesTests
{
    [Fact]
    public void Update_AddsExtensions_AndUpdateWithOutputFolder_AddsVehicleFolders()
    {
        var names = new AvmsFileNames();
        names.Update("V12");
        Assert.Equal("mapdata.xml", names.MapDataFileName);
        Assert.Equal("nextstop.json", names.NextStopFileName);

        var inFolder = new AvmsFileNames();
        inFolder.UpdateWithOutputFolder("out", "V12");
        Assert.Equal("out/V12/mapdata.xml", inFolder.MapDataFileName);
        // The next-stop file goes to the vehicle's folder with a _tst suffix, while the map data
        // and detour files go to the plain vehicle folder.
        Assert.Equal("out/V12_tst/nextstop.json", inFolder.NextStopFileName);
        Assert.Equal("out/V12/detours.json", inFolder.DetourFileName);
    }
}
