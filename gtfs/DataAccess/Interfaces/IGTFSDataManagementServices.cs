namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Creates, removes, exports and imports the gtfs schema and its data.
/// </summary>
public interface IGTFSDataManagementServices
{
    /// <summary>The schema the GTFS objects live in ("gtfs").</summary>
    string SchemaName { get; }

    /// <summary>Drops every object of the schema.</summary>
    void RemoveAllStructures();

    /// <summary>Deletes the data of every table of the schema.</summary>
    void RemoveAllData();

    /// <summary>Creates the schema and runs every embedded script.</summary>
    void CreateAllStructures();

    /// <summary>Creates the schema and runs the embedded scripts of one operator.</summary>
    void CreateAllStructures(string operatorKey);

    /// <summary>Loads static/GTFS/stop_name_map.csv of the working directory into gtfs.stop_name_map.</summary>
    void PopulateStaticStopNameMappingData(string workingDirectory);

    /// <summary>Writes the data of every table to files in outputDir.</summary>
    void ExportAllData(string outputDir);

    /// <summary>Reads the data of every table from the files in outputDir.</summary>
    void ImportAllData(string outputDir);
}
