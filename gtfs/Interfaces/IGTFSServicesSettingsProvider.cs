using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.Interfaces;

/// <summary>
/// Supplies the GTFSServicesSettings; consumers read them once.
/// </summary>
public interface IGTFSServicesSettingsProvider
{
    GTFSServicesSettings Get();
}
