/*
 * Manages the gtfs schema as a whole: dropping its structures or data, building it from script
 * files, loading a stop name map from CSV, and exporting or importing its data. Every operation
 * opens its own system data context from the inherited factory, labels it with the calling
 * method's name, and disposes it when the method returns. Structure creation and the CSV load call
 * EnsureSchemaExists first, so their scripts run only after the schema is in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prireto.Common.Core.Utils;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;
using Prireto.Common.DataAccess.Utils;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services
{
    public class GTFSDataManagementServices : GTFSDataReadServicesBase, Prireto.Integration.GTFS.DataAccess.Interfaces.IGTFSDataManagementServices
    {
        private readonly ILogger<GTFSDataManagementServices> _logger;
        
        public GTFSDataManagementServices(IGTFSDataReadContextFactory dataReadContextFactory, ILoggerFactory loggerFactory): base(dataReadContextFactory, loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<GTFSDataManagementServices>();
            _logger.LogInformation("GTFSDataManagementServices -> Constructor - ConnectionString = [{connectionString}]", ReadableConnectionString);
        }
        
        /// <summary>
        /// Every method here passes this fixed name, so all of them work on the same schema.
        /// </summary>
        public string SchemaName => "gtfs";
        
        //
        // DATABASE
        //
        
        public void RemoveAllStructures()
        {
            using var systemDataContext = DataReadContextFactory.CreateSystemDataContext(nameof(RemoveAllStructures));
            systemDataContext.RemoveAllStructures(SchemaName);
        }
        
        public void RemoveAllData()
        {
            using var systemDataContext = DataReadContextFactory.CreateSystemDataContext(nameof(RemoveAllData));
            systemDataContext.RemoveAllData(SchemaName, true);
        }
        
        public void CreateAllStructures()
        {
            _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures - Schema = [{schemaName}] - Begin ", SchemaName);
            
            // GetType() is the runtime type, so a subclass in another assembly would take its
            // scripts from that assembly instead.
            var scriptFiles = new DatabaseScriptBuilder(GetType().Assembly).Build();
                            
            using var systemDataContext = DataReadContextFactory.CreateSystemDataContext(nameof(CreateAllStructures));
            systemDataContext.EnsureSchemaExists(SchemaName);
            systemDataContext.RunDatabaseScripts(scriptFiles, false);
        
            _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures - Schema = [{schemaName}] - Finished ", SchemaName);
        }

        public void CreateAllStructures(string operatorKey)
        {
            _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures for [{operator}] - Schema = [{schemaName}] - Begin ", operatorKey, SchemaName);
            
            // Same steps as the parameterless overload, but BuildForOperator supplies the script
            // set for the given operator key.
            var scriptFiles = new DatabaseScriptBuilder(GetType().Assembly).BuildForOperator(operatorKey);
                            
            using var systemDataContext = DataReadContextFactory.CreateSystemDataContext(nameof(CreateAllStructures));
            systemDataContext.EnsureSchemaExists(SchemaName);
            systemDataContext.RunDatabaseScripts(scriptFiles, false);
        
            _logger.LogInformation("GTFSDataManagementServices.CreateAllStructures for [{operator}] - Schema = [{schemaName}] - Finished ", operatorKey, SchemaName);
        }
        
        public void PopulateStaticStopNameMappingData(string workingDirectory)
        {
            _logger.LogInformation("GtfsDataManagementServices.PopulateStaticStopNameMappingData - Begin ");
            
            var scriptFiles = new List<DatabaseScriptFile>();
            // The path is joined with a forward slash, e.g. workingDirectory /app gives
            // /app/static/GTFS/stop_name_map.csv.
            var filePath = workingDirectory + "/static/GTFS/stop_name_map.csv";
            // The header line becomes the COPY column list as it stands; a missing file throws,
            // and an empty file makes First throw.
            var columnNames = File.ReadLines(filePath).First();
            
            var fullPath = Path.GetFullPath(filePath);
            // This one value names both the target table and the script entry.
            var fileName = FileHelper.GetShortFileNameWithoutExtension(filePath);
          
            // Example: a header stop_id,name and a path /app/o'x/f.csv give COPY
            // gtfs.<fileName>(stop_id,name) FROM '/app/o''x/f.csv', with the quote doubled for the
            // SQL literal; HEADER true skips that first line. COPY FROM a file is read by the
            // database server, so the path must exist where the server runs.
            var sqlCopyStatement = $"COPY {SchemaName}.{fileName}({columnNames}) FROM '{fullPath.Replace("'", "''")}' (FORMAT CSV, HEADER true, QUOTE '\"', ESCAPE '\\');";
            
            // Marked as data content; ResourceName follows schema.fileName.Copy.
            var scriptFileCopy = new DatabaseScriptFile
            {
                Name = fileName,
                ResourceName = SchemaName + "." + fileName + ".Copy",
                Content = sqlCopyStatement,
                ContentType = DatabaseObjectType.Data
            };
            scriptFiles.Add(scriptFileCopy);
            
            using var systemDataContext = DataReadContextFactory.CreateSystemDataContext(nameof(PopulateStaticStopNameMappingData));
            systemDataContext.EnsureSchemaExists(SchemaName);
            // The single COPY script runs through the same path used for structure scripts.
            systemDataContext.RunDatabaseScripts(scriptFiles, false);
            
            _logger.LogInformation("GtfsDataManagementServices.PopulateStaticStopNameMappingData - Finished ");
        }
        
        public void ExportAllData(string outputDir)
        {
            using var systemDataContext = DataReadContextFactory.CreateSystemDataContext(nameof(ExportAllData));
            systemDataContext.ExportAllData(SchemaName, outputDir);
        }
        
        public void ImportAllData(string outputDir)
        {
            using var systemDataContext = DataReadContextFactory.CreateSystemDataContext(nameof(ImportAllData));
            systemDataContext.ImportAllData(SchemaName, outputDir);
        }
    }
}
