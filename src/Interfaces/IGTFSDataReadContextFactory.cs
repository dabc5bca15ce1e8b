using Prireto.Common.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

/// <summary>
/// Creates read contexts and system contexts on the gtfs schema.
/// </summary>
public interface IGTFSDataReadContextFactory
{
    GTFSDataReadContext Create(string callerMemberName = "");

    ISystemDataContext CreateSystemDataContext(string callerMemberName = "");

    string GetReadableConnectionString();
}
