/*
 * Turns the base names of a set of data files into final file names by rewriting its properties in
 * place. Update adds only an extension, and UpdateWithOutputFolder adds a per-vehicle folder as
 * well as the extension. Both methods build on the current values, so a second call extends the
 * result of the first. Most names get ".xml", while the next-stop and detour names get ".json".
 */
using Prireto.Common.Core.Utils;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode
{
    public class AvmsFileNames
    {
        /// <summary>
        /// Defaults are bare names with no folder or extension, and any setter can replace them
        /// before a finishing call.
        /// </summary>
        public string PlannedPatternFileName { get; set; } = "PlannedPatternDelivery";
        public string VehicleMonitoringFileName { get; set; } = "VehicleMonitoringDelivery";
        public string RunMonitoringFileName { get; set; } = "RunMonitoringDelivery";
        public string PatternMonitoringFileName { get; set; } = "PatternMonitoringDelivery";
        public string JourneyMonitoringFileName { get; set; } = "JourneyMonitoringDelivery";
        
        public string MapDataFileName { get; set; } = "mapdata";
        public string SpeedDataFileName { get; set; } = "speeddata";
        public string GnssLocationFileName { get; set; } = "gnsslocation";
        public string VehicleToIpFileName { get; set; } = "vehicletoip";
        public string VehicleToIpNetFileName { get; set; } = "vehicletoipnet";
        public string VarA4196FileName { get; set; } = "var_a4196";
        public string NextStopFileName { get; set; } = "nextstop";
        public string DetourFileName { get; set; } = "detours";

        /// <summary>
        /// Appends to the current value, so calling it twice turns "mapdata" into "mapdata.xml" and
        /// then "mapdata.xml.xml".
        /// </summary>
        public void Update(string vehicleLabel)
        {
            PlannedPatternFileName += ".xml";
            VehicleMonitoringFileName += ".xml";
            RunMonitoringFileName += ".xml";
            PatternMonitoringFileName += ".xml";
            JourneyMonitoringFileName += ".xml";
            
            MapDataFileName += ".xml";
            SpeedDataFileName += ".xml";
            GnssLocationFileName += ".xml";
            VehicleToIpFileName += ".xml";
            VehicleToIpNetFileName += ".xml";
            VarA4196FileName += ".xml";
            NextStopFileName += ".json";
            DetourFileName += ".json";
        }
        
        public void UpdateWithOutputFolder(string baseOutputFolder, string vehicleLabel)
        {
            // Both folders come from the same base: one named by the label and one with "_tst"
            // added to the label.
            var outputFolder = FileHelper.EnsureTrailingDelimiter(baseOutputFolder) + vehicleLabel + "/";
            var outputTestFolder = FileHelper.EnsureTrailingDelimiter(baseOutputFolder) + vehicleLabel + "_tst/";
            
            // With label "bus7", this becomes whatever EnsureTrailingDelimiter returns for the
            // base, followed by "bus7/PlannedPatternDelivery.xml".
            PlannedPatternFileName = outputFolder + PlannedPatternFileName + ".xml";
            VehicleMonitoringFileName = outputFolder + VehicleMonitoringFileName + ".xml";
            RunMonitoringFileName = outputFolder + RunMonitoringFileName + ".xml";
            PatternMonitoringFileName = outputFolder + PatternMonitoringFileName + ".xml";
            JourneyMonitoringFileName = outputFolder + JourneyMonitoringFileName + ".xml";
            
            MapDataFileName = outputFolder + MapDataFileName + ".xml";
            SpeedDataFileName = outputFolder + SpeedDataFileName + ".xml";
            GnssLocationFileName = outputFolder + GnssLocationFileName + ".xml";
            VehicleToIpFileName = outputFolder + VehicleToIpFileName + ".xml";
            VehicleToIpNetFileName = outputFolder + VehicleToIpNetFileName + ".xml";
            // Only this name and NextStopFileName go to the "_tst" folder, while DetourFileName
            // stays in the label folder.
            VarA4196FileName = outputTestFolder + VarA4196FileName + ".xml";
            NextStopFileName = outputTestFolder + NextStopFileName + ".json";
            DetourFileName = outputFolder + DetourFileName + ".json";
        }
    }
}
