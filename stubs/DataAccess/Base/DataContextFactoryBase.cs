// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Base): base of the data context factories.
using Microsoft.Extensions.Logging;
using Npgsql;
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Common.DataAccess.Base;

/// <summary>
/// Reads the connection string once and builds the one NpgsqlDataSource that every context
/// created by this factory shares.
/// </summary>
public abstract class DataContextFactoryBase<TContext>
{
    protected DataContextFactoryBase(
        IConnectionStringProvider connectionStringProvider,
        IDataContextRegistry dataContextRegistry,
        ILoggerFactory loggerFactory)
    {
        ConnectionString = connectionStringProvider.GetConnectionString();
        DataContextRegistry = dataContextRegistry;
        LoggerFactory = loggerFactory;
        DataSource = new NpgsqlDataSourceBuilder(ConnectionString).UseLoggerFactory(loggerFactory).Build();
    }

    protected IDataContextRegistry DataContextRegistry { get; }

    protected string ConnectionString { get; }

    protected NpgsqlDataSource DataSource { get; }

    protected ILoggerFactory LoggerFactory { get; }

    /// <summary>
    /// Each call returns a new context that the caller owns.
    /// </summary>
    public abstract TContext Create(string callerMemberName = "");

    public abstract ISystemDataContext CreateSystemDataContext(string callerMemberName = "");

    public virtual string GetSchemaName() => "public";

    /// <summary>
    /// The connection string with its password masked, for logs.
    /// </summary>
    public string GetReadableConnectionString()
    {
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        if (!string.IsNullOrEmpty(builder.Password))
            builder.Password = "*****";
        return builder.ConnectionString;
    }
}
