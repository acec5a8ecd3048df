/*
 * Adds two experimental commands that hand all of their work to LandXmlImportService. One imports
 * corridor data chosen by the user; the other lists the available data files. Both go through
 * BaseCommand, so they get its undo mark, telemetry and error handling.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Experiments.LandXml;

namespace EVMENIX.Civil3D.Common
{
    internal class LandXmlImportCommand : BaseCommand
    {
        /// <summary>
        /// Keeps a trailing space for metadata and telemetry, while the attribute below registers
        /// the command name without it.
        /// </summary>
        public const string Parameter = "LORDETEC_CORRIDOR ";
        public const string Title = "Generate Corridor";
        public const string Content = "Experimental: generate corridors from LandXML viewer JSON export.";
        public const string ExpandedContent = "Opens a file picker for a *-data.json export from the LandXML viewer, "
            + "then rebuilds alignments, profiles, assemblies, and corridors.";
        public const string SmallIcon = "Icons/bug-small.ico";
        public const string LargeIcon = "Icons/bug-large.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;

        /// <summary>
        /// Registered with CommandFlags.Modal and a literal name rather than the Parameter
        /// constant.
        /// </summary>
        [CommandMethod("LORDETEC_CORRIDOR", CommandFlags.Modal)]
        public void ExecuteLandXmlImportCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The service drives file selection and generation; any exception it throws is
            // reported by the base handler.
            LandXmlImportService.ImportFromUserSelection(doc);
        }
    }

    /// <summary>
    /// Same wiring as the import command, but Run only lists data files.
    /// </summary>
    internal class LandXmlListCommand : BaseCommand
    {
        public const string Parameter = "LORDETEC_CORRIDOR_LIST ";
        public const string Title = "List Corridor Exports";
        public const string Content = "Experimental: list corridor JSON exports available for Generate Corridor.";
        public const string ExpandedContent = "Lists JSON files in the LORDETEC Civil3D Data folder with road counts.";
        public const string SmallIcon = "Icons/bug-small.ico";
        public const string LargeIcon = "Icons/bug-large.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;

        /// <summary>
        /// Also modal and registered under a literal name without the trailing space.
        /// </summary>
        [CommandMethod("LORDETEC_CORRIDOR_LIST", CommandFlags.Modal)]
        public void ExecuteLandXmlListCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // Receives the active document from the base class.
            LandXmlImportService.ListDataFiles(doc);
        }
    }
}
