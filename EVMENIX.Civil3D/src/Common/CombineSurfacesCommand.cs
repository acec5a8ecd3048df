/*
 * Combines several TIN surfaces picked by the user into one new surface. The command method shows
 * and resets the shared progress palette, then calls ExecuteCommand. Run follows a fixed pipeline:
 * select surfaces, read their names for logging, ask for a name for the result, wrap each surface
 * that has triangles in a SurfaceWrapper, and pass the wrappers to
 * SurfaceUtils.CreateCombinedSurface. Each helper opens objects only for read in its own
 * transaction. On an AutoCAD runtime exception a helper logs it and returns what it has gathered
 * instead of throwing. Run stops early when fewer than two surfaces remain or no name is given.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Commands.Production;
using Autodesk.AutoCAD;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.MVVM.Components;
using EVMENIX.Civil3D.Commands.Standalone;
using Core;

namespace EVMENIX.Civil3D.Common {
    public class CombineSurfacesCommand : BaseCommand {
        public const string Parameter = "COMBINE_SURFACES ";
        public const string Title = "Combine Surfaces";
        public const string Content = "Combine multiple surfaces into one";
        public const string ExpandedContent = "Select multiple surfaces to combine into a single surface";
        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;
        protected override void Run(Document doc) {
            Editor ed = doc.Editor;

            try {
                GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");
                GradingStateManager.FormTitle = Title;

                // Prompt for surface selection
                List<ObjectId> selectedSurfaceIds = PromptForSurfaceSelection(ed);

                // A cancelled or failed selection yields an empty list rather than null, so this
                // count test is what stops it; the message goes only to the debug log, not to the
                // command line.
                if (selectedSurfaceIds == null || selectedSurfaceIds.Count < 2) {
                    GradingFeatureLinesLogger.Debug("\nPlease select at least 2 surfaces to combine.\n");
                    return;
                }

                // Get surface names for display
                List<string> surfaceNames = GetSurfaceNames(doc, selectedSurfaceIds);
                // The names serve only this log line; if reading them throws, numbered
                // placeholders are appended instead.
                GradingFeatureLinesLogger.Debug($"\nSelected {selectedSurfaceIds.Count} surfaces: {string.Join(", ", surfaceNames)}\n");

                // Prompt for combined surface name
                string combinedSurfaceName = PromptForSurfaceName(ed);

                // Null here means the name prompt was cancelled, returned blank text or threw; in
                // every case the command ends without creating anything.
                if (string.IsNullOrWhiteSpace(combinedSurfaceName)) {
                    GradingFeatureLinesLogger.Debug("\nCombination cancelled.\n");
                    return;
                }

                // Create SurfaceWrapper instances
                List<SurfaceWrapper> selectedSurfaces = CreateSurfaceWrappers(doc, ed, selectedSurfaceIds);

                // Checked again because surfaces with no triangles are dropped while wrapping, so
                // the count can shrink. For example, selecting three surfaces where one is empty
                // leaves two wrappers and the combine still runs; selecting two where one is empty
                // leaves one and the command stops.
                if (selectedSurfaces == null || selectedSurfaces.Count < 2) {
                    GradingFeatureLinesLogger.Debug("\nError: Could not create surface wrappers from selected surfaces.\n");
                    return;
                }

                GradingFeatureLinesLogger.Debug($"\nCombining {selectedSurfaces.Count} surfaces...\n");

                // Call the combine method
                try {
                    // The result is a tuple of the new surface and its id; success needs both a
                    // non-null surface and a non-null id.
                    var (combinedSurface, combinedId) = SurfaceUtils.CreateCombinedSurface(selectedSurfaces, combinedSurfaceName);

                    if (combinedSurface != null && !combinedId.IsNull) {
                        ed.WriteMessage($"\nSuccessfully created combined surface: '{combinedSurfaceName}'\n");
                        // The handle is logged because it stays the same for the object across
                        // drawing sessions, unlike an ObjectId.
                        GradingFeatureLinesLogger.Debug($"Combined surface ObjectId: {combinedId.Handle}\n");
                    }
                    else {
                        GradingFeatureLinesLogger.Debug("\nError: Failed to create combined surface.\n");
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception autocadEx) {
                    GradingFeatureLinesLogger.Debug($"\nError combining surfaces: {autocadEx.Message}\n");
                    // The inner catch adds a combine-specific log line; rethrowing sends the
                    // exception to the outer catch, which logs again and rethrows to the caller.
                    throw;
                }

                GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autocadEx) {
                GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {autocadEx.Message}\n");
                throw;
            }
        }

        /// <summary>
        /// Prompts the user to select surfaces in the AutoCAD editor.
        /// </summary>
        private List<ObjectId> PromptForSurfaceSelection(Editor editor) {
            // The list stays empty, never null, when the prompt is cancelled, fails or throws; it
            // ends up holding only ids that open as TinSurface.
            List<ObjectId> selectedSurfaceIds = new List<ObjectId>();

            // The DXF filter keeps AutoCAD from accepting anything but TIN surface entities at
            // pick time, and AllowDuplicates false keeps an object picked twice from being listed
            // twice.
            try {
                // Set up selection filter for surfaces
                SelectionFilter filter = new SelectionFilter(new TypedValue[] {
                    new TypedValue((int)DxfCode.Start, "AECC_TIN_SURFACE")
                });

                // Configure prompt options
                PromptSelectionOptions options = new PromptSelectionOptions() {
                    MessageForAdding = "\nSelect surfaces to combine: ",
                    AllowDuplicates = false,
                    SingleOnly = false,
                    SinglePickInSpace = false
                };

                // Prompt for selection
                PromptSelectionResult selectionResult = editor.GetSelection(options, filter);

                // Statuses other than OK and Cancel fall through without a message and return the
                // empty list.
                if (selectionResult.Status == PromptStatus.OK) {
                    foreach (SelectedObject selectedObject in selectionResult.Value) {
                        if (selectedObject != null && selectedObject.ObjectId.IsValid) {
                            // Verify it's actually a TinSurface
                            using (Transaction tr = editor.Document.TransactionManager.StartTransaction()) {
                                // Each candidate gets its own transaction; the type test checks
                                // again what the DXF filter matched, so only objects that really
                                // open as TinSurface are kept.
                                if (tr.GetObject(selectedObject.ObjectId, OpenMode.ForRead) is TinSurface) {
                                    selectedSurfaceIds.Add(selectedObject.ObjectId);
                                }
                                // Nothing was modified, so committing just ends the read-only
                                // transaction.
                                tr.Commit();
                            }
                        }
                    }
                }
                else if (selectionResult.Status == PromptStatus.Cancel) {
                    GradingFeatureLinesLogger.Debug("\nSelection cancelled.\n");
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autocadEx) {
                GradingFeatureLinesLogger.Debug($"\nError during surface selection: {autocadEx.Message}\n");
            }

            return selectedSurfaceIds;
        }

        /// <summary>
        /// Retrieves surface names from the given ObjectIds.
        /// </summary>
        private List<string> GetSurfaceNames(Document doc, List<ObjectId> surfaceIds) {
            // One name per id that opens as a TinSurface, in selection order; a surface with a
            // null name becomes "Unnamed".
            List<string> names = new List<string>();

            try {
                using (Transaction tr = doc.TransactionManager.StartTransaction()) {
                    foreach (ObjectId surfaceId in surfaceIds) {
                        if (surfaceId.IsValid) {
                            TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                            if (surface != null) {
                                names.Add(surface.Name ?? "Unnamed");
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) {
                // Fallback to generic names if we can't retrieve them
                for (int i = 0; i < surfaceIds.Count; i++) {
                    // Placeholders are numbered from 1, one per id; three ids give "Surface 1",
                    // "Surface 2" and "Surface 3", appended after any names read before the
                    // exception.
                    names.Add($"Surface {i + 1}");
                }
            }

            return names;
        }

        /// <summary>
        /// Prompts the user to enter a name for the combined surface.
        /// </summary>
        private string PromptForSurfaceName(Editor editor) {
            try {
                // AllowSpaces lets the name contain spaces; without it the space bar would end
                // input the way Enter does.
                PromptStringOptions options = new PromptStringOptions("\nEnter name for combined surface: ") {
                    AllowSpaces = true,
                    DefaultValue = "Combined_Surface"
                };

                PromptResult result = editor.GetString(options);

                // Input that is only whitespace is treated like a cancel, so Run receives null and
                // stops.
                if (result.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(result.StringResult)) {
                    return result.StringResult;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autocadEx) {
                GradingFeatureLinesLogger.Debug($"\nError prompting for surface name: {autocadEx.Message}\n");
            }

            return null;
        }

        /// <summary>
        /// Creates SurfaceWrapper instances from surface ObjectIds.
        /// </summary>
        private List<SurfaceWrapper> CreateSurfaceWrappers(Document doc, Editor editor, List<ObjectId> surfaceIds) {
            // All surfaces are read inside one transaction, and each SurfaceWrapper is constructed
            // while that transaction is still open.
            List<SurfaceWrapper> wrappers = new List<SurfaceWrapper>();

            try {
                using (Transaction tr = doc.TransactionManager.StartTransaction()) {
                    foreach (ObjectId surfaceId in surfaceIds) {
                        if (surfaceId.IsValid) {
                            TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                            if (surface != null) {
                                // Create a SurfaceWrapper for this surface if it has valid geometry
                                if (surface.Triangles.Count > 0) {
                                    SurfaceWrapper visibleSurfaces = new SurfaceWrapper(surface);

                                    wrappers.Add(visibleSurfaces);
                                }
                                else {
                                    // Skipped surfaces are only logged, not shown to the user;
                                    // they reduce the count that Run checks next.
                                    GradingFeatureLinesLogger.Debug($"\nWarning: Surface '{surface.Name}' has no triangles and will be skipped.\n");
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception autocadEx) {
                // Wrappers built before the exception are still returned, so Run's two-surface
                // check decides whether to continue.
                GradingFeatureLinesLogger.Debug($"\nError creating surface wrappers: {autocadEx.Message}\n");
            }

            return wrappers;
        }

        /// <summary>
        /// Entry point AutoCAD calls for the command; it prepares the progress view before the
        /// command body runs.
        /// </summary>
        [CommandMethod(Parameter)]
        public void ExecuteCombineSurfacesCommand() {
            // Ensure the Progress process is initialized
            if (ProgressProcess.Instance == null)
                ProgressProcess.Instance = new ProgressProcess();

            // Show the progress process
            PaletteSetServices.ShowProgressPalette(
                WebSocketTask.Progress.Name,
                ProgressProcess.Instance,
                false,
                100,
                true,
                true
            );

            // Reset progress to 0

            if (ProgressProcess.Instance?.Dispatcher?.CheckAccess() == false)
                ProgressProcess.Instance.Dispatcher.Invoke(() => ProgressProcess.Instance.ResetProgress());
            else
                ProgressProcess.Instance?.ResetProgress();

            // The palette is visible and reset to zero before this call starts the command body.
            ExecuteCommand();
        }
    }
}
