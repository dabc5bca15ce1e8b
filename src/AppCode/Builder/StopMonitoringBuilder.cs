/*
 * Turns a list of stop-monitoring rows into one StopMonitoring response. Build reads each row once
 * and maps its direction id to a DirectionType. It then files the row as either a cancellation or
 * a regular monitored stop visit, depending on the trip schedule relationship text. After the
 * loop, the first row alone supplies the response timestamp, producer and delivery timestamp. Any
 * row whose trip counts as canceled appears only among the cancellations.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Common.Core.Utils;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Builder;

public class StopMonitoringBuilder
{
    /// <summary>
    /// Held by reference from the caller; Build only reads it.
    /// </summary>
    private readonly IList<StopMonitoringDto> _dtos;

    public StopMonitoringBuilder(IList<StopMonitoringDto> dtos)
    {
        _dtos = dtos;
    }

    public StopMonitoring? Build()
    {
        var monitoredStopVisits = new List<MonitoredStopVisit>();
        var monitoredStopVisitCancellations = new List<MonitoredStopVisitCancellation>();

        foreach (var dto in _dtos)
        {
            // Outbound is passed as the default for the integer-to-enum conversion; the same value
            // goes to both visit and cancellation builders.
            var directionRef = TypeConverter.GetEnumFromInteger<DirectionType>(dto.DirectionId, DirectionType.Outbound);

            if (!string.IsNullOrEmpty(dto.TripScheduleRelationship))
            {
                // Exact, case-sensitive match against the enum member's name, so only the text
                // "Canceled" sends a row to the cancellation list; null, empty or any other text
                // makes a normal visit.
                if (dto.TripScheduleRelationship == TransitRealtime.TripDescriptor.Types.
                        ScheduleRelationship.Canceled.ToString())
                {
                    monitoredStopVisitCancellations.Add(BuildMonitoredStopVisitCancellation(dto, directionRef));
                    // Skips the visit below so a canceled row is never reported twice.
                    continue;
                }
            }

            monitoredStopVisits.Add(BuildMonitoredStopVisit(dto, directionRef));
        }

        // Response-level fields come from the first row only; RecordedAt and AgencyId on later
        // rows are used only inside their own visits.
        var firstDto = _dtos.FirstOrDefault();

        // An empty list yields null rather than a delivery with no visits; the loop above has then
        // done nothing.
        if (firstDto is null)
        {
            return null;
        }

        return new StopMonitoring
        {
            Gtfs = new GtfsStop
            {
                ServiceDelivery = new ServiceDeliveryStop
                {
                    ResponseTimestamp = firstDto.RecordedAt,
                    ProducerRef = firstDto.AgencyId,
                    StopMonitoringDelivery = BuildStopMonitoringDelivery(firstDto, monitoredStopVisits,
                        monitoredStopVisitCancellations)
                }
            }
        };
    }

    private StopMonitoringDelivery BuildStopMonitoringDelivery(StopMonitoringDto dto,
        IList<MonitoredStopVisit> monitoredStopVisitList,
        IList<MonitoredStopVisitCancellation> monitoredStopVisitCancellationList)
    {
        var monitoringDelivery = new StopMonitoringDelivery
        {
            ResponseTimestamp = dto.RecordedAt,
            MonitoredStopVisit = monitoredStopVisitList
        };
        // The visit list is always assigned, even when empty, but the cancellation list is set
        // only when it holds at least one entry.
        if (monitoredStopVisitCancellationList.Count > 0)
        {
            monitoringDelivery.MonitoredStopVisitCancellation = monitoredStopVisitCancellationList;
        }

        return monitoringDelivery;
    }

    /// <summary>
    /// VehicleAtStop is true only when the row's current status matches STOPPED_AT; all times and
    /// delays are copied as they stand.
    /// </summary>
    private MonitoredCallStop BuildMonitoredCallStop(StopMonitoringDto dto)
    {
        return new MonitoredCallStop
        {
            StopScheduleRelationship = dto.StopScheduleRelationship,
            StopPointRef = dto.StopId,
            StopPointName = dto.StopName,
            AimedArrivalTime = dto.AimedArrivalDate,
            ExpectedArrivalTime = dto.ExpectedArrivalDate,
            ArrivalDelay = dto.ArrivalDelay,
            AimedDepartureTime = dto.AimedDepartureDate,
            ExpectedDepartureTime = dto.ExpectedDepartureDate,
            DepartureDelay = dto.DepartureDelay,
            VehicleAtStop = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.STOPPED_AT)
        };
    }

    /// <summary>
    /// VehicleRef takes the vehicle label, not an id, and the location is built from longitude
    /// first, then latitude.
    /// </summary>
    private MonitoredVehicleJourneyStop BuildMonitoredVehicleJourneyStop(StopMonitoringDto dto,
        DirectionType directionRef)
    {
        return new MonitoredVehicleJourneyStop
        {
            RouteRef = dto.RouteId,
            DirectionRef = directionRef,
            PublishedRouteName = dto.RouteLongName,
            OperatorRef = dto.AgencyId,
            OriginRef = dto.OriginStopId,
            OriginName = dto.OriginStopName,
            DestinationRef = dto.DestinationStopId,
            DestinationName = dto.DestinationStopName,
            InCongestion = dto.CongestionLevel,
            Bearing = dto.PositionBearing,
            Occupancy = dto.OccupancyStatus,
            VehicleRef = dto.VehicleLabel,
            MonitoredCall = BuildMonitoredCallStop(dto),
            FramedVehicleJourneyRef = BuildFramedVehicleJourneyRef(dto),
            VehicleLocation = new VehicleLocation(dto.PositionLongitude, dto.PositionLatitude)
        };
    }

    private MonitoredStopVisit BuildMonitoredStopVisit(StopMonitoringDto dto, DirectionType directionRef)
    {
        return new MonitoredStopVisit
        {
            MonitoringRef = dto.StopId,
            RecordedAtTime = dto.RecordedAt,
            MonitoredVehicleJourney = BuildMonitoredVehicleJourneyStop(dto, directionRef)
        };
    }

    private MonitoredStopVisitCancellation BuildMonitoredStopVisitCancellation(StopMonitoringDto dto,
        DirectionType directionRef)
    {
        return new MonitoredStopVisitCancellation
        {
            MonitoringRef = dto.StopId,
            RouteRef = dto.RouteId,
            DirectionRef = directionRef,
            RecordedAtTime = dto.RecordedAt,
            FramedVehicleJourneyRef = BuildFramedVehicleJourneyRef(dto)
        };
    }

    /// <summary>
    /// DataFrameRef is the date part of RecordedAt formatted with the current culture's short date
    /// pattern, so its text changes with culture.
    /// </summary>
    private static FramedVehicleJourneyRef BuildFramedVehicleJourneyRef(StopMonitoringDto dto)
    {
        return new FramedVehicleJourneyRef
        {
            DatedVehicleJourneyRef = dto.TripId,
            DataFrameRef = dto.RecordedAt.DateTime.ToShortDateString()
        };
    }
}
