namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS time of day; Hours may exceed 23 for trips past midnight ("25:10:00").
/// </summary>
public struct TimeOfDay
{
    public int Hours { get; set; }
    public int Minutes { get; set; }
    public int Seconds { get; set; }

    /// <summary>Seconds since the start of the service day.</summary>
    public readonly int TotalSeconds => Hours * 3600 + Minutes * 60 + Seconds;

    /// <summary>Clock time; hours of 24 and more wrap to the next day (25:10 gives 01:10).</summary>
    public readonly TimeOnly ToTimeOnly() => new(Hours % 24, Minutes, Seconds);
}
