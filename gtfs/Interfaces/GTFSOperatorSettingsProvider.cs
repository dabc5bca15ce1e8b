using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.Interfaces;

/// <summary>
/// Returns the settings it was given.
/// </summary>
public class GTFSOperatorSettingsProvider(GTFSOperatorSettings settings) : IGTFSOperatorSettingsProvider
{
    public GTFSOperatorSettings Get() => settings;
}
