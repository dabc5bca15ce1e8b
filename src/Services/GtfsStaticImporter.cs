/*
 * Imports a zipped GTFS static feed into PostgreSQL by streaming each CSV entry of the archive
 * through a reader that yields DTOs, which a repository save call consumes as an async stream.
 * ImportAsync runs one step per file in a fixed order, and each step goes through ImportFileAsync,
 * which opens its own write context, looks up "<name>.txt" in the archive and logs elapsed time
 * and managed memory. The readers share state through instance hash sets: ids kept by earlier
 * steps (agencies, routes, trips, stops) decide which rows later steps keep. Primary keys for
 * foreign references come from lookups in IGtfsStaticStore, and rows whose referenced id is not
 * found there are dropped. Trip start and end points are built while stop_times.txt streams and
 * are handed to the same save call.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Integration.GTFS.Extensions;
using Prireto.Integration.GTFS.Interfaces;
using Prireto.Integration.GTFS.Converters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Sylvan.Data.Csv;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using TransitRealtime;
using TimeOfDay = Prireto.Integration.GTFS.Entities.TimeOfDay;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services
{
    using Extensions = Prireto.Integration.GTFS.Extensions.Extensions;

    /// <summary>
    /// GTFS Importer for PostgreSQL
    /// </summary>
    public sealed class GtfsStaticImporter : IGtfsStaticImporter
    {
        #region Constructor(s)

        /// <summary>
        /// The settings provider is read once here, so every import run by this instance uses the
        /// settings as they were at construction.
        /// </summary>
        public GtfsStaticImporter(
            IGtfsDataWriteContextFactory dataWriteContextFactory,
            IGtfsStaticStore staticStore,
            IGTFSOperatorSettingsProvider operatorSettingsProvider,
            ILoggerFactory loggerFactory)
        {
            _dataWriteContextFactory = dataWriteContextFactory;
            _staticStore = staticStore;
            // The settings snapshot drives all agency filtering (FilteredAgency,
            // HasCrossAgencyTransfer), the route shortcut flag and the default feed publisher
            // name.
            _operatorSettings = operatorSettingsProvider.Get();
            _logger = loggerFactory.CreateLogger<GtfsStaticImporter>();
        }

        #endregion

        #region Method(s)

        /// <summary>
        /// Runs every import step in order and turns any exception into an error response instead
        /// of rethrowing. The rules dictionary and useNdov flag are only forwarded to the routes,
        /// stops and trips steps. Because the archive is created with leaveOpen false, disposing it
        /// at the end of the try block also disposes the caller's stream.
        /// </summary>
        public async Task<Response<bool>> ImportAsync(Stream stream, IDictionary<string, string> rules, string? feedInfoTag = default, bool useNdov = false, CancellationToken cancellationToken = default)
        {
            // Any failure in any step, including a missing mandatory entry or a parse error in one
            // row, stops the remaining steps. Cancellation also lands in the catch below, because
            // OperationCanceledException derives from Exception.
            try
            {
                using ZipArchive archive = new(stream, ZipArchiveMode.Read, false);

                // Agencies go first because ReadRoutesAsync filters on the _agencies set filled
                // here and looks up AgenciesById.
                await ImportAgenciesAsync(archive, cancellationToken);
                // Calendars come before calendar dates because ReadCalendarDatesAsync looks up
                // each date's CalendarPk by service id.
                await ImportCalendarsAsync(archive, cancellationToken);
                await ImportCalendarDatesAsync(archive, cancellationToken);
                await ImportFeedInfoAsync(archive, feedInfoTag, cancellationToken);
                // Routes must come before trips, because ReadTripsAsync keeps only trips whose
                // route id is in _allowedRoutes, which this step fills.
                await ImportRoutesAsync(archive, rules, useNdov, cancellationToken);
                await ImportShapesAsync(archive, cancellationToken);
                // Stops must be imported before stop times and transfers, which both resolve stop
                // ids through StopsById.
                await ImportStopsAsync(archive, rules, useNdov, cancellationToken);
                await ImportTripsAsync(archive, rules, cancellationToken);
                // After trips, because it needs _allowedTrips from the trips step and builds the trip
                // endpoints while its rows stream.
                await ImportStopTimesAsync(archive, cancellationToken);
                // Transfers keep only stops in _allowedStops, which the stop times step fills.
                await ImportTransfersAsync(archive, cancellationToken);

                // Success is reported only when every step finished. Optional files that are
                // absent simply contribute nothing.
                return Response<bool>.Success(true);
            }
            catch (Exception ex)
            {
                // The message is logged and also returned in the response, so the caller gets the
                // exception text but not the stack trace.
                _logger.LogError(ex, "Failed during ImportAsync. Message: [{exception}]", ex.Message);

                return Response<bool>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Streams agency.txt rows as AgencyDto values. The four required columns are resolved with
        /// GetOrdinal. The optional ones use GetOptionalOrdinal, and their cells are read through
        /// GetNullableString. Kept agency ids are recorded in _agencies as a side effect, so the
        /// set is complete only after the save call has enumerated the whole stream.
        /// </summary>
        private async IAsyncEnumerable<AgencyDto> ReadAgenciesAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            // Null options means the reader's defaults, so the first record is taken as the header
            // from which the ordinals below are resolved.
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var agencyIdCol = csv.GetOrdinal("agency_id");
            var agencyNameCol = csv.GetOrdinal("agency_name");
            var agencyUrlCol = csv.GetOrdinal("agency_url");
            var agencyTimezoneCol = csv.GetOrdinal("agency_timezone");
            var agencyLangCol = csv.GetOptionalOrdinal("agency_lang");
            var agencyPhoneCol = csv.GetOptionalOrdinal("agency_phone");
            var agencyFareUrlCol = csv.GetOptionalOrdinal("agency_fare_url");
            var agencyEmailCol = csv.GetOptionalOrdinal("agency_email");

            while (await csv.ReadAsync(cancellationToken))
            {
                string agencyId = csv.GetString(agencyIdCol);
                string agencyName = csv.GetString(agencyNameCol);
                string agencyUrl = csv.GetString(agencyUrlCol);
                string agencyTimezone = csv.GetString(agencyTimezoneCol);
                string? agencyLang = csv.GetNullableString(agencyLangCol);
                string? agencyPhone = csv.GetNullableString(agencyPhoneCol);
                string? agencyFareUrl = csv.GetNullableString(agencyFareUrlCol);
                string? agencyEmail = csv.GetNullableString(agencyEmailCol);

                // When cross-agency transfers are off and a FilteredAgency is set, only that
                // agency survives. The comparison ignores case, so a filter of "ABC" keeps a row
                // whose agency_id is "abc" and drops "XYZ". With cross-agency transfers on, every
                // agency row is kept.
                if (!_operatorSettings.HasCrossAgencyTransfer &&
                    !string.IsNullOrWhiteSpace(_operatorSettings.FilteredAgency) &&
                    !_operatorSettings.FilteredAgency.Equals(agencyId, StringComparison.OrdinalIgnoreCase))
                    continue;

                AgencyDto dto = new()
                {
                    Id = agencyId,
                    Name = agencyName,
                    Email = agencyEmail,
                    FareURL = agencyFareUrl,
                    LanguageCode = agencyLang,
                    Phone = agencyPhone,
                    Timezone = agencyTimezone,
                    URL = agencyUrl
                };

                // A blank agency id is still yielded and saved, but it is not added to _agencies,
                // so routes cannot be matched to it through that set.
                if (!string.IsNullOrWhiteSpace(agencyId))
                    _agencies.Add(agencyId);

                yield return dto;
            }
        }

        /// <summary>
        /// Streams routes.txt rows as RouteDto values. A route is dropped when it belongs to an
        /// agency outside _agencies, has a blank id, or has an agency id not found in the static
        /// store. Surviving routes may be recorded in _allowedRoutes, the gate for trips.
        /// </summary>
        private async IAsyncEnumerable<RouteDto> ReadRoutesAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var routeIdCol = csv.GetOrdinal("route_id");
            var agencyIdCol = csv.GetOrdinal("agency_id");
            var routeShortNameCol = csv.GetOrdinal("route_short_name");
            var routeLongNameCol = csv.GetOrdinal("route_long_name");
            var routeTypeCol = csv.GetOrdinal("route_type");
            var routeDescCol = csv.GetOptionalOrdinal("route_desc");
            var routeUrlCol = csv.GetOptionalOrdinal("route_url");
            var routeColorCol = csv.GetOptionalOrdinal("route_color");
            var routeTextColorCol = csv.GetOptionalOrdinal("route_text_color");

            while (await csv.ReadAsync(cancellationToken))
            {
                string agencyId = csv.GetString(agencyIdCol);
                string routeId = csv.GetString(routeIdCol);
                string routeShortName = csv.GetString(routeShortNameCol);
                string routeLongName = csv.GetString(routeLongNameCol);

                // The raw route_type text goes through RouteTypeConverter, and RouteType.Bus is
                // passed to ToStringEnum as the default value.
                string routeType = RouteTypeConverter.From(csv.GetString(routeTypeCol)).ToStringEnum(RouteType.Bus);

                string? routeDesc = csv.GetNullableString(routeDescCol);
                string? routeUrl = csv.GetNullableString(routeUrlCol);
                string? routeColor = csv.GetNullableString(routeColorCol);
                string? routeTextColor = csv.GetNullableString(routeTextColorCol);

                // This filter applies only when _agencies is non-empty, and the lookup uses the
                // set's default comparer, so it is case-sensitive. A route with agency_id "abc" is
                // dropped when agency.txt stored "ABC". A blank agency_id always passes this
                // check.
                if (!_operatorSettings.HasCrossAgencyTransfer &&
                    !string.IsNullOrWhiteSpace(agencyId) &&
                    _agencies.Count > 0 &&
                    !_agencies.Contains(agencyId))
                    continue;

                // An empty short name becomes a null shortcut rather than an empty string.
                string? shortcut = string.IsNullOrEmpty(routeShortName) ? null : routeShortName;

                RouteDto dto = new()
                {
                    Id = routeId,
                    AgencyId = agencyId,
                    ShortName = routeShortName,
                    LongName = routeLongName,
                    Description = routeDesc,
                    Color = routeColor,
                    TextColor = routeTextColor,
                    Type = routeType,
                    Url = routeUrl,
                    Shortcut = shortcut
                };

                _routeToAgency[dto.Id] = agencyId;

                // The agency key comes from the static store, so a route whose agency was filtered
                // out or never saved is skipped here.
                if (string.IsNullOrWhiteSpace(dto.Id) || !_staticStore.AgenciesById.TryGetValue(dto.AgencyId, out var agency))
                    continue;

                dto.AgencyPk = agency.AgencyPk;

                // With cross-agency transfers on, every route reaching this point is allowed,
                // whatever its agency.
                if (_operatorSettings.HasCrossAgencyTransfer)
                    _allowedRoutes.Add(dto.Id);

                // This check uses IsNullOrEmpty, while the agency filter uses IsNullOrWhiteSpace.
                // A route not added here is still yielded and saved below, but ReadTripsAsync will
                // skip all of its trips.
                if (string.IsNullOrEmpty(_operatorSettings.FilteredAgency) ||
                     _operatorSettings.FilteredAgency.Equals(agencyId, StringComparison.OrdinalIgnoreCase))
                    _allowedRoutes.Add(dto.Id);

                yield return dto;
            }
        }

        /// <summary>
        /// Streams trips.txt rows as TripDto values. Only trips of routes in _allowedRoutes that
        /// also exist in RoutesById are kept. Kept trip ids go into _allowedTrips, which
        /// ReadStopTimesAsync uses as its gate.
        /// </summary>
        private async IAsyncEnumerable<TripDto> ReadTripsAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var tripIdCol = csv.GetOrdinal("trip_id");
            var routeIdCol = csv.GetOrdinal("route_id");
            var serviceIdCol = csv.GetOrdinal("service_id");
            var headsignCol = csv.GetOptionalOrdinal("trip_headsign");
            var shortNameCol = csv.GetOptionalOrdinal("trip_short_name");
            var directionIdCol = csv.GetOptionalOrdinal("direction_id");
            var blockIdCol = csv.GetOptionalOrdinal("block_id");
            var shapeIdCol = csv.GetOptionalOrdinal("shape_id");
            var wheelchairAccessibleCol = csv.GetOptionalOrdinal("wheelchair_accessible");
            var bikesAllowedCol = csv.GetOptionalOrdinal("bikes_allowed");

            while (await csv.ReadAsync(cancellationToken))
            {
                string tripId = csv.GetString(tripIdCol);
                string routeId = csv.GetString(routeIdCol);
                string serviceId = csv.GetString(serviceIdCol);

                string? headsign = csv.GetNullableString(headsignCol);
                string? shortName = csv.GetNullableString(shortNameCol);
                string? blockId = csv.GetNullableString(blockIdCol);
                string? shapeId = csv.GetNullableString(shapeIdCol);

                // Direction, wheelchair and bike columns are parsed as nullable integers. They are
                // then mapped to enum strings with None passed as the default.
                int? directionType = csv.GetNullableString(directionIdCol).ToNullableInteger();
                int? wheelchairAccessibilityType = csv.GetNullableString(wheelchairAccessibleCol).ToNullableInteger();
                int? bikesAllowed = csv.GetNullableString(bikesAllowedCol).ToNullableInteger();

                if (string.IsNullOrWhiteSpace(routeId) || !_allowedRoutes.Contains(routeId)) //only injest trips for allowed routes
                    continue;

                TripDto dto = new()
                {
                    Id = tripId,
                    Headsign = headsign,
                    RouteId = routeId,
                    ServiceId = serviceId,
                    ShapeId = shapeId,
                    ShortName = shortName,
                    BlockId = blockId.ToNullableLong(),
                    Direction = directionType.ToStringEnum(DirectionType.None),
                    AccessibilityType = wheelchairAccessibilityType.ToStringEnum(WheelchairAccessibilityType.None),
                    BikesAllowed = bikesAllowed.ToStringEnum(Entities.Enumerations.BikesAllowed.None)
                };

                // A trip whose route is allowed but absent from the static store is dropped before
                // it is added to _allowedTrips, so its stop times are dropped as well.
                if (!_staticStore.RoutesById.TryGetValue(dto.RouteId, out var route))
                    continue;

                dto.RoutePk = route.RoutePk;
                // A blank service or shape id gives a null key. An unknown, non-blank id gives the
                // dictionary's default value rather than failing.
                dto.ServicePk = !string.IsNullOrWhiteSpace(dto.ServiceId) ? _staticStore.ServicePks.GetValueOrDefault(dto.ServiceId) : null;
                dto.ShapePk = !string.IsNullOrWhiteSpace(dto.ShapeId) ? _staticStore.ShapePkById.GetValueOrDefault(dto.ShapeId) : null;

                // Trips are recorded here before the agency check below, so the agency filter does
                // not limit which trips' stop times are imported.
                _allowedTrips.Add(dto.Id);

                bool isAgencyAllowed = string.IsNullOrWhiteSpace(_operatorSettings.FilteredAgency) ||
                    _operatorSettings.FilteredAgency.Equals(route.AgencyId, StringComparison.OrdinalIgnoreCase);

                if (isAgencyAllowed)
                {
                    if (!string.IsNullOrWhiteSpace(dto.ServiceId))
                        _allowedServices.Add(dto.ServiceId);

                    if (!string.IsNullOrWhiteSpace(dto.ShapeId))
                        _allowedShapes.Add(dto.ShapeId);
                }

                yield return dto;
            }
        }

        /// <summary>
        /// Streams stop_times.txt rows as StopTimeDto values, keeping rows only for trips in
        /// _allowedTrips whose trip and stop both exist in the static store. While streaming, it
        /// fills _tripEndpoints and _allowedStops. Both are complete only after the consumer has
        /// read the whole stream.
        /// </summary>
        private async IAsyncEnumerable<StopTimeDto> ReadStopTimesAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var tripIdCol = csv.GetOrdinal("trip_id");
            var arrivalTimeCol = csv.GetOrdinal("arrival_time");
            var departureTimeCol = csv.GetOrdinal("departure_time");
            var stopIdCol = csv.GetOrdinal("stop_id");
            var stopSequenceCol = csv.GetOrdinal("stop_sequence");
            var stopHeadsignCol = csv.GetOptionalOrdinal("stop_headsign");
            var pickupTypeCol = csv.GetOptionalOrdinal("pickup_type");
            var dropOffTypeCol = csv.GetOptionalOrdinal("drop_off_type");
            var shapeDistTravelledCol = csv.GetOptionalOrdinal("shape_dist_traveled");
            var timepointCol = csv.GetOptionalOrdinal("timepoint");

            while (await csv.ReadAsync(cancellationToken))
            {
                string tripId = csv.GetString(tripIdCol);
                string stopId = csv.GetString(stopIdCol);
                string? stopHeadsign = csv.GetNullableString(stopHeadsignCol);
                string arrivalTime = csv.GetString(arrivalTimeCol);
                string departureTime = csv.GetString(departureTimeCol);

                // stop_sequence is a required integer column, and it is read as such.
                int stopSequence = csv.GetInteger(stopSequenceCol);

                long? shapeDistTraveled = csv.GetNullableString(shapeDistTravelledCol).ToNullableLong();

                int? pickupType = csv.GetNullableString(pickupTypeCol).ToNullableInteger();
                int? dropoffType = csv.GetNullableString(dropOffTypeCol).ToNullableInteger();
                int? timepointType = csv.GetNullableString(timepointCol).ToNullableInteger();

                // The _allowedTrips check runs first, so the store lookups are only paid for trips
                // kept by the trips step.
                if (!_allowedTrips.Contains(tripId) ||
                    !_staticStore.TripsById.TryGetValue(tripId, out var trip) ||
                    !_staticStore.StopsById.TryGetValue(stopId, out var stop))
                    continue;

                // Times are parsed only for kept rows. A time whose trimmed length is neither 7
                // nor 8 throws here and aborts the whole import.
                TimeOfDay arrival = ParseTimeOfDay(arrivalTime);
                TimeOfDay departure = ParseTimeOfDay(departureTime);

                StopTimeDto stopTime = new()
                {
                    TripId = tripId,
                    TripPk = trip.TripPk,
                    ArrivalTime = arrival.ToTimeOnly(),
                    ArrivalSeconds = arrival.TotalSeconds,
                    DepartureTime = departure.ToTimeOnly(),
                    DepartureSeconds = departure.TotalSeconds,
                    StopId = stopId,
                    StopPk = stop.StopPk,
                    StopSequence = stopSequence,
                    StopHeadsign = stopHeadsign,
                    PickupType = pickupType.ToStringEnum(PickupType.Regular),
                    DropOffType = dropoffType.ToStringEnum(DropOffType.Regular),
                    ShapeDistTravelled = shapeDistTraveled,
                    TimepointType = timepointType.ToStringEnum(TimePointType.Approximate)
                };

                // Capture Trip Endpoints:
                // Start/End must be included as for consecutive trips on same trip_id
                // FirstStopPk can be set exactly once per trip
                // LastStopPk will be updated if it isnt the first time a trip is seen
                if (!_tripEndpoints.TryGetValue(stopTime.TripPk, out var endpoints))
                {
                    // The endpoint is keyed by TripPk, and "last" means the most recent row read,
                    // not the highest stop_sequence. So the rows of each trip must appear in
                    // ascending sequence order. Example: sequences 1, 2, 3 give First=1 and
                    // Last=3, while the order 3, 1, 2 would give First=3 and Last=2.
                    endpoints = new TripEndpointDto
                    {
                        TripPk = stopTime.TripPk,

                        FirstStopPk = stopTime.StopPk,
                        FirstStopSequence = stopTime.StopSequence,
                        FirstDepartureTime = stopTime.DepartureTime,
                        FirstDepartureSeconds = stopTime.DepartureSeconds,

                        LastStopPk = stopTime.StopPk,
                        LastStopSequence = stopTime.StopSequence,
                        LastArrivalTime = stopTime.ArrivalTime,
                        LastArrivalSeconds = stopTime.ArrivalSeconds,
                    };

                    // The same TripEndpointDto instance stays in the dictionary and is changed in
                    // place by later rows of the trip.
                    _tripEndpoints.Add(stopTime.TripPk, endpoints);
                }
                else
                {
                    // Update rolling endpoint
                    endpoints.LastStopPk = stopTime.StopPk;
                    endpoints.LastStopSequence = stopTime.StopSequence;
                    endpoints.LastArrivalTime = stopTime.ArrivalTime;
                    endpoints.LastArrivalSeconds = stopTime.ArrivalSeconds;
                }

                // Only stops used by kept stop times are recorded. This set later limits which
                // transfers are imported when cross-agency transfers are off.
                if (!string.IsNullOrWhiteSpace(stopTime.StopId))
                    _allowedStops.Add(stopTime.StopId);

                yield return stopTime;
            }
        }

        /// <summary>
        /// Streams stops.txt rows as StopDto values without any filtering. Every stop row is
        /// yielded whether or not any kept trip serves it.
        /// </summary>
        private async IAsyncEnumerable<StopDto> ReadStopsAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var stopIdCol = csv.GetOrdinal("stop_id");
            var stopNameCol = csv.GetOrdinal("stop_name");
            var stopLatCol = csv.GetOrdinal("stop_lat");
            var stopLonCol = csv.GetOrdinal("stop_lon");
            var stopDescCol = csv.GetOptionalOrdinal("stop_desc");
            var locationTypeCol = csv.GetOptionalOrdinal("location_type");
            var stopCodeCol = csv.GetOptionalOrdinal("stop_code");
            var ttsStopNameCol = csv.GetOptionalOrdinal("tts_stop_name");
            var zoneIdCol = csv.GetOptionalOrdinal("zone_id");
            var stopUrlCol = csv.GetOptionalOrdinal("stop_url");
            var stopTimezoneCol = csv.GetOptionalOrdinal("stop_timezone");
            var wheelChairBoardingCol = csv.GetOptionalOrdinal("wheelchair_boarding");
            var levelIdCol = csv.GetOptionalOrdinal("level_id");
            var platformCodeCol = csv.GetOptionalOrdinal("platform_code");
            var parentStationCol = csv.GetOptionalOrdinal("parent_station");

            while (await csv.ReadAsync(cancellationToken))
            {
                string id = csv.GetString(stopIdCol);
                string name = csv.GetString(stopNameCol);
                // Latitude and longitude are required numeric columns, and no range check is
                // applied to them here.
                double lat = csv.GetDouble(stopLatCol);
                double lon = csv.GetDouble(stopLonCol);

                string? description = csv.GetNullableString(stopDescCol);
                string? code = csv.GetNullableString(stopCodeCol);
                string? ttsName = csv.GetNullableString(ttsStopNameCol);
                string? zone = csv.GetNullableString(zoneIdCol);
                string? url = csv.GetNullableString(stopUrlCol);
                string? timezone = csv.GetNullableString(stopTimezoneCol);
                string? levelId = csv.GetNullableString(levelIdCol);
                string? platformCode = csv.GetNullableString(platformCodeCol);
                string? parentStation = csv.GetNullableString(parentStationCol);

                // location_type is converted with LocationType.Stop passed as the default. If
                // ToEnum still returns null, Nullable.ToString gives an empty string, not null.
                LocationType? locationType = csv.GetNullableString(locationTypeCol).ToNullableInteger().ToEnum(LocationType.Stop);
                int? wheelChairBoarding = csv.GetNullableString(wheelChairBoardingCol).ToNullableInteger();

                StopDto dto = new()
                {
                    Id = id,
                    Name = name,
                    TtsName = ttsName,
                    Code = code,
                    Description = description,
                    Latitude = lat,
                    LevelId = levelId,
                    LocationType = locationType.ToString(),
                    Longitude = lon,
                    ParentStation = parentStation,
                    PlatformCode = platformCode,
                    Timezone = timezone,
                    Url = url,
                    WheelchairBoarding = wheelChairBoarding.ToStringEnum(TransitRealtime.Stop.Types.WheelchairBoarding.Unknown),
                    Zone = zone
                };

                yield return dto;
            }
        }

        /// <summary>
        /// Streams shapes.txt as one ShapeDto per shape point. No shape id filter is applied here,
        /// so every point row is yielded.
        /// </summary>
        private async IAsyncEnumerable<ShapeDto> ReadShapesAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var shapeIdCol = csv.GetOrdinal("shape_id");
            var latCol = csv.GetOrdinal("shape_pt_lat");
            var lonCol = csv.GetOrdinal("shape_pt_lon");
            var sequenceCol = csv.GetOrdinal("shape_pt_sequence");
            var distCol = csv.GetOptionalOrdinal("shape_dist_traveled");

            while (await csv.ReadAsync(cancellationToken))
            {
                string id = csv.GetString(shapeIdCol);
                double latitude = csv.GetDouble(latCol);
                double longitude = csv.GetDouble(lonCol);
                int sequence = csv.GetInteger(sequenceCol);
                // The optional distance column is read directly as a nullable double. Stop times,
                // by contrast, parse their distance text into a nullable long.
                double? distanceTravelled = csv.GetNullableDouble(distCol);

                ShapeDto dto = new()
                {
                    Id = id,
                    Sequence = sequence,
                    Latitude = latitude,
                    Longitude = longitude,
                    DistanceTravelled = distanceTravelled
                };

                yield return dto;
            }
        }

        /// <summary>
        /// Streams calendar.txt rows as CalendarDto values. All seven weekday columns and both
        /// dates are required.
        /// </summary>
        private async IAsyncEnumerable<CalendarDto> ReadCalendarsAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var serviceIdCol = csv.GetOrdinal("service_id");
            var mondayCol = csv.GetOrdinal("monday");
            var tuesdayCol = csv.GetOrdinal("tuesday");
            var wednesdayCol = csv.GetOrdinal("wednesday");
            var thursdayCol = csv.GetOrdinal("thursday");
            var fridayCol = csv.GetOrdinal("friday");
            var saturdayCol = csv.GetOrdinal("saturday");
            var sundayCol = csv.GetOrdinal("sunday");
            var startDateCol = csv.GetOrdinal("start_date");
            var endDateCol = csv.GetOrdinal("end_date");

            while (await csv.ReadAsync(cancellationToken))
            {
                string serviceId = csv.GetString(serviceIdCol);
                bool monday = csv.GetBoolean(mondayCol);
                bool tuesday = csv.GetBoolean(tuesdayCol);
                bool wednesday = csv.GetBoolean(wednesdayCol);
                bool thursday = csv.GetBoolean(thursdayCol);
                bool friday = csv.GetBoolean(fridayCol);
                bool saturday = csv.GetBoolean(saturdayCol);
                bool sunday = csv.GetBoolean(sundayCol);

                string startDate = csv.GetString(startDateCol);
                string endDate = csv.GetString(endDateCol);

                // Start and end dates go through ParseDateOnly, so they must be eight-character
                // yyyyMMdd values or empty.
                CalendarDto dto = new()
                {
                    ServiceId = serviceId,
                    StartDate = ParseDateOnly(startDate),
                    EndDate = ParseDateOnly(endDate),
                    Sunday = sunday,
                    Monday = monday,
                    Tuesday = tuesday,
                    Wednesday = wednesday,
                    Thursday = thursday,
                    Friday = friday,
                    Saturday = saturday
                };

                yield return dto;
            }
        }

        /// <summary>
        /// Streams calendar_dates.txt rows as CalendarDateDto values and attaches the calendar key
        /// of each row's service.
        /// </summary>
        private async IAsyncEnumerable<CalendarDateDto> ReadCalendarDatesAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var serviceIdCol = csv.GetOrdinal("service_id");
            var dateCol = csv.GetOrdinal("date");
            var exceptionTypeCol = csv.GetOrdinal("exception_type");

            while (await csv.ReadAsync(cancellationToken))
            {
                string serviceId = csv.GetString(serviceIdCol);
                string date = csv.GetString(dateCol);
                // exception_type is required and parsed from its text. ExceptionType.Added is
                // passed as the default when mapping it to the enum string.
                int exceptionType = csv.GetString(exceptionTypeCol).ToInteger();

                CalendarDateDto dto = new()
                {
                    ServiceId = serviceId,
                    Date = ParseDateOnly(date),
                    ExceptionType = exceptionType.ToStringEnum(ExceptionType.Added)
                };

                // A date whose service_id has no calendar.txt entry gets the dictionary's default
                // value. This relies on calendars having been imported first.
                dto.CalendarPk = _staticStore.CalendarPks.GetValueOrDefault(dto.ServiceId);

                yield return dto;
            }
        }

        /// <summary>
        /// Streams transfers.txt rows as TransferDto values. Both stop ids must resolve through
        /// StopsById, and without cross-agency transfers they must also be stops used by kept stop
        /// times.
        /// </summary>
        private async IAsyncEnumerable<TransferDto> ReadTransfersAsync(ZipArchiveEntry entry, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            var fromStopIdCol = csv.GetOrdinal("from_stop_id");
            var toStopIdCol = csv.GetOrdinal("to_stop_id");
            var transferTypeCol = csv.GetOrdinal("transfer_type");
            var fromRouteIdCol = csv.GetOptionalOrdinal("from_route_id");
            var toRouteIdCol = csv.GetOptionalOrdinal("to_route_id");
            var fromTripIdCol = csv.GetOptionalOrdinal("from_trip_id");
            var toTripIdCol = csv.GetOptionalOrdinal("to_trip_id");
            var minTransferTimeCol = csv.GetOptionalOrdinal("min_transfer_time");

            while (await csv.ReadAsync(cancellationToken))
            {
                string fromStopId = csv.GetString(fromStopIdCol);
                string toStopId = csv.GetString(toStopIdCol);
                // transfer_type is required and parsed from text. TransferType.Recommended is
                // passed as the default when mapping it.
                int transferType = csv.GetString(transferTypeCol).ToInteger();

                string? fromRouteId = csv.GetNullableString(fromRouteIdCol);
                string? toRouteId = csv.GetNullableString(toRouteIdCol);
                string? fromTripId = csv.GetNullableString(fromTripIdCol);
                string? toTripId = csv.GetNullableString(toTripIdCol);
                int? minTransferTime = csv.GetNullableString(minTransferTimeCol).ToNullableInteger();

                // With cross-agency transfers on, this stop filter is skipped, and only the store
                // lookup below limits the rows.
                if (!_operatorSettings.HasCrossAgencyTransfer)
                {
                    bool fromStopAllowed = string.IsNullOrWhiteSpace(fromStopId) || _allowedStops.Contains(fromStopId);
                    bool toStopAllowed = string.IsNullOrWhiteSpace(toStopId) || _allowedStops.Contains(toStopId);

                    if (!fromStopAllowed || !toStopAllowed)
                        continue;
                }

                TransferDto dto = new()
                {
                    FromStopId = fromStopId,
                    ToStopId = toStopId,
                    FromRouteId = fromRouteId,
                    ToRouteId = toRouteId,
                    FromTripId = fromTripId,
                    ToTripId = toTripId,
                    MinimumTransferTime = minTransferTime,
                    TransferType = transferType.ToStringEnum(TransferType.Recommended)
                };

                // A blank stop id passes the filter above but still needs a matching entry in
                // StopsById to be kept.
                if (!_staticStore.StopsById.TryGetValue(dto.FromStopId, out var fromStop) || !_staticStore.StopsById.TryGetValue(dto.ToStopId, out var toStop))
                    continue;

                dto.FromStopPk = fromStop.StopPk;
                dto.ToStopPk = toStop.StopPk;

                yield return dto;
            }
        }

        /// <summary>
        /// Builds one FeedInfoDto. It starts from the operator's service name and the caller's tag,
        /// then overwrites those values with the contents of feed_info.txt.
        /// </summary>
        private async Task<FeedInfoDto> ReadFeedInfoAsync(ZipArchiveEntry entry, string? tag, CancellationToken cancellationToken = default)
        {
            FeedInfoDto dto = new()
            {
                PublisherName = _operatorSettings.ServiceName,
                Tag = tag
            };

            // With no entry, the defaults built above are returned unchanged.
            if (entry is null)
                return dto;

            await using Stream stream = entry.Open();
            using StreamReader reader = new(stream, Encoding.UTF8);
            await using CsvDataReader csv = await CsvDataReader.CreateAsync(reader, null, cancellationToken);

            // Publisher name, publisher URL and language are required columns. The start date, end
            // date and version are optional.
            var feedPublisherNameCol = csv.GetOrdinal("feed_publisher_name");
            var feedPublisherUrlCol = csv.GetOrdinal("feed_publisher_url");
            var feedLangCol = csv.GetOrdinal("feed_lang");
            var feedStartDateCol = csv.GetOptionalOrdinal("feed_start_date");
            var feedEndDateCol = csv.GetOptionalOrdinal("feed_end_date");
            var feedVersionCol = csv.GetOptionalOrdinal("feed_version");

            // Each row overwrites the same DTO, so with several rows the last one wins. With no
            // rows, the defaults are kept.
            while (await csv.ReadAsync(cancellationToken))
            {
                dto.PublisherName = csv.GetString(feedPublisherNameCol);
                dto.PublisherUrl = csv.GetString(feedPublisherUrlCol);
                dto.Lang = csv.GetString(feedLangCol);
                dto.Version = csv.GetNullableString(feedVersionCol);
                // Feed dates are parsed with the fixed yyyyMMdd format. An absent or empty value
                // gives null here, whereas ParseDateOnly gives the default date.
                dto.StartDate = csv.GetNullableString(feedStartDateCol).ToNullableDateOnlyWithFormat("yyyyMMdd");
                dto.EndDate = csv.GetNullableString(feedEndDateCol).ToNullableDateOnlyWithFormat("yyyyMMdd");
                dto.Tag = tag;
            }

            return dto;
        }

        /// <summary>
        /// Parses a GTFS time by fixed character positions rather than a general time parser. A
        /// blank value is midnight. Hours are not range-checked, so "25:10:00" gives Hours=25,
        /// which GTFS uses for trips running past midnight.
        /// </summary>
        private static TimeOfDay ParseTimeOfDay(string? timeOfDayString)
        {
            if (string.IsNullOrWhiteSpace(timeOfDayString))
                return new TimeOfDay
                {
                    Hours = 0,
                    Minutes = 0,
                    Seconds = 0
                };

            // Trimming first lets padded cells such as " 7:05:30 " fall into the 7-character case.
            timeOfDayString = timeOfDayString.Trim();
            TimeOfDay timeOfDay = new();

            switch (timeOfDayString.Length)
            {
                // Example: "14:05:30" reads "14" at offset 0, "05" at offset 3 and "30" at offset
                // 6.
                case 8: // HH:MM:SS
                    timeOfDay.Hours = Extensions.FastParse(timeOfDayString, 0, 2);
                    timeOfDay.Minutes = Extensions.FastParse(timeOfDayString, 3, 2);
                    timeOfDay.Seconds = Extensions.FastParse(timeOfDayString, 6, 2);
                    break;

                // Example: "7:05:30" reads "7" at offset 0, "05" at offset 2 and "30" at offset 5.
                case 7: // H:MM:SS
                    timeOfDay.Hours = Extensions.FastParse(timeOfDayString, 0, 1);
                    timeOfDay.Minutes = Extensions.FastParse(timeOfDayString, 2, 2);
                    timeOfDay.Seconds = Extensions.FastParse(timeOfDayString, 5, 2);
                    break;

                // Any other length, such as "7:5:30" (6 characters), is rejected.
                default:
                    throw new ArgumentException($"Invalid timeOfDayString: {timeOfDayString}");
            }

            return timeOfDay;
        }

        /// <summary>
        /// Parses an eight-character yyyyMMdd GTFS date. Example: "20240315" gives year 2024, month
        /// 3 and day 15. A null or empty value gives default(DateOnly), which is 0001-01-01, rather
        /// than an error.
        /// </summary>
        public DateOnly ParseDateOnly(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return default;

            // The length check guarantees that the three slices below stay within the string.
            if (value.Length != 8)
                throw new FormatException($"Invalid GTFS date: {value}");

            // Non-digit text in any slice makes int.Parse throw FormatException, with the
            // invariant culture used.
            var year =
                int.Parse(value.AsSpan(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture);

            var month =
                int.Parse(value.AsSpan(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);

            var day =
                int.Parse(value.AsSpan(6, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);

            // A well-formed but impossible date, such as "20240230", makes the DateOnly
            // constructor throw ArgumentOutOfRangeException.
            return new DateOnly(year, month, day);
        }

        ///<inheritdoc/>
        public async Task ImportAgenciesAsync(ZipArchive archive, CancellationToken cancellationToken = default)
        {
            // agency.txt is mandatory, so a feed without it throws InvalidDataException from
            // GetRequiredEntry. The cancellation token reaches only the CSV reader, not the save
            // call.
            await ImportFileAsync(archive, "agency", async (entry, repo) => await repo.SaveAgenciesAsync(ReadAgenciesAsync(entry, cancellationToken)), isMandatory: true);
        }

        ///<inheritdoc/>
        public async Task ImportRoutesAsync(ZipArchive archive, IDictionary<string, string> rules, bool useNdov = false, CancellationToken cancellationToken = default)
        {
            // The route shortcut flag comes from the operator settings, while the rules and
            // useNdov come from the caller.
            await ImportFileAsync(archive, "routes", async (entry, repo) => await repo.SaveRoutesAsync(ReadRoutesAsync(entry, cancellationToken), rules, _operatorSettings.UpdateRouteShortcut, useNdov), isMandatory: true);
        }

        ///<inheritdoc/>
        public async Task ImportTripsAsync(ZipArchive archive, IDictionary<string, string> rules, CancellationToken cancellationToken = default)
        {
            // trips.txt is mandatory, and the rules dictionary is passed through to the trip save
            // call.
            await ImportFileAsync(archive, "trips", async (entry, repo) => await repo.SaveTripsAsync(ReadTripsAsync(entry, cancellationToken), rules), isMandatory: true);
        }

        ///<inheritdoc/>
        public async Task ImportStopTimesAsync(ZipArchive archive, CancellationToken cancellationToken = default)
        {
            // _tripEndpoints is filled lazily while the stop-time stream is enumerated, so
            // SaveStopTimesAsync must finish reading the stop times before it enumerates the
            // endpoints. Enumerating the dictionary's values while rows are still being added
            // would throw InvalidOperationException.
            await ImportFileAsync(
                archive,
                "stop_times",
                async (entry, repo) => await repo.SaveStopTimesAsync(ReadStopTimesAsync(entry, cancellationToken), _tripEndpoints.Values.ToAsyncEnumerable()),
                isMandatory: true);
        }

        ///<inheritdoc/>
        public async Task ImportFeedInfoAsync(ZipArchive archive, string? feedInfoTag, CancellationToken cancellationToken = default)
        {
            // feed_info.txt is optional. When present, it is written with a single upsert
            // statement instead of a streamed save.
            await ImportFileAsync(archive, "feed_info", async (entry, repo) =>
            {
                var feedInfo = await ReadFeedInfoAsync(entry, feedInfoTag, cancellationToken);
                // ExecuteSqlInterpolatedAsync turns the interpolated values of the
                // FormattableString into SQL parameters, and it is the only save call here that
                // receives the cancellation token.
                await repo.Database.ExecuteSqlInterpolatedAsync(FeedInfoDto.UpsertSql(feedInfo), cancellationToken);
            }, isMandatory: false);
        }

        ///<inheritdoc/>
        public async Task ImportStopsAsync(ZipArchive archive, IDictionary<string, string> rules, bool useNdov = false, CancellationToken cancellationToken = default)
        {
            // stops.txt is mandatory, and its rows are saved without the filtering applied to
            // trips and stop times.
            await ImportFileAsync(archive, "stops", async (entry, repo) => await repo.SaveStopsAsync(ReadStopsAsync(entry, cancellationToken), rules, useNdov), isMandatory: true);
        }

        ///<inheritdoc/>
        public async Task ImportShapesAsync(ZipArchive archive, CancellationToken cancellationToken = default)
        {
            // shapes.txt is mandatory here, even though GTFS itself treats shapes as optional.
            await ImportFileAsync(archive, "shapes", async (entry, repo) => await repo.SaveShapesAsync(ReadShapesAsync(entry, cancellationToken)), isMandatory: true);
        }

        ///<inheritdoc/>
        public async Task ImportCalendarsAsync(ZipArchive archive, CancellationToken cancellationToken = default)
        {
            // calendar.txt and calendar_dates.txt are both optional, so a feed may carry either
            // one or both.
            await ImportFileAsync(archive, "calendar", async (entry, repo) => await repo.SaveCalendarsAsync(ReadCalendarsAsync(entry, cancellationToken)), isMandatory: false);
        }

        ///<inheritdoc/>
        public async Task ImportCalendarDatesAsync(ZipArchive archive, CancellationToken cancellationToken = default)
        {
            await ImportFileAsync(archive, "calendar_dates", async (entry, repo) => await repo.SaveCalendarDatesAsync(ReadCalendarDatesAsync(entry, cancellationToken)), isMandatory: false);
        }

        ///<inheritdoc/>
        public async Task ImportTransfersAsync(ZipArchive archive, CancellationToken cancellationToken = default)
        {
            // transfers.txt is optional and runs last, because it filters on _allowedStops filled
            // by the stop-times step.
            await ImportFileAsync(archive, "transfers", async (entry, repo) => await repo.SaveTransfersAsync(ReadTransfersAsync(entry, cancellationToken)), isMandatory: false);
        }

        /// <summary>
        /// Runs one import step with its own write context, which is disposed when the step ends,
        /// whether it succeeds or fails. A missing optional entry returns quietly with nothing
        /// logged, while a missing mandatory entry throws and the exception propagates to
        /// ImportAsync.
        /// </summary>
        private async Task ImportFileAsync(
            ZipArchive archive,
            string entity,
            Func<ZipArchiveEntry, GtfsDataWriteContext, Task> importer,
            bool isMandatory)
        {
            // The stopwatch starts before the context is created, so the logged time covers
            // context creation, entry lookup and the full read-and-save.
            Stopwatch stopwatch = Stopwatch.StartNew();
            await using var repo = _dataWriteContextFactory.Create(nameof(ImportFileAsync));

            var response = GetRequiredEntry(archive, $"{entity}.txt", isMandatory);

            // The error response is produced only for absent optional files, so this early return
            // never runs for mandatory ones.
            if (!response.IsSuccess || response.Value is not { } entry)
                return;

            await importer(entry, repo);
            LogTime(entity, stopwatch);
            LogMemory(entity);
        }

        /// <summary>
        /// Looks an entry up by its exact name at the archive root, using ZipArchive.GetEntry. A
        /// file stored as "feed/agency.txt" or "Agency.txt" is therefore treated as missing.
        /// </summary>
        private static Response<ZipArchiveEntry> GetRequiredEntry(ZipArchive archive, string name, bool isMandatory)
        {
            var entry = archive.GetEntry(name);

            if (!isMandatory && entry is null)
                return Response<ZipArchiveEntry>.Error($"{name} is missing.");

            // The throw fires only for a missing mandatory entry, because the optional case has
            // already returned above.
            return Response<ZipArchiveEntry>.Success(entry ?? throw new InvalidDataException($"{name} missing."));
        }

        private void LogMemory(string stage)
        {
            // GetTotalMemory(false) does not force a collection, so the value includes garbage not
            // yet collected. Example: 52,428,800 bytes / 1024 / 1024 = 50, which is logged as "50"
            // MB.
            double managed = GC.GetTotalMemory(false) / 1024d / 1024d;
            // The stage name is left-aligned in a 30-character field so that log lines from
            // different steps line up.
            _logger.LogInformation("{Stage} Managed Memory: {Managed} MB", $"{stage,-30}", $"{managed:N0}");
        }

        private void LogTime(string stage, Stopwatch stopwatch)
        {
            // Stopping here freezes the elapsed time, so the time is logged once per step, before
            // the memory figure.
            stopwatch.Stop();
            _logger.LogInformation("{Stage} Execution Time: {ElapsedMilliseconds} ms", $"{stage,-30}", $"{stopwatch.ElapsedMilliseconds:N0}");
        }

        #endregion

        #region Field(s)

        /// <summary>
        /// Creates a fresh write context for every import step. No context is shared between steps.
        /// </summary>
        private IGtfsDataWriteContextFactory _dataWriteContextFactory;
        /// <summary>
        /// Source of the primary keys used to resolve agency, route, trip, stop, service, shape and
        /// calendar ids.
        /// </summary>
        private IGtfsStaticStore _staticStore;

        private readonly Dictionary<string, string> _routeToAgency = [];
        /// <summary>
        /// Start and end of each kept trip, keyed by the trip's primary key and built up while
        /// stop_times.txt streams.
        /// </summary>
        private readonly Dictionary<long, TripEndpointDto> _tripEndpoints = [];
        /// <summary>
        /// Agency ids kept from agency.txt, compared with the set's default comparer, which is
        /// case-sensitive.
        /// </summary>
        private readonly HashSet<string> _agencies = [];
        /// <summary>
        /// Route ids whose trips may be imported. It is filled by the routes step and read by the
        /// trips step.
        /// </summary>
        private readonly HashSet<string> _allowedRoutes = [];
        /// <summary>
        /// Trip ids whose stop times may be imported. It is filled by the trips step.
        /// </summary>
        private readonly HashSet<string> _allowedTrips = [];
        /// <summary>
        /// Stop ids used by kept stop times. It limits transfers when cross-agency transfers are
        /// off.
        /// </summary>
        private readonly HashSet<string> _allowedStops = [];
        private readonly HashSet<string> _allowedShapes = [];
        private readonly HashSet<string> _allowedServices = [];
        private readonly GTFSOperatorSettings _operatorSettings;
        private readonly ILogger<GtfsStaticImporter> _logger;

        #endregion
    }
}
