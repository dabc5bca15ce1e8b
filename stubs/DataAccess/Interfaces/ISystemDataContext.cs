// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Interfaces): schema-level database work.
using Prireto.Common.DataAccess.Domain;

namespace Prireto.Common.DataAccess.Interfaces;

/// <summary>
/// Runs scripts and whole-schema operations. Scripts run in list order; continueOnError false
/// makes the first failing script throw, true logs the failure and runs the rest.
/// </summary>
public interface ISystemDataContext : IDisposable, IAsyncDisposable
{
    void RunDatabaseScript(DatabaseScriptFile script, bool continueOnError);

    void RunDatabaseScripts(IList<DatabaseScriptFile> scripts, bool continueOnError = false);

    Task RunDatabaseScriptsAsync(IList<DatabaseScriptFile> scripts, bool continueOnError = false);

    /// <summary>Drops the schema with everything in it.</summary>
    void RemoveAllStructures(string schemaName);

    /// <summary>Empties every table of the schema, restarting identities when asked.</summary>
    void RemoveAllData(string schemaName, bool restartIdentity);

    void EnsureSchemaExists(string schemaName);

    /// <summary>Writes one "table.csv" (with header) per table of the schema.</summary>
    void ExportAllData(string schemaName, string outputDir);

    /// <summary>Loads every "table.csv" of the folder into the schema's table of that name.</summary>
    void ImportAllData(string schemaName, string inputDir);
}
