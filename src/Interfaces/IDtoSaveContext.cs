/*
 * Save-context contract that writes one DTO against a realtime feed id, in blocking or awaitable
 * form.
 */
using Prireto.Common.DataAccess.PostgreSQL.Interfaces;
using System.Threading.Tasks;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

public interface IDtoSaveContext<in TDto> : IEntitySaveContext
{
    void Write(TDto dto, long realtimeFeedId);

    Task WriteAsync(TDto dto, long realtimeFeedId);
}
