namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// SIRI reference to a dated vehicle journey.
/// </summary>
public class FramedVehicleJourneyRef
{
    public string? DatedVehicleJourneyRef { get; set; }
    public string? DataFrameRef { get; set; }
}
