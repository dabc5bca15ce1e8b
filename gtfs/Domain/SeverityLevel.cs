namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime Alert.SeverityLevel; the name is stored as text.
/// </summary>
public enum SeverityLevel
{
    UnknownSeverity = 1,
    Info = 2,
    Warning = 3,
    Severe = 4
}
