// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.PostgreSQL.Interfaces): a streaming writer that must be completed.
namespace Prireto.Common.DataAccess.PostgreSQL.Interfaces;

/// <summary>
/// A writer whose rows are kept only once Complete or CompleteAsync has run.
/// </summary>
public interface IEntitySaveContext : IDisposable, IAsyncDisposable
{
    void Complete();

    Task CompleteAsync();
}
