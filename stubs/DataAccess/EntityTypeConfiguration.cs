// Stand-in for the maker's shared framework (Prireto.Common.DataAccess): base of the entity maps.
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Common.DataAccess;

/// <summary>
/// Configures one entity. Column names not set by the map come from the context's snake-case
/// naming convention.
/// </summary>
public abstract class EntityTypeConfiguration<T> where T : class
{
    public void Configure(EntityTypeBuilder<T> builder) => BaseConfigure(builder);

    protected abstract void BaseConfigure(EntityTypeBuilder<T> builder);
}
