using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.Views;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Utils.CurveUtils;
using Utils.FeatureLine;

namespace EVMENIX.Civil3D.Commands.Standalone;

/// <summary>
/// Grading check whose run covers four process types, listed by ProcessTypes. The editor is
/// captured at construction, and the surface set is built fresh on each ExecuteAction.
/// </summary>
internal class CheckExtensionsElevationsGradingCommand : BaseGradingCheckCommand
{
    /// <summary>
    /// Taken from the document at construction; it is used only to print a warning when reading the
    /// selected site throws.
    /// </summary>
    private readonly Editor _commandEditor;
    /// <summary>
    /// Road surface set used for 3D extension, PI points and surface elevations. It stays null
    /// until CreateProjectionElementsFromService runs and is set back to null if that method
    /// throws. Readers use null-conditional access, so a null value makes the PI-point step and
    /// AssignElevationFromSurfaceToAllEdges return early.
    /// </summary>
    private SurfaceElements? _projectionElements = null;

    public CheckExtensionsElevationsGradingCommand(Document doc)
    {
        _commandEditor = doc.Editor;
    }

    /// <summary>
    /// A new array is built on every access, so callers can't change the set this command reports.
    /// </summary>
    public override ProcessType[] ProcessTypes => new ProcessType[]
    {
        ProcessType.Extensions,
        ProcessType.Elevations,
        ProcessType.PiPoints,
        ProcessType.FeatureLines
    };

    /// <summary>
    /// Runs every step in order and sends progress from 0 to 100 at fixed points (15, 25, 40, 55,
    /// 75, 82, 90, 94, 97, 100). Failures in the PI-point step and in curb/RW/EOP elevation
    /// collection are contained and the run goes on. Any other exception is logged, reported as a
    /// failed 100% progress and rethrown.
    /// </summary>
    public override void ExecuteAction()
    {
        try
        {
            // 0% is sent before initialization so the progress display starts even if
            // initialization throws.
            SendProgress("Starting Extensions & Elevations Check", 0);
            _logger.LogOperation("ExecuteAction.Start", "Starting Extensions & Elevations Check", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "Start",
                ["ValidationType"] = "Extensions & Elevations (3D)"
            });

            // Initialize block lot elements with attributes - similar to LotLineNotCloseGradingCheckCommand
            var (blockLotElements, blockLotObjectsDict, linePointDict, geometryObjectsProcessor) = InitializeBlockLotElementsWithAttributes();

            // Both the element set and the object dictionary are required. The surfaces dictionary
            // may be null, because CreateProjectionElementsFromService swaps in an empty one.
            if (blockLotElements == null || blockLotObjectsDict == null)
            {
                _logger.LogOperation("ExecuteAction.InitializationFailed", "Failed to initialize block lot elements", new Dictionary<string, object>
                {
                    ["ProcessContext"] = "ExecuteAction",
                    ["Step"] = "InitializationFailed",
                    ["Reason"] = "Cannot proceed with extensions and elevations check"
                });
                // Progress is closed at 100 so the early return doesn't leave the display
                // part-way.
                SendProgress("Initialization Failed", 100);
                return;
            }

            _logger.LogOperation("ExecuteAction.ElementsInitialized", "Block lot elements initialized successfully", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "ElementsInitialized",
                ["LotLinesCount"] = blockLotElements.LotLines?.Item1?.Count ?? 0,
                ["BlockLotObjectsCount"] = blockLotObjectsDict?.Count ?? 0,
                ["SurfacesCount"] = linePointDict?.Count ?? 0
            });

            // Elements are ready. The next call builds _projectionElements, which every later
            // surface-dependent step reads.
            SendProgress("Elements Initialized", 15);

            // Create projection elements from service data for 3D processing
            CreateProjectionElementsFromService(linePointDict);
            SendProgress("Projection Elements Created", 25);

            // Process block lot elements and create feature lines
            _logger.LogOperation("ExecuteAction.CreateFeatureLines", "Creating feature lines with site", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "CreateFeatureLines",
                ["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });
            // May be null when no site is selected or when reading it throws; feature lines are
            // then created without a site, and GetSite is called with a null name.
            var selectedSiteModel = GetSiteModel();
            // Feature lines must exist before adjacency and extension, since the elevation step
            // later skips edges that have no FeatureLineObjectId.
            ProcessFeatureLines(ref blockLotElements, selectedSiteModel);

            _logger.LogOperation("ExecuteAction.CreateFeatureLines.Complete", "Feature lines creation completed", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "CreateFeatureLines",
                ["UpdatedLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });

            SendProgress("Feature Lines Created", 40);

            _logger.LogOperation("ExecuteAction.ComputeNodeAdjacency", "Computing node adjacency graph network", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "ComputeNodeAdjacency",
                ["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });
            // The graph is computed after feature lines are attached. In this method its
            // AdjacencyList count feeds only the log entries and the final progress payload.
            var blockLotElementsGraph = ComputeNodeAdjacency(ref blockLotElements);
            _logger.LogOperation("ExecuteAction.ComputeNodeAdjacency.Complete", "Node adjacency computation completed", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "ComputeNodeAdjacency",
                ["AdjacencyListCount"] = blockLotElementsGraph?.AdjacencyList?.Count ?? 0
            });

            SendProgress("Node Adjacency Computed", 55);

            // Extension average, nodes < min distance for elevation assignment, and node extension logic (like ElevationCommand and InteractiveElevationViewModel)
            _logger.LogOperation("ExecuteAction.ExtendNakedNodes3D", "Extending naked nodes using 3D logic", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "ExtendNakedNodes3D",
                ["HasProjectionElements"] = _projectionElements != null,
                ["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });
            // Clears the static pending-split queue first, so the splits read at step 7.75 are
            // only those queued by this extension pass.
            ExtendNakedNodes3D(ref blockLotElements);
            _logger.LogOperation("ExecuteAction.ExtendNakedNodes3D.Complete", "3D naked nodes extension completed", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "ExtendNakedNodes3D",
                ["UpdatedLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });

            SendProgress("3D Naked Nodes Extension Completed", 75);

            // Add PI points after extension to Property Line Lot Lines
            var site = _siteManager?.GetSite(GetSiteModel()?.Name);
            // Takes the first road surface that is non-null and has a valid ObjectId. When
            // _projectionElements is null or holds no such surface, the whole PI-point step is
            // skipped. The site looked up just above may also be null and is passed as-is.
            var surface = _projectionElements?.Roads.Item1?.OfType<SurfaceWrapper>().FirstOrDefault(s => s != null && !s.ObjectId.IsNull);
            if (surface != null)
            {
                try
                {
                    // Label for progress and logs: the layer name if it has text, otherwise the
                    // surface's own name, otherwise a fixed placeholder.
                    var surfaceTag = string.IsNullOrWhiteSpace(surface.LayerName) ? (surface.Surface.Name ?? "UnnamedSurface") : surface.LayerName;
                    SendProgress("Step 6 - Adding PI Points", 77, new Dictionary<string, object>
                    {
                        ["subtask"] = $"Using surface '{surfaceTag}' for PI points"
                    });
                    _logger.LogOperation("ExecuteAction.AddPiPoints.Start", $"Adding PI points using surface: {surfaceTag}");
                    // Handle selects the operation and ExecuteAction runs it. The result is read
                    // back from BlockLotElements, the same pattern ProcessFeatureLines uses.
                    var piPointsHandler = new FeatureLinesHandler(blockLotElements, surface, site, addPiPoints: true);
                    piPointsHandler.Handle(FeatureLineProcessType.AddPiPoints);
                    piPointsHandler.ExecuteAction();
                    blockLotElements = piPointsHandler.BlockLotElements;
                    SendProgress("Step 6 - PI Points Added", 82, new Dictionary<string, object>
                    {
                        ["subtask"] = $"PI points added using surface: {surfaceTag}"
                    });
                    _logger.LogOperation("ExecuteAction.AddPiPoints.Success", $"Added PI points using surface: {surfaceTag}");
                }
                catch (Exception piEx)
                {
                    // Swallowed so highlighting and elevation collection still run. The
                    // reassignment above happens only after ExecuteAction returns, so on error the
                    // local variable keeps its value from before this step.
                    _logger.LogError("ExecuteAction.AddPiPoints.Error", "Failed while adding PI points or computing elevations", piEx);
                }
            }

            _logger.LogOperation("ExecuteAction.HighlightErrors", "Highlighting all relevant 3D error types", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "HighlightErrors",
                ["ErrorTypes"] = "Extensions, Elevations",
                ["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });
            // LotLines is a nullable value, so Value gives a copy; without the write-back below,
            // changes HighlightErrors makes through ref would be lost. If LotLines has no value,
            // Value throws and the outer catch ends the run.
            var lotLinesValue = blockLotElements.LotLines.Value;
            // Extension errors are highlighted before elevation errors, on the same copy, so the
            // second call sees the first call's changes.
            HighlightErrors(ref lotLinesValue, ProcessType.Extensions, true);
            HighlightErrors(ref lotLinesValue, ProcessType.Elevations, true);
            blockLotElements.LotLines = lotLinesValue;
            _logger.LogOperation("ExecuteAction.HighlightErrors.Complete", "3D error highlighting completed", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "HighlightErrors",
                ["ErrorTypesHighlighted"] = "Extensions, Elevations"
            });

            SendProgress("3D Error Highlighting Completed", 90);

            // Step 7.5: Collect elevations for Curb, RW, EOP, and CL layers only
            SendProgress("Step 7.5 - Collecting Elevations", 92, new Dictionary<string, object>
            {
                ["subtask"] = "Collecting elevations for curbs, right of ways, EOP, and road center line (CL)"
            });
            _logger.LogOperation("ExecuteAction.CollectElevations.Start", "Starting elevation collection for curbs, RW, EOP, and CL");

            // Returns false instead of throwing, so both branches only report status and the run
            // continues to the dictionary refresh.
            if (CollectCurbRwEopElevations(ref blockLotElements, _projectionElements, site, _siteManager))
            {
                SendProgress("Step 7.5 - Elevations Collected", 94, new Dictionary<string, object>
                {
                    ["subtask"] = "Elevations collected for curbs, right of ways, EOP, and road center line (CL)"
                });
                _logger.LogOperation("ExecuteAction.CollectElevations.Success", "Completed elevation collection for curbs, RW, EOP, and CL");
            }
            else
            {
                SendProgress("Step 7.5 - Elevations Collection Failed", 94, new Dictionary<string, object>
                {
                    ["subtask"] = "Elevation collection failed for curbs, right of ways, EOP, and road center line (CL)"
                });
                _logger.LogOperation("ExecuteAction.CollectElevations.Failed", "Elevation collection failed for curbs, RW, EOP, and CL");
            }

            // Copies each non-empty road layer's current edges into the dictionary so it reflects
            // the elevations just collected.
            RefreshRoadLayerBlockLotObjectsDict(blockLotElements, blockLotObjectsDict);

            // Reads the static queue that the 3D extension step filled; the list is empty when
            // that step queued no splits.
            var pendingRoadElementSplits = ExtendAndGetElevationHandler.GetPendingRoadElementSplits();
            if (pendingRoadElementSplits.Count > 0)
            {
                SendProgress("Step 7.75 - Road Element Splits", 96);
                // Splits change the road edge lists, so the dictionary is refreshed again
                // afterwards; without that it would still hold the edges from before the split.
                ApplyPendingRoadElementSplits(ref blockLotElements, pendingRoadElementSplits, blockLotObjectsDict);
                RefreshRoadLayerBlockLotObjectsDict(blockLotElements, blockLotObjectsDict);
            }

            SendProgress("Extensions & Elevations Processing Complete", 97);

            // Sync JSON and Dictionary with PI Points and Elevation Updates
            _logger.LogOperation("ExecuteAction.SetupEventsAndExport", "Setting up lot lines events and exporting JSON", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "SetupEventsAndExport",
                ["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });
            // Final sync: sets up lot-line events and writes the element set back into the object
            // dictionary.
            SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, blockLotObjectsDict);

            // Log results
            var totalLotLines = blockLotElements?.LotLines?.Item1?.Count ?? 0;
            var totalNodes = blockLotElementsGraph?.AdjacencyList?.Count ?? 0;
            _logger.LogOperation("ExecuteAction.Results", "Extensions & Elevations Check Results", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["Step"] = "Results",
                ["TotalLotLines"] = totalLotLines,
                ["TotalNodes"] = totalNodes,
                ["ValidationType"] = "Extensions & Elevations (3D)",
                ["Success"] = totalLotLines > 0
            });

            // Success here means only that lot lines exist. Earlier contained failures (PI points,
            // elevation collection) don't change this result.
            if (totalLotLines > 0)
            {
                _logger.LogOperation("ExecuteAction.Success", "Extensions and elevations check completed successfully", new Dictionary<string, object>
                {
                    ["ProcessContext"] = "ExecuteAction",
                    ["Step"] = "Success",
                    ["Message"] = "3D validation for extensions and elevations completed",
                    ["Details"] = "Feature line creation, node adjacency computation and 3D extension completed",
                    ["ExportStatus"] = "Lot lines events have been set up, dictionary updated, and JSON exported",
                });
            }
            else
            {
                _logger.LogOperation("ExecuteAction.NoElements", "No elements found to process", new Dictionary<string, object>
                {
                    ["ProcessContext"] = "ExecuteAction",
                    ["Step"] = "NoElements",
                    ["TotalLotLines"] = totalLotLines
                });
            }

            SendProgress("Extensions & Elevations Check Complete", 100, new Dictionary<string, object>
            {
                ["status"] = "Done",
                ["totalLotLines"] = totalLotLines,
                ["totalNodes"] = totalNodes,
                ["validationType"] = "Extensions & Elevations (3D)",
                ["youAreIn"] = this.GetType().Name
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("ExecuteAction.Error", "Error during extensions and elevations check", ex, new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExecuteAction",
                ["ErrorType"] = ex.GetType().Name,
                ["ErrorMessage"] = ex.Message
            });
            SendProgress("Extensions & Elevations Check Failed", 100);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Builds a SiteModel that carries only the selected site's name and ObjectId. It returns null
    /// when no site is selected or when reading it throws; only the throwing case also writes a
    /// warning to the command editor.
    /// </summary>
    private SiteModel? GetSiteModel()
    {
        try
        {
            // Use selected site from SiteManager instead of getting site from blockLotObjectsDict
            var selectedSite = _siteManager?.SelectedSite;

            if (selectedSite != null)
            {
                var selectedSiteModel = new SiteModel
                {
                    Name = selectedSite.Name,
                    ObjectId = selectedSite.ObjectId
                };

                GradingFeatureLinesLogger.Debug($"\nUsing selected site: {selectedSite.Name}\n");
                return selectedSiteModel;
            }
            else
            {
                GradingFeatureLinesLogger.Debug("\nWarning: No site selected. Feature lines will be created without site context.\n");
                return null;
            }
        }
        catch (Exception ex)
        {
            _commandEditor?.WriteMessage($"\nWarning: Could not get site model: {ex.Message}\n");
            GradingFeatureLinesLogger.Debug($"\nWarning: Could not get site model: {ex.Message}\n");
            return null;
        }
    }

    /// <summary>
    /// Runs two operations on one handler in order: collect existing feature lines, then create the
    /// ones still missing. Reversing them would lose the existing-line information that the
    /// creation pass relies on. The handler's result replaces the caller's elements, and errors are
    /// rethrown so ExecuteAction stops the run.
    /// </summary>
    private void ProcessFeatureLines(ref BlockLotElements blockLotElements, SiteModel selectedSiteModel)
    {
        try
        {
            GradingFeatureLinesLogger.Debug("\nCreating feature lines...\n");

            // Use FeatureLinesHandler to process feature lines - similar to ElevationCommand.ProcessFeatureLines
            var site = _siteManager?.GetSite(selectedSiteModel?.Name);
            // With no site model, GetSite receives a null name; whatever site results is passed to
            // the handler together with the site manager.
            var featureLinesHandler = new FeatureLinesHandler(blockLotElements, site, _siteManager);

            // Get all feature lines using generic method
            featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
            featureLinesHandler.ExecuteAction();

            // Create feature lines if not already existing
            featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
            featureLinesHandler.ExecuteAction();

            // Update the original references with the processed results
            blockLotElements = featureLinesHandler.BlockLotElements;

            GradingFeatureLinesLogger.Debug($"Feature lines processing completed.\n");
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError during feature lines processing: {ex.Message}\n");
            throw;
        }
    }

    /// <summary>
    /// 2D variant of the extension chain. It uses no surfaces (null projection elements, is2D true)
    /// and checks for cancellation after each handler. The chain is: average extension limit, then
    /// extension data collection, then extension with elevation, and the limit feeds both later
    /// handlers. On cancellation it returns before the final reassignment, so the ref argument
    /// keeps the reference it was passed.
    /// </summary>
    public static void ExtendNakedNodesHelper(ref BlockLotElements blockLotElements)
    {
        try
        {
            GradingFeatureLinesLogger.Debug("\nStarting naked nodes extension...\n");
            // Empties the static split queue so splits left from an earlier run aren't applied
            // with this one.
            ExtendAndGetElevationHandler.ClearPendingRoadElementSplits();

            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                // Handing cancellation to the active document before returning leaves that
                // handling to the helper rather than to this method's callers.
                ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
                return;
            }

            // The average extension distance is computed once here and given to both later
            // handlers, so they use the same limit.
            var computeExtensionAverageHandler = new ComputeExtensionAverageHandler(blockLotElements, null);
            computeExtensionAverageHandler.ExecuteAction();
            var averageExtensionDistance = computeExtensionAverageHandler.ExtensionAverageLimit;

            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
                return;
            }

            // Collect extension data - perpendicularLines, lineAverages, featureLineAttachedToLines, curbToFeatureLinesDict
            var collectExtensionDataHandler = new CollectExtensionDataHandler(blockLotElements, null, is2D: true)
            {
                ExtensionAverageLimit = averageExtensionDistance
            };
            // Collects the data the extension handler needs next: perpendicular lines, line
            // averages and feature-line attachments, per the comment above.
            collectExtensionDataHandler.ExecuteAction();

            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
                return;
            }

            var extendAndGetElevationHandler = new ExtendAndGetElevationHandler(blockLotElements, null, is2D: true)
            {
                ExtensionAverageLimit = averageExtensionDistance
            };
            extendAndGetElevationHandler.ExecuteAction();

            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                ProgressCancellationHelper.HandleCancellation(DocumentManager.ActiveDocument);
                return;
            }

            // Only the last handler's elements are written back; the two earlier handlers were
            // built from the same input reference.
            blockLotElements = extendAndGetElevationHandler.BlockLotElements;
            GradingFeatureLinesLogger.Debug("\nNaked nodes extension completed successfully.\n");
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError during naked nodes extension: {ex.Message}\n");
            throw;
        }
    }

    /// <summary>
    /// 3D version of the extension chain. It passes _projectionElements and is2D false to all three
    /// handlers and has no cancellation checks. It then assigns surface elevations to all edges.
    /// Errors are logged with whether surfaces were present and then rethrown.
    /// </summary>
    private void ExtendNakedNodes3D(ref BlockLotElements blockLotElements)
    {
        try
        {
            // Cleared here so that ExecuteAction reads only the splits queued during this call.
            ExtendAndGetElevationHandler.ClearPendingRoadElementSplits();

            _logger.LogOperation("ExtendNakedNodes3D.Start", "Starting 3D naked nodes extension", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExtendNakedNodes3D",
                ["HasProjectionElements"] = _projectionElements != null,
                ["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });

            // Compute extension average using 3D logic with projection elements for 3D intersections
            // This matches Step 3 from ElevationCommand.cs - provide projection elements for 3D calculations
            var computeExtensionAverageHandler = new ComputeExtensionAverageHandler(blockLotElements, _projectionElements);
            // The limit computed here is shared by the collect and extend handlers below, as in
            // the 2D variant.
            computeExtensionAverageHandler.ExecuteAction();
            var averageExtensionDistance = computeExtensionAverageHandler.ExtensionAverageLimit;

            // Collect extension data with 3D logic - has3DData: false because we don't collect road center lines
            // This matches Step 3 from ElevationCommand.cs - no road center line data collection needed
            var collectExtensionDataHandler = new CollectExtensionDataHandler(blockLotElements, _projectionElements, is2D: false)
            {
                ExtensionAverageLimit = averageExtensionDistance
            };
            collectExtensionDataHandler.ExecuteAction();

            // Extend nodes with 3D logic - has3DData: false because we don't need road center line data
            // This matches Step 3 from ElevationCommand.cs
            var extendAndGetElevationHandler = new ExtendAndGetElevationHandler(blockLotElements, _projectionElements, is2D: false)
            {
                ExtensionAverageLimit = averageExtensionDistance
            };
            extendAndGetElevationHandler.ExecuteAction();

            // Reassigned before surface elevations are assigned, so elevations go onto the
            // extended edges rather than the pre-extension set.
            blockLotElements = extendAndGetElevationHandler.BlockLotElements;

            _logger.LogOperation("ExtendNakedNodes3D.ExtensionComplete", "3D naked nodes extension completed", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExtendNakedNodes3D",
                ["HasProjectionElements"] = _projectionElements != null,
                ["UpdatedLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });

            // Skip ApplyProcessTypeForProcessing to avoid reversing - we want to KEEP the extensions
            // that were just applied by computeExtensionAverageHandler and extendAndGetElevationHandler

            // Assign elevations from surface to edges after 3D processing
            AssignElevationFromSurfaceToAllEdges(blockLotElements);

            _logger.LogOperation("ExtendNakedNodes3D.Complete", "3D naked nodes extension and elevation assignment completed successfully", new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExtendNakedNodes3D",
                ["HasProjectionElements"] = _projectionElements != null,
                ["UpdatedLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("ExtendNakedNodes3D.Error", "Error during 3D naked nodes extension", ex, new Dictionary<string, object>
            {
                ["ProcessContext"] = "ExtendNakedNodes3D",
                ["HasProjectionElements"] = _projectionElements != null
            });
            throw;
        }
    }

    // Create projection elements from service data for 3D processing
    private void CreateProjectionElementsFromService(
        Dictionary<string, List<GeometryWrapperBase>> surfaces)
    {
        // Builds SurfaceElements from the surfaces dictionary plus the road layer patterns of the
        // selected layers, then records the first road surface's handle in
        // SelectedSurfaceHandleIds. An exception leaves _projectionElements null and is not
        // rethrown, so the run continues without surfaces.
        try
        {
            _logger.LogOperation("CreateProjectionElementsFromService.Start", "Creating projection elements using surface data from service", new Dictionary<string, object>
            {
                ["ProcessContext"] = "CreateProjectionElementsFromService",
                ["SurfacesCount"] = surfaces?.Count ?? 0
            });

            // Get road surface layer patterns from the selected layers
            var roadSurfacePatterns = _layerTableModel.TryGetLayerPatternsByElementType(_selectedLayers, LayerManager.ROAD_COMBO_JSON_NAME);

            // Create projection elements with the provided surfaces
            _projectionElements = new SurfaceElements(
                surfaces: surfaces ?? new Dictionary<string, List<GeometryWrapperBase>>(),
                surfaceLayerPatterns: new List<Dictionary<string, List<string>>> { roadSurfacePatterns });

            // Extract surface handle ID from projection elements
            if (_projectionElements.Roads.Item1 != null && _projectionElements.Roads.Item1.Count > 0)
            {
                // A direct cast, so a first item that isn't a SurfaceWrapper throws into the catch
                // below and _projectionElements becomes null.
                var firstSurface = (SurfaceWrapper)_projectionElements.Roads.Item1[0];
                if (firstSurface != null)
                {
                    // Replaces the list instead of appending, so only one handle is recorded even
                    // when several road surfaces match.
                    SelectedSurfaceHandleIds = new List<string> { firstSurface.ObjectId.Handle.ToString() };
                    _logger.LogOperation("CreateProjectionElementsFromService.SurfaceHandleExtracted", "Extracted surface handle ID from TinSurface ObjectId during initialization", new Dictionary<string, object>
                    {
                        ["SurfaceObjectId"] = firstSurface.ObjectId.Handle.Value,
                        ["SurfaceHandleIds"] = SelectedSurfaceHandleIds,
                        ["SurfaceName"] = firstSurface.LayerName
                    });
                }
            }

            _logger.LogOperation("CreateProjectionElementsFromService.Success", "Projection elements created successfully using service data", new Dictionary<string, object>
            {
                ["ProcessContext"] = "CreateProjectionElementsFromService",
                ["SurfacesCount"] = surfaces?.Count ?? 0,
                ["RoadsCount"] = _projectionElements.Roads.Item1?.Count ?? 0,
                ["HasSurfaceHandleId"] = SelectedSurfaceHandleIds != null && SelectedSurfaceHandleIds.Any()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("CreateProjectionElementsFromService.Error", "Error creating projection elements from service data", ex, new Dictionary<string, object>
            {
                ["ProcessContext"] = "CreateProjectionElementsFromService",
                ["SurfacesCount"] = surfaces?.Count ?? 0
            });
            // Set to null even if the object was already built, so later steps never see a
            // half-initialized set.
            _projectionElements = null;
        }
    }

    /// <summary>
    /// Combines multiple road surfaces in projection elements into a single temporary surface.
    /// This allows all handlers to work with one surface instead of iterating through multiple.
    /// </summary>
    /// <param name="projectionElements">The projection elements containing multiple road surfaces</param>
    /// <param name="sendProgress">Optional progress callback</param>
    /// <param name="surfacesDictionary">Optional surfaces used when the projection elements hold none</param>
    /// <returns>A cleanup action when a combined surface was created, or null</returns>
    public static Action? CombineRoadSurfacesInProjectionElements(
        SurfaceElements projectionElements,
        Action<string, int, string>? sendProgress = null,
        Dictionary<string, List<GeometryWrapperBase>>? surfacesDictionary = null)
    {
        // Returns null in every case except one: a combined temporary surface has replaced
        // Roads.Item1. A non-null result therefore signals that Roads now holds one new surface.
        // Zero or one usable surface leaves Roads with at most that single surface.
        var logger = GradingFeatureLinesLogger.Instance;

        try
        {
            // Step 1: Collect road surfaces with valid object ids
            List<SurfaceWrapper>? roadSurfaces = null;

            // Surfaces already on the projection elements take priority; the dictionary is read
            // only when they yield no usable surface.
            if (projectionElements?.Roads.Item1 != null && projectionElements.Roads.Item1.Count > 0)
            {
                roadSurfaces = projectionElements.Roads.Item1
                    .OfType<SurfaceWrapper>()
                    .Where(s => s != null && !s.ObjectId.IsNull)
                    .ToList();
            }

            // If projectionElements doesn't have surfaces, try getting from dictionary
            if (roadSurfaces == null || roadSurfaces.Count == 0)
            {
                if (surfacesDictionary != null)
                {
                    // The road key is tried first. If it is missing, every list is flattened, so
                    // any SurfaceWrapper on any layer becomes a candidate.
                    if (surfacesDictionary.TryGetValue(LayerManager.ROAD_COMBO_JSON_NAME, out var surfaces))
                    {
                        roadSurfaces = surfaces
                            .OfType<SurfaceWrapper>()
                            .Where(s => s != null && !s.ObjectId.IsNull)
                            .ToList();
                    }
                    else
                    {
                        // Fallback: flatten all values
                        roadSurfaces = surfacesDictionary.Values
                            .SelectMany(list => list)
                            .OfType<SurfaceWrapper>()
                            .Where(s => s != null && !s.ObjectId.IsNull)
                            .ToList();
                    }
                }
            }

        // Zero or one candidate means nothing to combine. Example: Roads is empty and the
        // dictionary's road entry has one valid surface, so Roads becomes [that surface] and null
        // is returned.
        if (roadSurfaces == null || roadSurfaces.Count <= 1)
        {
            // If only one surface, ensure projectionElements has it
            if (roadSurfaces != null && roadSurfaces.Count == 1)
            {
                if (projectionElements?.Roads.Item1 == null || projectionElements.Roads.Item1.Count == 0)
                {
                    if (projectionElements!.Roads.Item1 == null)
                    {
                        projectionElements.Roads.Item1 = new List<GeometryWrapperBase>();
                    }
                    projectionElements.Roads.Item1.Clear();
                    projectionElements.Roads.Item1.Add(roadSurfaces[0]);
                    logger.LogOperation("CombineRoadSurfacesInProjectionElements.PopulatedSingleSurface",
                        "Populated Roads.Item1 with single surface from dictionary");
                }
            }
            return null;
        }

            // Step 2: Validate surfaces have triangles (filter out invalid ones)
            var validSurfaces = new List<SurfaceWrapper>();
            // Each candidate is opened read-only as a TinSurface. Objects that aren't TIN
            // surfaces, or that have zero triangles, are dropped. A per-surface exception is
            // logged and only that surface is skipped.
            var activeDocument = DocumentManager.ActiveDocument;
            if (activeDocument != null)
            {
                using (var tr = activeDocument.TransactionManager.StartTransaction())
                {
                    foreach (var surfaceWrapper in roadSurfaces)
                    {
                        try
                        {
                            var tinSurface = tr.GetObject(surfaceWrapper.ObjectId, OpenMode.ForRead) as TinSurface;
                            if (tinSurface != null && tinSurface.Triangles.Count > 0)
                            {
                                validSurfaces.Add(surfaceWrapper);
                            }
                            else
                            {
                                logger.LogOperation("CombineRoadSurfacesInProjectionElements.SkippedEmptySurface",
                                    $"Skipped surface '{tinSurface?.Name ?? "Unknown"}' - no triangles or invalid",
                                    new Dictionary<string, object>
                                    {
                                        ["SurfaceName"] = tinSurface?.Name ?? "Unknown"
                                    });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("CombineRoadSurfacesInProjectionElements.ValidateSurfaceError",
                                $"Error validating surface '{surfaceWrapper.ObjectId.Handle}'", ex);
                        }
                    }
                    // The transaction was used only for reading, and committing ends it normally.
                    tr.Commit();
                }
            }
            else
            {
                // With no active document nothing can be opened, so every candidate is accepted
                // unchecked.
                validSurfaces = roadSurfaces; // Fallback if no transaction
            }

        // Every candidate was filtered out: a failure is reported at 60% and Roads is left
        // unchanged.
        if (validSurfaces.Count == 0)
        {
            logger.LogError("CombineRoadSurfacesInProjectionElements.NoValidSurfaces",
                "No valid surfaces with triangles found to combine");
            sendProgress?.Invoke("Combined Surface Failed", 60, "No valid surfaces found");
            return null;
        }

            // If only one valid surface after filtering, use it directly without combining
            if (validSurfaces.Count == 1)
            {
                // Example: three candidates, two with zero triangles. Roads becomes [the one valid
                // surface], nothing is combined, and null is returned.
                if (projectionElements.Roads.Item1 == null)
                {
                    projectionElements.Roads.Item1 = new List<GeometryWrapperBase>();
                }
                projectionElements.Roads.Item1.Clear();
                projectionElements.Roads.Item1.Add(validSurfaces[0]);
                logger.LogOperation("CombineRoadSurfacesInProjectionElements.SingleValidSurface",
                    "Only one valid surface found, using it directly");
                return null;
            }

            if (sendProgress != null)
            {
                sendProgress("Creating Combined Surface", 45, $"Combining {validSurfaces.Count} road surfaces for all handlers");
            }

            logger.LogOperation("CombineRoadSurfacesInProjectionElements.Start",
                $"Combining {validSurfaces.Count} road surfaces (filtered from {roadSurfaces.Count} total)");

            // Step 3: Combine validated surfaces into single TinSurface
            var combinedSurfaceName = "Temp_CombinedRoadSurface_" + Guid.NewGuid().ToString("N");
            // The name gets a GUID in "N" format (32 hex digits, no hyphens), so repeated runs
            // create differently named temporary surfaces.
            var (combinedSurface, combinedSurfaceId) = SurfaceUtils.CreateCombinedSurface(
                validSurfaces,
                combinedSurfaceName);

            // Store combined surface ID in GradingStateManager for later access
            if (DocumentManager.ActiveDocument != null)
            {
                // Keyed by the active document's name, so a later run in the same document
                // overwrites the stored id. The write happens before the validity check below.
                global::Commands.Production.GradingStateManager.CombinedTempSurfaceIds[DocumentManager.ActiveDocument.Name] = combinedSurfaceId;
            }

            // On failure Roads still holds the original surfaces, because it is cleared only after
            // this check.
            if (combinedSurface == null || combinedSurfaceId.IsNull)
            {
                logger.LogError("CombineRoadSurfacesInProjectionElements.CreateCombinedSurface.Failed",
                    "Failed to create combined surface");
                sendProgress?.Invoke("Combined Surface Failed", 60, "Failed to create combined surface");
                return null;
            }

            // Step 4: Replace Roads.Item1 with single combined surface
            // Ensure Roads.Item1 list exists
            if (projectionElements.Roads.Item1 == null)
            {
                projectionElements.Roads.Item1 = new List<GeometryWrapperBase>();
            }

            // Clear original surfaces and add combined surface
            projectionElements.Roads.Item1.Clear();
            // Roads now holds exactly one item, so code that reads Roads.Item1[0], such as
            // AssignElevationFromSurfaceToAllEdges, gets the combined surface.
            projectionElements.Roads.Item1.Add(combinedSurface);

            // Names come from all candidates, including any filtered out during triangle
            // validation. Each name is the layer name, else the surface name, else a placeholder.
            var surfaceNames = string.Join(", ", roadSurfaces.Select(w =>
                string.IsNullOrWhiteSpace(w.LayerName)
                    ? (w.Surface.Name ?? "UnnamedSurface")
                    : w.LayerName));
            if (sendProgress != null)
            {
                sendProgress("Combined Surface Ready", 60, $"Temporary surface created: {surfaceNames}");
            }

            logger.LogOperation("CombineRoadSurfacesInProjectionElements.Complete",
                $"Created temp combined surface '{combinedSurfaceName}' and updated projection elements");

            // Return cleanup action; the temporary surface is not removed here
            return () => { };
        }
        catch (Exception ex)
        {
            logger.LogError("CombineRoadSurfacesInProjectionElements.Error",
                "Error while combining road surfaces in projection elements", ex);
            // Unlike the early-return paths, unexpected errors are rethrown, so callers must
            // handle them.
            throw;
        }
    }

    /// <summary>
    /// Gives edges elevations from the first road surface. It returns early when there is no road
    /// surface, the first entry is null, or there are no lot lines. Edges are handled one by one,
    /// so a failing edge is counted and logged and the loop goes on. Errors outside the loop are
    /// rethrown.
    /// </summary>
    private void AssignElevationFromSurfaceToAllEdges(BlockLotElements blockLotElements)
    {
        try
        {
            _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.Start", "Starting elevation assignment from surface to all edges", new Dictionary<string, object>
            {
                ["ProcessContext"] = "AssignElevationFromSurfaceToAllEdges",
                ["HasProjectionElements"] = _projectionElements != null,
                ["TotalLotLines"] = blockLotElements?.LotLines?.Item1?.Count ?? 0
            });

            // Get surface from projection elements
            if (_projectionElements?.Roads.Item1 == null || _projectionElements.Roads.Item1.Count == 0)
            {
                _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.NoSurface", "No surface available for elevation assignment");
                return;
            }

            // Only the first road surface is used, which after
            // CombineRoadSurfacesInProjectionElements is the combined one. A direct cast means an
            // item that isn't a SurfaceWrapper throws to the outer catch.
            var surfaceWrapper = (SurfaceWrapper)_projectionElements.Roads.Item1[0];
            if (surfaceWrapper == null)
            {
                _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.NoRoadSurface", "No road surface wrapper available for elevation assignment");
                return;
            }

            // Get all edges from LotLines
            var lotLines = blockLotElements.LotLines?.Item1;
            // Covers both a missing LotLines value and an empty list.
            if (lotLines == null || lotLines.Count == 0)
            {
                _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.NoLotLines", "No lot lines available for elevation assignment");
                return;
            }

            // Built once from the whole element set and shared by every edge's call, so all
            // boundary PI rewrites read the same index.
            var boundaryIndex = BoundaryElevationIndex.BuildFrom(blockLotElements);

            // Process each edge and assign elevation from surface
            var totalProcessed = 0;
            var successCount = 0;
            var errorCount = 0;

            // Items that aren't EdgeWrapperBase are skipped without being counted.
            foreach (var edge in lotLines.OfType<EdgeWrapperBase>())
            {
                try
                {
                    // Ensure edge has feature line connection
                    if (edge.FeatureLineObjectId.HasValue && surfaceWrapper.ObjectId != ObjectId.Null)
                    {
                        _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.ProcessingEdge_" + totalProcessed, "Assigning elevation from surface to edge", new Dictionary<string, object>
                        {
                            ["EdgeId"] = edge.ObjectId.Handle.Value,
                            ["FeatureLineId"] = edge.FeatureLineObjectId.Value.Handle.Value,
                            ["SurfaceId"] = surfaceWrapper.ObjectId.Handle.Value
                        });

                        // Assign elevation from surface to the feature line of this edge; rewrite boundary PIs
                        PiPointsPopulator.AssignElevationFromSurface(edge, surfaceWrapper, boundaryElevations: boundaryIndex);

                        successCount++;
                    }
                    else
                    {
                        _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.SkipEdge_" + totalProcessed, "Skipping edge without feature line", new Dictionary<string, object>
                        {
                            ["EdgeId"] = edge.ObjectId.Handle.Value
                        });
                    }

                    // Incremented only when the iteration doesn't throw. If the edge at count 2
                    // throws, it logs Error_2 and the next edge also uses suffix _2.
                    totalProcessed++;
                }
                catch (Exception ex)
                {
                    errorCount++;
                    _logger.LogError("AssignElevationFromSurfaceToAllEdges.Error_" + totalProcessed, "Error assigning elevation from surface to edge", ex, new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.Handle.Value,
                        ["SurfaceId"] = surfaceWrapper.ObjectId.Handle.Value
                    });
                    // Continue processing other edges
                }
            }

            _logger.LogOperation("AssignElevationFromSurfaceToAllEdges.Complete", "Elevation assignment from surface completed", new Dictionary<string, object>
            {
                ["ProcessContext"] = "AssignElevationFromSurfaceToAllEdges",
                ["TotalProcessed"] = totalProcessed,
                ["SuccessCount"] = successCount,
                ["ErrorCount"] = errorCount,
                ["SurfaceId"] = surfaceWrapper.ObjectId.Handle.Value
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("AssignElevationFromSurfaceToAllEdges.Error", "Error during elevation assignment from surface to all edges", ex, new Dictionary<string, object>
            {
                ["ProcessContext"] = "AssignElevationFromSurfaceToAllEdges",
                ["HasProjectionElements"] = _projectionElements != null
            });
            throw;
        }
    }

    /// <summary>
    /// Collect elevations for only Curb, RW (Right-of-Way), EOP (Edge of Pavement), and CL (Road Center Line) layers.
    /// </summary>
    /// <param name="blockLotElements">The block lot elements to process</param>
    /// <param name="projectionElements">The projection elements containing surfaces</param>
    /// <param name="site">Optional site for annotation</param>
    /// <param name="siteManager">Optional site manager</param>
    /// <returns>True if successful, false otherwise</returns>
    public static bool CollectCurbRwEopElevations(
        ref BlockLotElements blockLotElements,
        SurfaceElements projectionElements,
        Site? site = null,
        SiteManager? siteManager = null)
    {
        // Wraps the curb/RW/EOP/CL handler. Its result is written back only when ExecuteAction
        // finishes. Any exception is logged and turned into false, leaving the caller's reference
        // unchanged.
        try
        {
            var logger = GradingFeatureLinesLogger.Instance;
            logger.LogOperation("CollectCurbRwEopElevations.Start", "Starting elevation collection for curbs, RW, EOP, and CL");

            var handler = new CollectCurbRwEopElevationsHandler(blockLotElements, projectionElements, site, siteManager);
            handler.ExecuteAction();
            blockLotElements = handler.BlockLotElements;

            logger.LogOperation("CollectCurbRwEopElevations.Success", "Completed elevation collection for curbs, RW, EOP, and CL");
            return true;
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError("CollectCurbRwEopElevations.Error", "Failed while collecting elevations for curbs, RW, EOP, and CL", ex);
            return false;
        }
    }

    public static void ApplyPendingRoadElementSplits(
        ref BlockLotElements blockLotElements,
        IReadOnlyList<RoadElementSplitRequest> pending,
        Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
    {
        // Edge event processing stays suspended until this method returns and the using scope
        // disposes the handle, so edge events during the split are not processed.
        using var edgeEvents = EVMENIX.Civil3D.Common.Handlers.EdgeEventMonitor.SuspendProcessing(
            "CheckExtensionsElevations.ApplyPendingRoadElementSplits");
        // The applicator reports the requests it left unapplied; that list is then handed to
        // ExtendAndGetElevationHandler's static queue.
        RoadElementSplitApplicator.Apply(ref blockLotElements, pending, blockLotObjectsDict, out var remaining);
        ExtendAndGetElevationHandler.RemovePendingRoadElementSplits(remaining);
    }

    /// <summary>
    /// Copies road edges from the element set into the dictionary, one entry per road profile's
    /// JSON layer name. Profiles with no edges leave their existing entry untouched rather than
    /// removing it. Null inputs return without changes.
    /// </summary>
    public static void RefreshRoadLayerBlockLotObjectsDict(
        BlockLotElements blockLotElements,
        Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
    {
        if (blockLotElements == null || blockLotObjectsDict == null)
            return;

        foreach (var profile in RoadLayer3DProfiles.All)
        {
            var edges = profile.GetEdges(blockLotElements);
            if (edges != null && edges.Count > 0)
                blockLotObjectsDict[profile.JsonLayerName] = edges;
        }

        // The pattern unwraps the nullable RoadCL. The center line entry is written only when it
        // holds at least one edge.
        if (blockLotElements.RoadCL is { } roadCl &&
            roadCl.Item1 is { Count: > 0 } clEdges)
        {
            blockLotObjectsDict[LayerManager.ROAD_CENTER_LINE_JSON_NAME] = clEdges;
        }
    }

    /// <summary>
    /// The reverse of RefreshRoadLayerBlockLotObjectsDict: dictionary lists replace profile edges
    /// on the element set. Only non-empty entries are applied.
    /// </summary>
    public static void SyncBlockLotElementsRoadLayersFromDict(
        ref BlockLotElements blockLotElements,
        Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
    {
        if (blockLotElements == null || blockLotObjectsDict == null)
            return;

        foreach (var profile in RoadLayer3DProfiles.All.Where(
                     p => blockLotObjectsDict.TryGetValue(p.JsonLayerName, out var list) &&
                          list != null && list.Count > 0))
        {
            profile.SetEdges(blockLotElements, blockLotObjectsDict[profile.JsonLayerName]);
        }

        // RoadCL is updated only if it already has a value; a dictionary center line never creates
        // one.
        if (blockLotObjectsDict.TryGetValue(LayerManager.ROAD_CENTER_LINE_JSON_NAME, out var clList) &&
            clList != null && clList.Count > 0 &&
            blockLotElements.RoadCL.HasValue)
        {
            // Because RoadCL is a nullable value, SetGeometry changes a copy, and the reassignment
            // below is what stores it.
            var roadCl = blockLotElements.RoadCL.Value;
            roadCl.SetGeometry(clList);
            blockLotElements.RoadCL = roadCl;
        }
    }

    /// <summary>
    /// Applies the boundary connection sync to the PondTopOfBank profile only.
    /// </summary>
    public static void SyncPropertyLineConnectionElevations(ref BlockLotElements blockLotElements)
    {
        SyncBoundaryConnectionElevations(ref blockLotElements, BoundaryLayer3DProfile.PondTopOfBank);
    }

    public static void SyncBoundaryConnectionElevations(
        ref BlockLotElements blockLotElements,
        BoundaryLayer3DProfile profile)
    {
        // Runs one profile's sync handler and writes its elements back. The null-conditional in
        // the log data lets a null profile be logged; what the handler does with it isn't decided
        // here. Errors are logged and rethrown.
        try
        {
            var logger = GradingFeatureLinesLogger.Instance;
            logger.LogOperation("SyncBoundaryConnectionElevations.Start",
                "Starting boundary connection elevation sync",
                new Dictionary<string, object> { ["JsonLayerName"] = profile?.JsonLayerName });

            var handler = new SyncBoundaryConnectionElevationsHandler(blockLotElements, profile);
            handler.ExecuteAction();
            blockLotElements = handler.BlockLotElements;

            logger.LogOperation("SyncBoundaryConnectionElevations.Success",
                "Completed boundary connection elevation sync",
                new Dictionary<string, object> { ["JsonLayerName"] = profile?.JsonLayerName });
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Instance.LogError("SyncBoundaryConnectionElevations.Error",
                "Failed while syncing boundary connection elevations", ex);
            throw;
        }
    }

    public static void SyncAllBoundaryConnectionElevations(ref BlockLotElements blockLotElements)
    {
        // Profiles with no edges are skipped. Only Autodesk.AutoCAD.Runtime.Exception is caught
        // per profile; any other exception type stops the loop and skips the refreshes below.
        foreach (var profile in BoundaryLayer3DProfiles.All)
        {
            var edges = profile.GetEdges(blockLotElements);
            if (edges == null || edges.Count == 0)
                continue;

            try
            {
                SyncBoundaryConnectionElevations(ref blockLotElements, profile);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // One misbehaving profile must not abort the remaining profiles.
                GradingFeatureLinesLogger.Instance.LogError(
                    "SyncAllBoundaryConnectionElevations.ProfileError",
                    $"Boundary connection elevation sync failed for {profile.JsonLayerName}; continuing", ex);
            }
        }

        // Runs after all profiles are synced, in this order: boundary nodes, then lot-line nodes
        // are refreshed from feature lines, and then lot-line sub-edge elevations are propagated
        // from those refreshed nodes.
        PropertyLineRemediationService.RefreshAllBoundaryNodesFromFeatureLines(ref blockLotElements);
        PropertyLineRemediationService.RefreshAllLotLineNodesFromFeatureLines(ref blockLotElements);
        PropertyLineRemediationService.PropagateAllLotLineSubEdgeElevations(blockLotElements);
    }
}
