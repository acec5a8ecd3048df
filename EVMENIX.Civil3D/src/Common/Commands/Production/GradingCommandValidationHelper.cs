/*
 * Decides whether grading-related commands may run and, when they may not, which hold-up modal to
 * show. A pre-file-check gate comes first and can be skipped by an enforcement flag. After it, the
 * 2D, 3D and grading checks each read the document's saved grading feature-line JSON and pull the
 * lot-line edge attributes out of it. They test those attributes for 2D validity and, for grading,
 * for processed elevations. Each check returns a GradingCommandValidationResult that the caller
 * can pass back to LaunchHoldUpModal, which builds the matching view model from the result's
 * HoldUpModal and PreFileCheckDecision.
 */
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.Types;
using SimplifiedEdgeAttributes = EVMENIX.Civil3D.Common.SimplifiedEdgeAttributes;

namespace EVMENIX.Civil3D.Common.Commands.Production;

/// <summary>
/// Shared validation logic for grading-related commands
/// </summary>
public static class GradingCommandValidationHelper
{
    /// <summary>
    /// One logger instance is shared by every method here: LogOperation records diagnostic
    /// snapshots and LogError records caught exceptions.
    /// </summary>
    private static readonly GradingFeatureLinesLogger _logger =
        GradingFeatureLinesLogger.Instance;

    /// <summary>
    /// Re-throws the exception if it's a fatal exception that should not be caught
    /// </summary>
    private static void RethrowIfFatal(Exception ex)
    {
        if (ex is OutOfMemoryException or StackOverflowException
            or System.Threading.ThreadAbortException)
        {
            // Capture(...).Throw() rethrows the same exception object and keeps its original stack
            // trace, which a plain "throw ex" would reset.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    /// <summary>
    /// Opens the hold-up modal referenced by <paramref name="result"/> (typically
    /// obtained from the Validate*WorkPrerequisites methods).
    /// </summary>
    public static void LaunchHoldUpModal(
        Document doc,
        GradingCommandValidationResult result)
    {
        // A null result, or a result with no modal, makes this a no-op. That covers every valid
        // result and the error results built in the catch blocks below.
        var modal = result?.HoldUpModal;
        if (modal is null)
            return;

        try
        {
            // The modal is matched by Path against the three known ModalManager hold-ups. Each one
            // gets its own view model built from the stored gate decision, and the prerequisite
            // checks below never set that decision.
            if (modal.Path == ModalManager.HoldUp2D.Path)
                ModalManager.InitializeModal(
                    new HoldUp2DViewModel(result!.PreFileCheckDecision), modal.Path!);
            else if (modal.Path == ModalManager.Pre2DHoldUp.Path)
                ModalManager.InitializeModal(
                    new Pre2DHoldUpViewModel(result!.PreFileCheckDecision), modal.Path!);
            else if (modal.Path == ModalManager.HoldUp2D3D.Path)
                ModalManager.InitializeModal(
                    new HoldUp2D3DViewModel(result!.PreFileCheckDecision), modal.Path!);
            else
                // An unknown hold-up modal is reported rather than silently ignored;
                // the catch below logs it.
                throw new InvalidOperationException(
                    $"Unrecognized hold-up modal path: {modal.Path}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or System.ComponentModel.Win32Exception)
        {
            RethrowIfFatal(ex);
            // Only the three filtered exception types reach here. They are logged and followed by
            // a debug hint naming the modal, so a modal that fails to open does not interrupt the
            // caller.
            _logger.LogError(
                "GradingCommandValidationHelper.LaunchHoldUpModal",
                $"Error launching hold-up modal: {modal?.Path}", ex);
            GradingFeatureLinesLogger.Debug($"\n{modal?.Name}: Please resolve issues before proceeding.\n");
        }
    }

    /// <summary>
    /// Validates the pre-file check prerequisite for 2D, 3D, or Analyze commands
    /// This is the master gate — must pass before command-specific validation
    /// Returns ValidationResult with PreFileCheckDecision if evaluation fails to pass
    /// </summary>
    public static GradingCommandValidationResult ValidatePreFileCheckPrerequisite(
        Document? doc,
        Core.PreFileCheck.GatedCommand command)
    {
        // When enforcement is off, the gate is skipped and the command may proceed.
        if (!Core.PreFileCheck.PreFileCheckGateCore.EnforceOnGatedCommands)
            return new GradingCommandValidationResult { IsValid = true };
        // With enforcement on, the result is exactly what EvaluatePreFileCheckGate returns,
        // including the hold-up modal and decision on failure.
        return EvaluatePreFileCheckGate(doc, command);
    }

    /// <summary>
    /// Evaluates the pre-file check gate without the enforcement flag and maps the
    /// command to its hold-up modal. Returns the same GradingCommandValidationResult shape.
    /// </summary>
    public static GradingCommandValidationResult EvaluatePreFileCheckGate(
        Document? doc,
        Core.PreFileCheck.GatedCommand command)
    {
        // The modal is chosen before evaluation but only attached to a failing result. LineWork2D
        // maps to Pre2DHoldUp, LineWork3D maps to HoldUp2D, and every other gated command falls
        // through to HoldUp2D3D.
        var modal = command switch
        {
            Core.PreFileCheck.GatedCommand.LineWork2D => ModalManager.Pre2DHoldUp,
            Core.PreFileCheck.GatedCommand.LineWork3D => ModalManager.HoldUp2D,
            _ => ModalManager.HoldUp2D3D
        };

        // Evaluate runs here whatever the enforcement flag says. ValidatePreFileCheckPrerequisite
        // is the entry point that honours that flag.
        var decision = Core.PreFileCheck.PreFileCheckGate.Evaluate(doc, command);

        if (decision.IsAllowed)
            return new GradingCommandValidationResult { IsValid = true };

        // The decision is kept on the result so LaunchHoldUpModal can hand it to the modal's view
        // model. Title and Message are copied for callers that show a plain error instead.
        return new GradingCommandValidationResult
        {
            IsValid = false,
            ErrorTitle = decision.Title,
            ErrorMessage = decision.Message,
            HoldUpModal = modal,
            PreFileCheckDecision = decision
        };
    }

    /// <summary>
    /// Shows the pre-file-check summary hold-up modal (the gate's failure path).
    /// </summary>
    public static void ShowPreFileCheckSummaryHoldUp(Document? doc)
    {
        // The gate is evaluated as LineWork2D, so a failure here always opens Pre2DHoldUp. The
        // enforcement flag is not consulted.
        var validation = EvaluatePreFileCheckGate(doc, Core.PreFileCheck.GatedCommand.LineWork2D);
        if (validation.IsValid)
            return;
        
        LaunchHoldUpModal(doc, validation);
    }

    /// <summary>
    /// Validates prerequisites for 2D commands (should have data and no 2D issues).
    /// This should be called after pre-file check passes.
    /// </summary>
    public static GradingCommandValidationResult Validate2DWorkPrerequisites(Document doc)
    {
        try
        {
            // The saved grading data is read through the document. A null result means no JSON has
            // been saved yet.
            var gradingData = new GradingFeatureLineFilesOperations(doc);
            var previousData = gradingData.ReadFromJson();
            var hasData = previousData is not null;
            
            bool hasInvalid2D = false;
            
            // Missing JSON is not a failure for 2D, because a first run has nothing to check yet.
            // The result is then valid with JsonExists false.
            if (hasData)
            {
                var attributes = ExtractAttributesFromJson(previousData!);
                // One edge failing Are2DAttributesValid is enough to block 2D. Data with no
                // lot-line edges gives an empty list, so hasInvalid2D stays false.
                hasInvalid2D = attributes.Any(attr => 
                    !AttributeValidationHelper.Are2DAttributesValid(attr));
            }

            if (hasInvalid2D)
            {
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = hasData,
                    HasInvalid2DAttributes = true,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "2D line work cannot run.\n\nPlease resolve all existing 2D issues first.",
                    ErrorTitle = "2D Processing Not Available",
                    HoldUpModal = ModalManager.Pre2DHoldUp
                };
            }

            return new GradingCommandValidationResult
            {
                IsValid = true,
                JsonExists = hasData,
                HasInvalid2DAttributes = false,
                HasInvalid3DAttributes = false
            };
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException or System.Threading.ThreadAbortException))
        {
            // An error while reading or checking the JSON is logged and then treated as a pass.
            // The result reports IsValid true and JsonExists false, even if the file was present.
            _logger.LogError(
                "GradingCommandValidationHelper.Validate2DWorkPrerequisites",
                "Error during 2D validation",
                ex);
            // Allow command to continue on error - callers check the returned result to decide.
            return new GradingCommandValidationResult
            {
                IsValid = true,
                JsonExists = false,
                HasInvalid2DAttributes = false,
                HasInvalid3DAttributes = false
            };
        }
    }

    /// <summary>
    /// Validates prerequisites for 3D commands (should have 2D data and valid 2D attributes).
    /// </summary>
    public static GradingCommandValidationResult Validate3DWorkPrerequisites(Document doc)
    {
        try
        {
            var gradingData = new GradingFeatureLineFilesOperations(doc);
            var previousData = gradingData.ReadFromJson();
            var hasData = previousData is not null;
            
            bool hasInvalid2D = false;
            
            // Unlike 2D, 3D requires saved JSON, because it builds on the stored 2D edges. Missing
            // data blocks the command with HoldUp2D.
            if (!hasData)
            {
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = false,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "2D line work must be completed before 3D processing.\n\nPlease run 2D line work first.",
                    ErrorTitle = "3D Processing Not Available",
                    HoldUpModal = ModalManager.HoldUp2D
                };
            }

            // Saved data without a lot-line layer yields an empty list, which passes this 2D
            // check.
            var attributes = ExtractAttributesFromJson(previousData!);
            hasInvalid2D = attributes.Any(attr => 
                !AttributeValidationHelper.Are2DAttributesValid(attr));

            if (hasInvalid2D)
            {
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = hasData,
                    HasInvalid2DAttributes = true,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "2D line work must be completed before 3D processing.\n\nPlease resolve all 2D issues first.",
                    ErrorTitle = "3D Processing Not Available",
                    HoldUpModal = ModalManager.HoldUp2D
                };
            }

            return new GradingCommandValidationResult
            {
                IsValid = true,
                JsonExists = hasData,
                HasInvalid2DAttributes = false,
                HasInvalid3DAttributes = false
            };
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException or System.Threading.ThreadAbortException))
        {
            // Here an error blocks the command. The error result carries no HoldUpModal, so
            // LaunchHoldUpModal does nothing with it and the caller must present ErrorTitle and
            // ErrorMessage itself.
            _logger.LogError(
                "GradingCommandValidationHelper.Validate3DWorkPrerequisites",
                "Error during 3D validation",
                ex);
            return new GradingCommandValidationResult
            {
                IsValid = false,
                JsonExists = false,
                HasInvalid2DAttributes = false,
                HasInvalid3DAttributes = false,
                ErrorMessage = "An error occurred during 3D validation. Please review the log for details.",
                ErrorTitle = "3D Validation Error"
            };
        }
    }

    /// <summary>
    /// Validates grading prerequisites: requires 2D AND 3D line work (elevations must exist).
    /// This should be called after pre-file check passes.
    /// </summary>
    public static GradingCommandValidationResult ValidateGradingPrerequisites(Document doc)
    {
        try
        {
            var gradingData = new GradingFeatureLineFilesOperations(doc);
            var previousData = gradingData.ReadFromJson();
            var hasData = previousData is not null;
            
            bool hasInvalid2D = false;
            bool hasElevations = false;
            
            // The checks run in order: JSON present, then 2D validity, then elevations, and the
            // first failure decides the result. Every failure points to HoldUp2D3D, and only the
            // message differs.
            if (hasData)
            {
                var attributes = ExtractAttributesFromJson(previousData!);
                
                hasInvalid2D = attributes.Any(attr => 
                    !AttributeValidationHelper.Are2DAttributesValid(attr));
                
                // Elevations are computed even when 2D is invalid, so the logged snapshot below
                // records both flags together.
                hasElevations = HasAnyElevations(attributes);
                
                _logger.LogOperation(
                    "GradingCommandValidationHelper.ValidateGradingPrerequisites",
                    "Grading prerequisites validation",
                    new Dictionary<string, object>
                    {
                        { "JsonExists", hasData },
                        { "HasInvalid2DAttributes", hasInvalid2D },
                        { "HasElevations", hasElevations },
                        { "TotalAttributes", attributes.Count }
                    });
            }
            else
            {
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = false,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "2D and 3D line work must be completed before grading.\n\nPlease run 2D and 3D line work first.",
                    ErrorTitle = "Grading Not Available",
                    HoldUpModal = ModalManager.HoldUp2D3D
                };
            }

            if (hasInvalid2D)
            {
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = hasData,
                    HasInvalid2DAttributes = true,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "2D line work must be completed before grading.\n\nPlease resolve all 2D issues first.",
                    ErrorTitle = "Grading Not Available",
                    HoldUpModal = ModalManager.HoldUp2D3D
                };
            }

            // Reaching this point means 2D passed but no edge has processed elevations, so 3D
            // generation has not yet produced usable data.
            if (!hasElevations)
            {
                _logger.LogOperation(
                    "GradingCommandValidationHelper.ValidateGradingPrerequisites",
                    "No elevations found - showing 3D holdup modal",
                    new Dictionary<string, object>
                    {
                        { "JsonExists", hasData },
                        { "HasInvalid2DAttributes", hasInvalid2D }
                    });
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = hasData,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "3D line work must be completed before grading.\n\nPlease run 3D feature line generation to add elevations first.",
                    ErrorTitle = "Grading Not Available",
                    HoldUpModal = ModalManager.HoldUp2D3D
                };
            }

            return new GradingCommandValidationResult
            {
                IsValid = true,
                JsonExists = hasData,
                HasInvalid2DAttributes = false,
                HasInvalid3DAttributes = false
            };
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException or System.Threading.ThreadAbortException))
        {
            // As in the 3D check, an error blocks grading and the result carries no hold-up modal
            // for LaunchHoldUpModal to open.
            _logger.LogError(
                "GradingCommandValidationHelper.ValidateGradingPrerequisites",
                "Error during grading validation",
                ex);
            return new GradingCommandValidationResult
            {
                IsValid = false,
                JsonExists = false,
                HasInvalid2DAttributes = false,
                HasInvalid3DAttributes = false,
                ErrorMessage = "An error occurred during grading validation. Please review the log for details.",
                ErrorTitle = "Grading Validation Error"
            };
        }
    }

    /// <summary>
    /// Checks if any edge has processed elevation data (not just Default elevations or unprocessed None).
    /// </summary>
    private static bool HasAnyElevations(List<SimplifiedEdgeAttributes> attributes)
    {
        // A null or empty list cannot contain elevations, so it returns false after logging.
        if (attributes == null || !attributes.Any())
        {
            _logger.LogOperation(
                "GradingCommandValidationHelper.HasAnyElevations",
                "No attributes to check for elevations",
                null);
            return false;
        }

        // These counters only feed the log entries. The loop returns at the first qualifying edge,
        // so edgesWithElevations is at most 1 whenever it is logged.
        int edgesWithElevations = 0;
        int edgesWithoutElevations = 0;
        
        foreach (var x in attributes)
        {
            // A null edge, or an edge without an ElevationResult, counts as an edge without
            // elevations.
            if (x?.ElevationResult != null)
            {
                // Check if ElevationResult has been processed
                // ActionResultType.None means it hasn't been processed yet
                // Valid, Warning, Invalid are all valid results that indicate elevation processing has occurred
                if (x.ElevationResult.ActionResultType != ActionResultType.None)
                {
                    var elevResult = x.ElevationResult;
                    
                    // An edge only qualifies when Value is a non-empty List<EdgeElevation>. Any
                    // other type, a null Value or an empty list falls to the else branch and
                    // counts as without.
                    if (elevResult.Value is List<EdgeElevation> elevations && elevations.Any())
                    {
                        // Check if any elevation is NOT the default "None" elevation
                        bool hasNonDefaultElevation = elevations.Any(elev => 
                            elev != null && 
                            (elev.Name != "None" || 
                             Math.Abs(elev.Distance) > 0.000001 || 
                             elev.ActionResultType != ActionResultType.None));
                        
                        // If parent result is Valid, count as having elevations
                        if (elevResult.ActionResultType == ActionResultType.Valid && elevations.Any())
                        {
                            // A Valid parent result qualifies the edge on its own, even when every
                            // elevation in the list is a default one.
                            edgesWithElevations++;
                            _logger.LogOperation(
                                "GradingCommandValidationHelper.HasAnyElevations",
                                "Found processed elevations in edge - returning true",
                                new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", x.ObjectIdHandle ?? "null" },
                                    { "ElevationResultType", elevResult.ActionResultType.ToString() },
                                    { "ElevationCount", elevations.Count },
                                    { "HasNonDefaultElevation", hasNonDefaultElevation },
                                    { "EdgesWithElevations", edgesWithElevations },
                                    { "EdgesWithoutElevations", edgesWithoutElevations },
                                    { "TotalEdges", attributes.Count }
                                });
                            return true;
                        }
                        
                        // If we have non-default elevations, treat as valid even if parent says Warning
                        if (hasNonDefaultElevation)
                        {
                            // With a Warning, Invalid or other non-None parent, the edge needs at
                            // least one non-default elevation. For example, a Warning parent with
                            // one elevation of Name "None", Distance 0 and type None is all
                            // default, so the loop moves on. The same elevation with Distance 0.5
                            // returns true, while a Distance within 0.000001 of zero still counts
                            // as zero.
                            edgesWithElevations++;
                            _logger.LogOperation(
                                "GradingCommandValidationHelper.HasAnyElevations",
                                "Found elevations with non-default values - returning true",
                                new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", x.ObjectIdHandle ?? "null" },
                                    { "ElevationResultType", elevResult.ActionResultType.ToString() },
                                    { "ElevationCount", elevations.Count },
                                    { "EdgesWithElevations", edgesWithElevations },
                                    { "EdgesWithoutElevations", edgesWithoutElevations },
                                    { "TotalEdges", attributes.Count }
                                });
                            return true;
                        }
                        else
                        {
                            // We have elevations but they're all defaults and parent result is not Valid
                            _logger.LogOperation(
                                "GradingCommandValidationHelper.HasAnyElevations",
                                "Elevations found but none are valid (all are defaults and parent is not Valid)",
                                new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", x.ObjectIdHandle ?? "null" },
                                    { "ElevationCount", elevations.Count },
                                    { "ParentActionResultType", elevResult.ActionResultType.ToString() },
                                    { "ElevationDetails", string.Join("; ", elevations.Select(e => $"Name:{e?.Name ?? "null"}, Distance:{e?.Distance ?? 0}, Type:{e?.ActionResultType.ToString() ?? "null"}")) }
                                });
                        }
                    }
                    else
                    {
                        _logger.LogOperation(
                            "GradingCommandValidationHelper.HasAnyElevations",
                            "ElevationResult.Value is not a List<EdgeElevation> or is empty",
                            new Dictionary<string, object>
                            {
                                { "ObjectIdHandle", x.ObjectIdHandle ?? "null" },
                                { "ValueType", elevResult?.Value?.GetType()?.Name ?? "null" },
                                { "IsList", elevResult?.Value is List<EdgeElevation> },
                                { "HasValue", elevResult?.Value != null },
                                { "ParentActionResultType", elevResult?.ActionResultType.ToString() ?? "null" }
                            });
                    }
                    // This is reached only when a processed edge did not qualify, either through
                    // all-default elevations or through an unusable Value.
                    edgesWithoutElevations++;
                }
                else
                {
                    // An ElevationResult whose type is still None has not been processed, so its
                    // elevations are not examined at all.
                    edgesWithoutElevations++;
                    _logger.LogOperation(
                        "GradingCommandValidationHelper.HasAnyElevations",
                        "Edge has ElevationResult but it hasn't been processed (ActionResultType=None)",
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", x.ObjectIdHandle ?? "null" },
                            { "ElevationResultType", x.ElevationResult.ActionResultType.ToString() }
                        });
                }
            }
            else
            {
                edgesWithoutElevations++;
            }
        }

        // This is reached only when no edge qualified, and the summary counts then cover every
        // edge in the list.
        _logger.LogOperation(
            "GradingCommandValidationHelper.HasAnyElevations",
            "No elevations found in any edge",
            new Dictionary<string, object>
            {
                { "TotalAttributesChecked", attributes.Count },
                { "EdgesWithElevations", edgesWithElevations },
                { "EdgesWithoutElevations", edgesWithoutElevations }
            });
        return false;
    }

    // Extract attributes directly from typed GradingFeatureLineData
    public static List<SimplifiedEdgeAttributes> ExtractAttributesFromJson(GradingFeatureLineData previousData)
    {
        // Null data, or data without LotBlockElements, yields an empty list. Callers then find no
        // invalid 2D edges and no elevations.
        if (previousData?.LotBlockElements == null) 
        {
            return [];
        }

        // Look for lot line data
        var lotLineLayerName = LayerManager.GetAllLayerJsonNames()
            .FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) 
            ?? "lot_line";
            
        // The layer key is the first configured JSON layer name whose lower-cased form contains
        // both "lot" and "line". For example, names "road_edge" and "Lot_Line" pick "Lot_Line",
        // and with no match the key falls back to "lot_line". Blocks stored under any other layer
        // in LotBlockElements are ignored.
        if (previousData.LotBlockElements.ContainsKey(lotLineLayerName) && 
            previousData.LotBlockElements.TryGetValue(lotLineLayerName, out var lotBlocks))
        {
            // Each lot block's Attributes are returned in stored order. A null Attributes entry
            // passes through unchanged, and HasAnyElevations tolerates it through its
            // null-conditional checks.
            return lotBlocks.Select(ll => ll.Attributes).ToList();
        }

        return [];
    }
}
