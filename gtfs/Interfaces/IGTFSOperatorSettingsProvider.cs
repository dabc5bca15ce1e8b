using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.Interfaces;

/// <summary>
/// Supplies the GTFSOperatorSettings; consumers read them once.
/// </summary>
public interface IGTFSOperatorSettingsProvider
{
    GTFSOperatorSettings Get();
}
