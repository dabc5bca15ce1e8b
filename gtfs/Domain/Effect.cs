namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime Alert.Effect; the name is stored as text.
/// </summary>
public enum Effect
{
    NoService = 1,
    ReducedService = 2,
    SignificantDelays = 3,
    Detour = 4,
    AdditionalService = 5,
    ModifiedService = 6,
    OtherEffect = 7,
    UnknownEffect = 8,
    StopMoved = 9,
    NoEffect = 10,
    AccessibilityIssue = 11
}
