namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime Alert.Cause; the name is stored as text.
/// </summary>
public enum Cause
{
    UnknownCause = 1,
    OtherCause = 2,
    TechnicalProblem = 3,
    Strike = 4,
    Demonstration = 5,
    Accident = 6,
    Holiday = 7,
    Weather = 8,
    Maintenance = 9,
    Construction = 10,
    PoliceActivity = 11,
    MedicalEmergency = 12
}
