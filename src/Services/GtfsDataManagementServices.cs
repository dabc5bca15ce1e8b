/*
 * Manages the gtfs schema as a whole. It creates the schema's objects from database scripts found
 * in this assembly, drops all structures or all data, exports and imports all data through a
 * directory, and loads a stop-name mapping CSV with a PostgreSQL COPY. Each method opens its own
 * system data context from the read context factory and disposes it before returning, so no
 * context is shared between calls. The creation methods and the CSV load make sure the schema
 * exists before running their scripts.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;
using Prireto.Common.DataAccess.Utils;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public class GtfsDataManagementServices : GTFSDataReadServicesBase, IGTFSDataManagementServices
{
    private readonly ILogger<GtfsDataManagementServices> _logger;

    public GtfsDataManagementServices(IGTFSDataReadContextFactory dataReadContextFactory, ILoggerFactory loggerFactory) :
        base(dataReadContextFactory, loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<GtfsDataManagementServices>();
    }

    /// <summary>
    /// Fixed at gtfs, the same value GTFSDataReadContextFactory.GetSchemaName returns; every
    /// operation here passes it to the system context.
    /// </summary>
    public string SchemaName
    {
        get { return "gtfs"; }
    }

    public void RemoveAllStructures()
    {
        using (var systemDataContext = DataReadContextFactory.CreateSystemDataContext())
        {
            systemDataContext.RemoveAllStructures(SchemaName);
        }
    }

    public void RemoveAllData()
    {
        using (var systemDataContext = DataReadContextFactory.CreateSystemDataContext())
        {
            systemDataContext.RemoveAllData(SchemaName, true);
        }
    }

    public void CreateAllStructures()
    {
        _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures - Schema = [{schemaName}] - Begin ", SchemaName);

        // GetType() gives the runtime type, so a subclass declared in another assembly would have
        // its scripts taken from that assembly instead.
        var myAssembly = GetType().Assembly;

        var builder = new DatabaseScriptBuilder(myAssembly);
        var databaseScriptFiles = builder.Build();

        using var systemDataContext = DataReadContextFactory.CreateSystemDataContext();
        // Ensuring the schema first lets the scripts create their objects in it on a database
        // where it does not yet exist.
        systemDataContext.EnsureSchemaExists(SchemaName);

        systemDataContext.RunDatabaseScripts(databaseScriptFiles, false);

        _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures - Schema = [{schemaName}] - Finished ", SchemaName);
    }

    /// <summary>
    /// Follows the same steps as the parameterless overload, but the script set comes from
    /// BuildForOperator for the given operator key.
    /// </summary>
    public void CreateAllStructures(string operatorKey)
    {
        _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures for [{operator}] - Schema = [{schemaName}] - Begin ", operatorKey,
            SchemaName);

        var myAssembly = GetType().Assembly;

        var builder = new DatabaseScriptBuilder(myAssembly);
        var databaseScriptFiles = builder.BuildForOperator(operatorKey);

        using var systemDataContext = DataReadContextFactory.CreateSystemDataContext();
        systemDataContext.EnsureSchemaExists(SchemaName);

        systemDataContext.RunDatabaseScripts(databaseScriptFiles, false);

        _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures for [{operator}] - Schema = [{schemaName}] - Finished ", operatorKey,
            SchemaName);
    }

    public void PopulateStaticStopNameMappingData(string workingDirectory)
    {

        _logger.LogInformation("GtfsDataManagementServices.PopulateStaticStopNameMappingData - Begin ");
        var databaseScriptFiles = new List<DatabaseScriptFile>();

        // The path is fixed relative to workingDirectory, e.g. /data gives
        // /data/static/GTFS/stop_name_map.csv. Reading the first line throws if the file is
        // missing or empty.
        var filepath = workingDirectory + "/static/GTFS/stop_name_map.csv";
        var firstLine = File.ReadLines(filepath).First();
        var fullFilePath = Path.GetFullPath(filepath);

        // The target table is the file name without its extension, so stop_name_map.csv loads into
        // gtfs.stop_name_map. The header line becomes the COPY column list verbatim, HEADER true
        // skips it during the load, and single quotes in the path are doubled to keep the SQL
        // literal intact.
        var fileName = Common.Core.Utils.FileHelper.GetShortFileNameWithoutExtension(filepath);
        var copyScript = $"COPY {SchemaName}.{fileName}({firstLine}) " +
                         $"FROM '{fullFilePath.Replace("'", "''")}' (FORMAT CSV, HEADER true, QUOTE '\"', ESCAPE '\\');";

        var databaseScriptFile = new DatabaseScriptFile
        {
            Name = fileName,
            ResourceName = $"{SchemaName}.{fileName}.Copy",
            Content = copyScript,
            ContentType = DatabaseObjectType.Table
        };
        databaseScriptFiles.Add(databaseScriptFile);

        // The caller name is passed explicitly here instead of relying on the empty default.
        using var systemDataContext = DataReadContextFactory.CreateSystemDataContext("PopulateStaticStopNameMappingData");

        systemDataContext.EnsureSchemaExists(SchemaName);

        systemDataContext.RunDatabaseScripts(databaseScriptFiles, false);

        _logger.LogInformation("GtfsDataManagementServices.PopulateStaticStopNameMappingData - Finished ");

    }

    /// <summary>
    /// Export and import only forward the schema name and the given directory to the system
    /// context.
    /// </summary>
    public void ExportAllData(string outputDir)
    {
        using var systemDataContext = DataReadContextFactory.CreateSystemDataContext();
        systemDataContext.ExportAllData(SchemaName, outputDir);
    }

    public void ImportAllData(string outputDir)
    {
        using var systemDataContext = DataReadContextFactory.CreateSystemDataContext();
        systemDataContext.ImportAllData(SchemaName, outputDir);
    }
}
