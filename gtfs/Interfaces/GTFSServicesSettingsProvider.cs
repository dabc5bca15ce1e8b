using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.Interfaces;

/// <summary>
/// Returns the settings it was given.
/// </summary>
public class GTFSServicesSettingsProvider(GTFSServicesSettings settings) : IGTFSServicesSettingsProvider
{
    public GTFSServicesSettings Get() => settings;
}
