/*
 * Groups stop-monitoring rows by vehicle label into one VehicleMonitoring response with a single
 * delivery. Rows for one vehicle must be adjacent, because a new group starts whenever the label
 * differs from the previous row. Within a group, the first row gives the monitored call and
 * vehicle location, and later rows become onward calls. Shared fields hold the group being
 * gathered. SetGlobalData opens a group, and an activity is emitted when the next group starts,
 * plus once after the loop. Example: labels A, A, A, B, B give two activities, A with 2 onward
 * calls and B with 1; labels A, B, A give three.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Builder;

public class VehicleMonitoringBuilder
{
    private readonly IList<StopMonitoringDto> _dtos;

    /// <summary>
    /// State for the vehicle group currently being gathered; SetGlobalData replaces all of it at
    /// once.
    /// </summary>
    private string _vehicleLabel;
    private MonitoredCallVehicle _monitoredCall;
    private VehicleLocation _vehicleLocation;
    private List<OnwardCall> _onwardCalls;
    private StopMonitoringDto? _currentDto;

    public VehicleMonitoringBuilder(IList<StopMonitoringDto> dtos)
    {
        _dtos = dtos;
        _vehicleLabel = string.Empty;
        _monitoredCall = new MonitoredCallVehicle();
        _vehicleLocation = new VehicleLocation();
        _onwardCalls = new List<OnwardCall>();
    }

    public VehicleMonitoring? Build()
    {
        // An empty list yields null.
        if (_dtos.Count > 0)
        {
            var firstDto = _dtos.First();

            // Opens the first group with row 0; BuildVehicleActivities relies on this and starts
            // at index 1.
            SetGlobalData(firstDto);

            var serviceDelivery = BuildServiceDeliveryVehicle(firstDto);

            return new VehicleMonitoring
            {
                Gtfs = new GtfsVehicle
                {
                    Version = firstDto.Version,
                    ServiceDelivery = serviceDelivery
                }
            };
        }

        return null;
    }

    private ServiceDeliveryVehicle BuildServiceDeliveryVehicle(StopMonitoringDto dto)
    {
        // Emits one activity per finished group; the last open group is added right after, because
        // the loop emits only on a label change.
        var vehicleActivities = BuildVehicleActivities();
        vehicleActivities.Add(BuildVehicleActivity(_currentDto ?? dto));

        // We currently return only one VehicleMonitoringDelivery per response.
        var delivery = new VehicleMonitoringDelivery(vehicleActivities);
        var vehicleMonitoringDeliveryList = new List<VehicleMonitoringDelivery> { delivery };

        return new ServiceDeliveryVehicle
        {
            ResponseTimestamp = dto.RecordedAt,
            ProducerRef = dto.AgencyId,
            VehicleMonitoringDelivery = vehicleMonitoringDeliveryList
        };
    }

    private List<VehicleActivity> BuildVehicleActivities()
    {
        var vehicleActivityList = new List<VehicleActivity>();

        // Index 0 was already consumed by SetGlobalData in Build.
        for (var i = 1; i < _dtos.Count; i++)
        {
            var dto = _dtos[i];

            if (_vehicleLabel != dto.VehicleLabel)
            {
                // Closes the previous group from the saved state before SetGlobalData moves to
                // this row; reversing these two calls would give the previous vehicle this row's
                // data.
                vehicleActivityList.Add(BuildVehicleActivity(_currentDto ?? dto));

                SetGlobalData(dto);
            }
            else
            {
                // A same-label row becomes an onward call; a group's opening row never appears
                // among its own onward calls.
                _onwardCalls.Add(BuildOnwardCall(dto));
            }
        }

        return vehicleActivityList;
    }

    private VehicleActivity BuildVehicleActivity(StopMonitoringDto dto)
    {
        return new VehicleActivity
        {
            RecordedAtTime = dto.RecordedAt,
            MonitoredVehicleJourney = BuildMonitoredVehicleJourneyVehicle(dto),
        };
    }

    /// <summary>
    /// Direction comes from TripDirectionId with Outbound as the default; onward calls, monitored
    /// call and location are taken from the shared group state, not from dto.
    /// </summary>
    private MonitoredVehicleJourneyVehicle BuildMonitoredVehicleJourneyVehicle(StopMonitoringDto dto)
    {
        return new MonitoredVehicleJourneyVehicle
        {
            RouteRef = dto.RouteId,
            RouteName = dto.RouteShortName,
            TripRef = dto.TripId,
            OperatorRef = dto.AgencyId,
            OriginRef = dto.OriginStopId,
            OriginName = dto.OriginStopName,
            DestinationRef = dto.DestinationStopId,
            DestinationName = dto.DestinationStopName,
            VehicleRef = dto.VehicleLabel,
            TripScheduleRelationship = dto.TripScheduleRelationship,
            TripHeadSign = dto.TripHeadsign,
            BikesAllowed = dto.BikesAllowed,
            RouteColor = dto.RouteColor,
            RouteTextColor = dto.RouteTextColor,
            RouteType = dto.RouteType,
            DirectionRef = TypeConverter.GetEnumFromInteger<DirectionType>(dto.TripDirectionId,
                DirectionType.Outbound),
            OnwardCalls = new OnwardCalls(_onwardCalls),
            MonitoredCall = _monitoredCall,
            VehicleLocation = _vehicleLocation
        };
    }

    /// <summary>
    /// The at-stop location is filled only when the status matches STOPPED_AT; otherwise it stays a
    /// default-constructed VehicleLocation.
    /// </summary>
    private static MonitoredCallVehicle BuildMonitoredCallVehicle(StopMonitoringDto dto)
    {
        var vehicleLocation = new VehicleLocation();
        if (dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.STOPPED_AT))
        {
            vehicleLocation.Longitude = dto.PositionLongitude;
            vehicleLocation.Latitude = dto.PositionLatitude;
        }

        return new MonitoredCallVehicle
        {
            StopPointRef = dto.StopId,
            StopPointName = dto.StopName,
            StopPointPlatformCode = dto.StopPlatformCode,
            StopPointPlatformName = dto.StopPlatformName,
            StopSequence = dto.StopSequence,
            VehicleStopStatus = dto.CurrentStatus,
            RemainingDistance = dto.RemainingDistance,
            ArrivalDelay = dto.ArrivalDelay,
            DepartureDelay = dto.DepartureDelay,
            StopScheduleRelationship = dto.StopScheduleRelationship,
            WheelchairBoarding = dto.WheelchairBoarding.ToInteger(0),
            AimedArrivalTime = dto.AimedArrivalDate,
            AimedDepartureTime = dto.AimedDepartureDate,
            ExpectedArrivalTime = dto.ExpectedArrivalDate,
            ExpectedDepartureTime = dto.ExpectedDepartureDate,
            VehicleLocationAtStop = vehicleLocation
        };
    }

    private static OnwardCall BuildOnwardCall(StopMonitoringDto dto)
    {
        return new OnwardCall
        {
            StopPointRef = dto.StopId,
            StopPointName = dto.StopName,
            StopPointPlatformCode = dto.StopPlatformCode,
            StopPointPlatformName = dto.StopPlatformName,
            StopSequence = dto.StopSequence,
            RemainingDistance = dto.RemainingDistance,
            WheelchairBoarding = dto.WheelchairBoarding.ToInteger(0),
            StopScheduleRelationship = dto.StopScheduleRelationship,
            ArrivalDelay = dto.ArrivalDelay,
            DepartureDelay = dto.DepartureDelay,
            AimedArrivalTime = dto.AimedArrivalDate,
            AimedDepartureTime = dto.AimedDepartureDate,
            ExpectedArrivalTime = dto.ExpectedArrivalDate,
            ExpectedDepartureTime = dto.ExpectedDepartureDate
        };
    }

    /// <summary>
    /// A new onward-call list is assigned rather than clearing the old one, so the list already
    /// handed to a built activity is not emptied.
    /// </summary>
    private void SetGlobalData(StopMonitoringDto dto)
    {
        _currentDto = dto;
        _vehicleLabel = dto.VehicleLabel;
        _onwardCalls = new List<OnwardCall>();
        _monitoredCall = BuildMonitoredCallVehicle(dto);
        _vehicleLocation = new VehicleLocation(dto.PositionLongitude, dto.PositionLatitude);
    }
}
