/*
 * Maps GTFS schedule and realtime tables onto Entity Framework Core entity sets and places them in
 * the "gtfs" PostgreSQL schema. The constructor hands all connection and logging arguments to
 * PostgreSQLDbContext and then replaces the schema name. When the model is built, OnModelCreating
 * runs the base configuration first. It then makes that schema the default and applies one mapping
 * class per entity. The schema must therefore be set in the constructor, before the model is
 * built, so that the tables resolve to "gtfs".
 */
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

public class GTFSDataContext : PostgreSQLDbContext
{
    /// <summary>
    /// The registry and connection string may be null, but a data source is required. The context
    /// label defaults to an empty string. All of them are passed unchanged to the base constructor.
    /// </summary>
    public GTFSDataContext(
        IDataContextRegistry? dbContextRegistry,
        string? connectionString,
        NpgsqlDataSource dataSource,
        ILoggerFactory loggerFactory,
        string context = "")
        : base(dbContextRegistry, connectionString, dataSource, loggerFactory, context)
    {
        // Overwrite the SchemaName from the base to use the gtfs schema for this context
        this.SetSchemaName("gtfs");
    }

    /// <summary>
    /// EF Core assigns these DbSet properties when the context is created, so they need no
    /// initializer. Each entity listed here also has a matching mapping applied in OnModelCreating.
    /// </summary>
    public DbSet<AgencyDto> Agencies { get; set; }

    public DbSet<CalendarDateDto> CalendarDates { get; set; }

    public DbSet<CalendarDto> Calendars { get; set; }

    public DbSet<FeedInfoDto> FeedInfos { get; set; }

    public DbSet<RouteDto> Routes { get; set; }

    public DbSet<ShapeDto> Shapes { get; set; }

    public DbSet<StopDto> Stops { get; set; }

    public DbSet<StopTimeDto> StopTimes { get; set; }

    public DbSet<TransferDto> Transfers { get; set; }

    public DbSet<TripDto> Trips { get; set; }

    public DbSet<VehiclePositionDto> VehiclePositions { get; set; }

    public DbSet<TripUpdateDto> TripUpdates { get; set; }

    public DbSet<AlertDto> Alerts { get; set; }

    public DbSet<StopTimeUpdateDto> StopTimeUpdates { get; set; }

    public DbSet<EntitySelectorDto> EntitySelectors { get; set; }
    
    public DbSet<NewShapeDto> NewShapes { get; set; }

    public DbSet<RealTimeFeedDto> RealTimeFeeds { get; set; }

    public DbSet<StopNameMapDto> StopNameMaps { get; set; }

    public DbSet<TripEndpointDto> TripEndpoints { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base configuration runs first, so the default schema and the entity mappings below
        // are applied after it and take effect on top of it.
        base.OnModelCreating(modelBuilder);

        // Tables whose mappings name no schema of their own are placed in SchemaName, which the
        // constructor set to "gtfs".
        modelBuilder.HasDefaultSchema(this.SchemaName);

        // Each mapping class is created directly and receives the EntityTypeBuilder for its
        // entity. Adding a new DbSet means adding a matching line here.
        new AgencyDtoMap().Configure(modelBuilder.Entity<AgencyDto>());
        new CalendarDateDtoMap().Configure(modelBuilder.Entity<CalendarDateDto>());
        new CalendarDtoMap().Configure(modelBuilder.Entity<CalendarDto>());
        new FeedInfoDtoMap().Configure(modelBuilder.Entity<FeedInfoDto>());
        new RouteDtoMap().Configure(modelBuilder.Entity<RouteDto>());
        new ShapeDtoMap().Configure(modelBuilder.Entity<ShapeDto>());
        new StopDtoMap().Configure(modelBuilder.Entity<StopDto>());
        new StopTimeDtoMap().Configure(modelBuilder.Entity<StopTimeDto>());
        new TransferDtoMap().Configure(modelBuilder.Entity<TransferDto>());
        new TripDtoMap().Configure(modelBuilder.Entity<TripDto>());
        new VehiclePositionMap().Configure(modelBuilder.Entity<VehiclePositionDto>());
        new TripUpdateDtoMap().Configure(modelBuilder.Entity<TripUpdateDto>());
        new StopTimeUpdateDtoMap().Configure(modelBuilder.Entity<StopTimeUpdateDto>());
        new AlertDtoMap().Configure(modelBuilder.Entity<AlertDto>());
        new EntitySelectorDtoMap().Configure(modelBuilder.Entity<EntitySelectorDto>());
        new RealTimeFeedDtoMap().Configure(modelBuilder.Entity<RealTimeFeedDto>());
        new NewShapeDtoMap().Configure(modelBuilder.Entity<NewShapeDto>());
        new StopNameMapDtoMap().Configure(modelBuilder.Entity<StopNameMapDto>());
        new TripEndpointDtoMap().Configure(modelBuilder.Entity<TripEndpointDto>());
    }
}
