/*
 * Saves GTFS realtime data and alert feeds. Each call creates a write context from the inherited
 * factory, hands it the data, and disposes it on exit. The outcome becomes a Response<bool>. A
 * PostgreSQL deadlock is logged as a warning and returned as its own error message. Any other
 * exception is logged as an error and returned with its message text. Operator settings are read
 * from the provider once, when the service is constructed.
 */
using Prireto.Common.Core;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services
{
    public class GTFSRealTimeDataWriteServices : GTFSDataWriteServiceBase, IGTFSRealTimeDataWriteServices
    {
        #region Fields, Constructor
        private readonly GTFSOperatorSettings _operatorSettings;
        private readonly ILogger<GTFSRealTimeDataWriteServices> _logger;

        private List<VehicleLastUpdate> _vehicleLastUpdatesTemporary;

        public GTFSRealTimeDataWriteServices(
            IGtfsDataWriteContextFactory dataWriteContextFactory,
            IGTFSOperatorSettingsProvider operatorSettingsProvider,
            ILoggerFactory loggerFactory) : base(dataWriteContextFactory, loggerFactory)
        {
            // The provider is called once here, and the result is held for the lifetime of this
            // instance.
            _operatorSettings = operatorSettingsProvider.Get();
            _logger = loggerFactory.CreateLogger<GTFSRealTimeDataWriteServices>();
            _vehicleLastUpdatesTemporary = new List<VehicleLastUpdate>();
        }
        #endregion

        #region Public methods

        public async Task<Response<bool>> SaveRealTimeDataAsync(GtfsRealTimeDataContainer realTimeDataContainer)
        {
            try
            {
                // await using disposes the context when the method leaves the try block, including
                // when a save throws and one of the catches below handles it.
                await using var repo = DataWriteContextFactory.Create();

                // The container is passed through unchanged; how the rows are written is decided
                // by the context.
                await repo.SaveRealtimeAsync(realTimeDataContainer);

                return Response<bool>.Success(true, Constants.NORM_SUCCESSFUL_DB_INSERT_UPDATE_RESULT, nameof(SaveRealTimeDataAsync));
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
            {
                _logger.LogWarning("Deadlock on SaveRealTimeDataAsync.");
                return Response<bool>.Error("Deadlock on SaveRealTimeDataAsync.", nameof(SaveRealTimeDataAsync));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on SaveRealTimeDataAsync with exception: [{exceptionMessage}]", ex.Message);
                // Unlike the deadlock path, this overload also passes false as the response data,
                // and the exception message goes into both the log and the response.
                return Response<bool>.Error(false, $"Error on SaveRealTimeDataAsync with exception: [{ex.Message}]", nameof(SaveRealTimeDataAsync));
            }
        }

        public async Task<Response<bool>> SaveAlertDataAsync(AlertFeed alertFeed)
        {
            try
            {
                // Follows the same create, save and dispose pattern as the realtime save, with the
                // same two-tier handling of exceptions.
                await using var repo = DataWriteContextFactory.Create();

                await repo.SaveAlertsAsync(alertFeed);

                return Response<bool>.Success(true, Constants.NORM_SUCCESSFUL_DB_INSERT_UPDATE_RESULT, nameof(SaveAlertDataAsync));
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
            {
                _logger.LogWarning("Deadlock on SaveAlertDataAsync.");
                return Response<bool>.Error("Deadlock on SaveAlertDataAsync.", nameof(SaveAlertDataAsync));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on SaveAlertDataAsync with exception: [{exceptionMessage}]", ex.Message);
                return Response<bool>.Error(false, $"Error on SaveAlertDataAsync with exception: [{ex.Message}]", nameof(SaveAlertDataAsync));
            }
        }

        #endregion
    }
}
