using System;
using System.Threading.Tasks;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

/// <summary>
/// Owns one open connection and one binary COPY for its whole life. Rows go in through Write, and
/// only Complete or CompleteAsync before disposal keeps them.
/// </summary>
public abstract class DtoSaveContext<TDto> : IDtoSaveContext<TDto>
{
    private readonly NpgsqlConnection _connection;
    protected readonly NpgsqlBinaryImporter Writer;
    private bool _completed;
    public int Count { get; private set; }

    protected DtoSaveContext(string copySql, string connectionString)
    {
        // The connection is opened in the constructor, so a bad connection string fails at
        // construction time; a rejected COPY releases it before the error is passed on.
        _connection = new NpgsqlConnection(connectionString);
        _connection.Open();
        try { Writer = _connection.BeginBinaryImport(copySql); }
        catch { _connection.Dispose(); throw; }
    }

    /// <summary>
    /// Synchronous write.
    /// </summary>
    public void Write(TDto dto, long realtimeFeedId)
    {
        // Each row must be started before its fields are written, and the subclass must write
        // exactly the columns named in the COPY statement.
        Writer.StartRow();
        WriteEntity(dto, realtimeFeedId);
        Count++;
    }

    /// <summary>
    /// Asynchronous write.
    /// </summary>
    public async Task WriteAsync(TDto dto, long realtimeFeedId)
    {
        await Writer.StartRowAsync();
        await WriteEntityAsync(dto, realtimeFeedId);
        Count++;
    }

    protected abstract void WriteEntity(TDto dto, long realtimeFeedId);
    protected abstract Task WriteEntityAsync(TDto dto, long realtimeFeedId);

    public void Complete()
    {
        if (_completed)
            return;
        
        try
        {
            // The import is committed only when this returns. Rows written without a completed
            // import are not kept.
            Writer.Complete();
        }
        finally
        {
            // The flag is set even if completion throws, so a second call returns at once instead
            // of retrying.
            _completed = true;
            Writer.Dispose();
            _connection.Dispose();
        }
    }

    public async Task CompleteAsync()
    {
        if (_completed)
            return;
        
        try
        {
            await Writer.CompleteAsync();
        }
        finally
        {
            _completed = true;
            await Writer.DisposeAsync();
            await _connection.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing without completing cancels the import, so none of its rows are kept, and
        // releases the connection.
        if (!_completed)
        {
            _completed = true;
            await Writer.DisposeAsync();
            await _connection.DisposeAsync();
        }
    }
    public void Dispose()
    {
        if (!_completed)
        {
            _completed = true;
            Writer.Dispose();
            _connection.Dispose();
        }
    }
}
