// Stand-in for the GTFS-realtime bindings (TransitRealtime): a stop sent in a realtime feed.
namespace TransitRealtime;

/// <summary>
/// A stop. Optional scalar fields read "" (or Unknown) when unset; their Has* flag is true once a
/// value was set. TranslatedString fields are null when unset.
/// </summary>
public class Stop
{
    private string? _zoneId;
    private string? _parentStation;
    private string? _stopTimezone;
    private string? _levelId;
    private Types.WheelchairBoarding? _wheelchairBoarding;

    public string StopId { get; set; } = "";

    public TranslatedString? StopCode { get; set; }

    public TranslatedString? StopName { get; set; }

    public TranslatedString? TtsStopName { get; set; }

    public TranslatedString? StopDesc { get; set; }

    public TranslatedString? StopUrl { get; set; }

    public TranslatedString? PlatformCode { get; set; }

    public float StopLat { get; set; }

    public float StopLon { get; set; }

    public string ZoneId { get => _zoneId ?? ""; set => _zoneId = value; }

    public bool HasZoneId => _zoneId is not null;

    public string ParentStation { get => _parentStation ?? ""; set => _parentStation = value; }

    public bool HasParentStation => _parentStation is not null;

    public string StopTimezone { get => _stopTimezone ?? ""; set => _stopTimezone = value; }

    public bool HasStopTimezone => _stopTimezone is not null;

    public string LevelId { get => _levelId ?? ""; set => _levelId = value; }

    public bool HasLevelId => _levelId is not null;

    public Types.WheelchairBoarding WheelchairBoarding
    {
        get => _wheelchairBoarding ?? Types.WheelchairBoarding.Unknown;
        set => _wheelchairBoarding = value;
    }

    public bool HasWheelchairBoarding => _wheelchairBoarding is not null;

    public static class Types
    {
        /// <summary>
        /// GTFS wheelchair_boarding codes.
        /// </summary>
        public enum WheelchairBoarding
        {
            Unknown = 0,
            Available = 1,
            NotAvailable = 2
        }
    }
}
