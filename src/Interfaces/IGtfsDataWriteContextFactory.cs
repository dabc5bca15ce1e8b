using Prireto.Common.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

/// <summary>
/// Creates write contexts and system contexts on the gtfs schema.
/// </summary>
public interface IGtfsDataWriteContextFactory
{
    GtfsDataWriteContext Create(string callerMemberName = "");

    ISystemDataContext CreateSystemDataContext(string callerMemberName = "");

    string GetReadableConnectionString();
}
