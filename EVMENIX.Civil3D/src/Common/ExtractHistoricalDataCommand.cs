/*
 * Adds a command that runs HistoricalDataExtractor on the active drawing and writes its output to
 * a JSON file. The output goes in the parent of the bundle's roaming AppData folder. The settings
 * list gains a "historical" entry pointing at an unprefixed path, while each run writes to a path
 * prefixed with the file's persistent ID.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace EVMENIX.Civil3D.Common
{
    
    
    internal class ExtractHistoricalDataCommand : BaseCommand
    {
        
        /// <summary>
        /// Ends with a space; the CommandMethod attribute uses this string as is, while telemetry
        /// trims it.
        /// </summary>
        public const string Parameter = "EXTRACTHISTORICALDATA ";
        
        public const string Title = "Historical Data Extractor";
        
        public const string Content = "This is a tool extract the historical data from an already graded file";
        
        public const string ExpandedContent = "This is a tool extract the historical data from an already graded file";
        
        public const string SmallIcon = "Icons/command_smallicon.ico";
        
        public const string LargeIcon = "Icons/command_largeicon.ico";
        
        public override string CommandTitle => Title;

        public override string CommandContent => "This is a tool extract the historical data from an already graded file";

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandExpandedContent => "This is a tool extract the historical data from an already graded file";


        public override string CommandParameter => Parameter;

        protected override System.Collections.Generic.List<SettingModel> InitializeSettings()
        {
            // Runs from the base constructor after _documentFolderPath is set; GetDirectoryName
            // drops the bundle folder, so "...\Roaming\X" yields "...\Roaming\extracted.json".
            _historicalDataJsonPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_documentFolderPath), "extracted.json");
            var settings = base.InitializeSettings();
            settings.Add(new SettingModel("historical", _historicalDataJsonPath, _historicalDataJsonPath));
            return settings;
        }

        [CommandMethod(Parameter)]
        public void ExecuteExtractHistoricalDataCommand()
        {
            // Call the base class method to execute the command
            ExecuteCommand();
        }

        /// <summary>
        /// Calls the ID service directly instead of FileName, so a failure here has no name
        /// fallback and goes to ExecuteCommandAsync's handler.
        /// </summary>
        protected override void Run(Document doc)
        {
            var fileName = Services.PersistentFileIdService.GetOrCreatePersistentFileId(doc);
            // With ID "abc" the output becomes "...\Roaming\abc_extracted.json"; the settings
            // entry keeps the unprefixed path.
            _historicalDataJsonPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_documentFolderPath), $"{fileName}_extracted.json");
            var extractor = new HistoricalDataExtractor(doc, _historicalDataJsonPath);
            // Execute the extraction
            extractor.Execute();
        }
    }
}
