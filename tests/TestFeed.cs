using System.IO.Compression;
using System.Text;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>
/// A small GTFS feed built in memory: two agencies, three routes, stops with a parent station,
/// trips around the current time (UTC) and one over midnight, calendar and calendar dates, shapes,
/// transfers and feed info. A2's extra service runs today and tomorrow, so that T10 also runs on A2's
/// own date (Amsterdam) in the last hours of the UTC day.
/// </summary>
public static class TestFeed
{
    /// <summary>
    /// The time the feed is built around (UTC). A run begun in the last minute of the day waits
    /// for the next day, so that the database's date stays the feed's date until the run ends.
    /// </summary>
    static readonly DateTime Start = Started();

    public static readonly DateOnly Today = DateOnly.FromDateTime(Start);

    /// <summary>
    /// Seconds after midnight of the current minute, at least 300 so that T1, under way at this
    /// time, leaves its first stop five minutes earlier on the same day.
    /// </summary>
    public static readonly int Now = Math.Max(300, (int)Start.TimeOfDay.TotalSeconds / 60 * 60);

    static DateTime Started()
    {
        var left = TimeSpan.FromDays(1) - DateTime.UtcNow.TimeOfDay;
        if (left < TimeSpan.FromMinutes(1))
            Thread.Sleep(left + TimeSpan.FromSeconds(1));
        return DateTime.UtcNow;
    }

    public static string Time(int seconds) => $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";

    static string Date(DateOnly date) => date.ToString("yyyyMMdd");

    public static Dictionary<string, string> Files(params string[] leaveOut)
    {
        var files = new Dictionary<string, string>
        {
            ["agency.txt"] = """
                agency_id,agency_name,agency_url,agency_timezone,agency_lang
                A1,Agency One,http://one.example,UTC,nl
                A2,Agency Two,http://two.example,Europe/Amsterdam,nl
                """,
            ["routes.txt"] = """
                route_id,agency_id,route_short_name,route_long_name,route_type,route_color,route_text_color
                R1,A1,1,Centrum - Noord,3,FF0000,FFFFFF
                R2,A1,2,Centrum - Oost,3,00FF00,000000
                R10,A2,10,Station - Haven,0,0000FF,FFFFFF
                """,
            ["stops.txt"] = """
                stop_id,stop_code,stop_name,stop_lat,stop_lon,location_type,parent_station,platform_code,wheelchair_boarding
                ST,,CENTRAAL STATION,52.3780,4.9000,1,,,
                S1,1001,CENTRAAL STATION,52.3781,4.9001,0,ST,A,1
                S2,1002,DAM,52.3730,4.8930,0,,,
                S3,1003,NOORD,52.3900,4.9200,0,,,
                S4,1004,OOST,52.3600,4.9300,0,,,
                S5,1005,HAVEN,52.4000,4.8800,0,,,
                """,
            ["trips.txt"] = """
                route_id,service_id,trip_id,trip_headsign,direction_id,shape_id,block_id
                R1,WD,T1,Noord,0,SH1,100
                R1,WD,T2,Noord,0,SH1,101
                R2,WD,T3,Oost,1,SH3,102
                R10,EXTRA,T10,Centraal,0,,
                """,
            ["stop_times.txt"] = $"""
                trip_id,arrival_time,departure_time,stop_id,stop_sequence,shape_dist_traveled
                T1,{Time(Now - 300)},{Time(Now - 300)},S1,1,0
                T1,{Time(Now + 300)},{Time(Now + 360)},S2,2,800
                T1,{Time(Now + 900)},{Time(Now + 900)},S3,3,2600
                T2,23:50:00,23:50:00,S1,1,0
                T2,24:05:00,24:06:00,S2,2,800
                T2,24:20:00,24:20:00,S3,3,2600
                T3,{Time(Now + 600)},{Time(Now + 600)},S1,1,0
                T3,{Time(Now + 1200)},{Time(Now + 1200)},S4,2,3000
                T10,{Time(Now + 1500)},{Time(Now + 1500)},S5,1,
                T10,{Time(Now + 2100)},{Time(Now + 2100)},S1,2,
                """,
            ["calendar.txt"] = $"""
                service_id,monday,tuesday,wednesday,thursday,friday,saturday,sunday,start_date,end_date
                WD,1,1,1,1,1,1,1,{Date(Today.AddDays(-30))},{Date(Today.AddDays(30))}
                """,
            ["calendar_dates.txt"] = $"""
                service_id,date,exception_type
                WD,{Date(Today.AddDays(2))},2
                EXTRA,{Date(Today)},1
                EXTRA,{Date(Today.AddDays(1))},1
                """,
            ["shapes.txt"] = """
                shape_id,shape_pt_lat,shape_pt_lon,shape_pt_sequence,shape_dist_traveled
                SH1,52.3781,4.9001,1,0
                SH1,52.3730,4.8930,2,800
                SH1,52.3900,4.9200,3,2600
                SH3,52.3781,4.9001,1,0
                SH3,52.3600,4.9300,2,3000
                """,
            ["transfers.txt"] = """
                from_stop_id,to_stop_id,transfer_type,min_transfer_time
                S1,S1,2,120
                S2,S2,3,
                """,
            ["feed_info.txt"] = $"""
                feed_publisher_name,feed_publisher_url,feed_lang,feed_start_date,feed_end_date,feed_version
                Test Publisher,http://feed.example,nl,{Date(Today.AddDays(-30))},{Date(Today.AddDays(30))},v1
                """,
        };
        foreach (var name in leaveOut)
            files.Remove(name);
        return files;
    }

    public static MemoryStream Build(params string[] leaveOut)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in Files(leaveOut))
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(content.Replace("\r\n", "\n") + "\n");
            }
        }
        stream.Position = 0;
        return stream;
    }
}
