/*
 * Turns the validation results attached to a grading edge into review issues and flag
 * registrations. ProcessRightOfWayOverlaps and ProcessLotLineAttributes read edge.Attributes and
 * keep only results marked Invalid. For each one they build an issue type, an error description, a
 * shorter issue description and a metadata dictionary with Distance and GradingErrorType. They log
 * the result, pass everything to _issueStateManager.AddOrUpdateIssue, and hand the key it returns
 * to RegisterExistingFlagWithManager, so the issue must be added before its flag is registered.
 * The static mappers and description builders turn node, overlap, process and geometry enums into
 * error types and text. The last two helpers build trace metadata and read a flag's position from
 * a drawing object.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Helper methods, error processing, and utility functions for GradingFeatureLinesReviewViewModel
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel
    {
        /// <summary>
        /// Process right-of-way overlaps from EdgeElevationResult
        /// </summary>
        /// <param name="edge">The edge containing right-of-way overlap attributes</param>
        private void ProcessRightOfWayOverlaps(EdgeWrapperBase edge)
        {
            // The `as` cast gives null both when OverlapResult is null and when its Value is not a
            // List<OperationResult>. Either way the edge has no right-of-way issues to add.
            var rightOfWayOverlapResults = edge.Attributes.OverlapResult?.Value as List<OperationResult>;
            if (rightOfWayOverlapResults == null)
                return;

            // Each overlap becomes one issue. All of them share the edge handle as their issue id
            // and differ by flag handle, so one edge can carry several overlap issues.
            foreach (var overlap in rightOfWayOverlapResults)
            {
                // Results without a flag handle are skipped even when Invalid, because every issue
                // must be tied to a flag for the registration below.
                if (overlap.ActionResultType == ActionResultType.Invalid && !string.IsNullOrEmpty(overlap.FlagHandleId))
                {
                    // Always yields "Overlap". The finer overlap kind is carried in the
                    // GradingErrorType metadata instead of the issue type.
                    string issueType = DetermineOverlapIssueType(overlap);
                    // The "right of way" label yields text such as "Partial overlap error for this
                    // right of way (between 2 lines)". The fallback text, "Overlap error for this
                    // right of way", is used when Value is not an OverlapSegmentDto.
                    string errorDescription = GetOverlapErrorDescription(overlap, "right of way");
                    // Shortens the phrase while keeping any suffix. "Partial overlap error for
                    // this right of way (between 2 lines)" becomes "Partial overlap right of ways
                    // issue (between 2 lines)". If the phrase is absent, the text is left
                    // unchanged.
                    string issueDescription = errorDescription.Replace("error for this right of way", "right of ways issue");

                    // Extract distance information and overlap error type from overlap parameter
                    double distance = 0.0;
                    // Stays null when no OverlapSegmentDto is present. The metadata then holds
                    // only Distance, with no GradingErrorType key.
                    GradingErrorType? gradingErrorType = null;
                    var overlapParameter = string.Empty;
                    
                    // Check if OverlapSegmentDto overlap details are available in the Value property
                    if (overlap.Value is global::Dtos.OverlapSegmentDto overlapSegmentDto)
                    {
                        // OverlapLength becomes the issue's Distance. Without the DTO, Distance
                        // stays 0.0.
                        distance = overlapSegmentDto.OverlapLength;
                        // For example, PartialOverlap maps to OverlapPartial, and any unlisted
                        // value maps to Unknown.
                        gradingErrorType = MapOverlapErrorType(overlapSegmentDto.OverlapType);
                        // A null testing-curve handle is normalised to empty so the suffix check
                        // below is skipped.
                        overlapParameter = overlapSegmentDto.TestingCurveHandleId ?? string.Empty;
                        
                        // Logs only when the DTO is present, recording the length and error type
                        // taken from it.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessRightOfWayOverlaps", 
                            "Extracted overlap length from OverlapSegmentDto", 
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                {"IssueId", overlap.HandleId},
                                {"OverlapLength", distance},
                                {"GradingErrorType", gradingErrorType.ToString()}
                            });
                    }

                    // GetOverlapErrorDescription already appends the testing-curve handle in
                    // parentheses when it is non-empty. The Contains check stops the same handle
                    // being added a second time, so the suffix is only added when the text lacks
                    // it.
                    if (!string.IsNullOrEmpty(overlapParameter) && !issueDescription.Contains(overlapParameter))
                    {
                        issueDescription = $"{issueDescription} ({overlapParameter})";
                    }

                    // Include error type and distance in metadata
                    var additionalData = new Dictionary<string, object> { { "Distance", distance } };
                    // The key is added only when a typed error was found. Consumers must tolerate
                    // metadata that has Distance but no GradingErrorType.
                    if (gradingErrorType.HasValue)
                    {
                        additionalData["GradingErrorType"] = gradingErrorType.Value;
                    }

                    // Records ValueType so the log shows why Distance may be 0.0 when Value held
                    // some other type or was null.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessRightOfWayOverlaps",
                        "Right of way overlap error distance extraction",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"IssueId", overlap.HandleId},
                            {"FlagId", overlap.FlagHandleId},
                            {"Distance", distance},
                            {"ValueType", overlap.Value?.GetType().Name ?? "null"}
                        });

                    // The issue id is the edge's own handle, not overlap.HandleId. The full
                    // errorDescription and the shortened issueDescription are both stored
                    // alongside the metadata.
                    var issueKey = _issueStateManager.AddOrUpdateIssue(
                        edge.ObjectId.Handle.ToString(),
                        overlap.FlagHandleId,
                        issueType,
                        errorDescription,
                        issueDescription,
                        additionalData);

                    // Uses the key returned by AddOrUpdateIssue, so this call must follow it. The
                    // flag is linked to the edge handle.
                    RegisterExistingFlagWithManager(
                        issueKey,
                        overlap.FlagHandleId,
                        edge.ObjectId.Handle.ToString());
                }
            }
        }

        /// <summary>
        /// Process lot line overlaps and other council-specific attributes from EdgeLotLineWrapper
        /// </summary>
        /// <param name="edge">The edge containing lot line attributes</param>
        private void ProcessLotLineAttributes(EdgeWrapperBase edge)
        {
            // Process all ProcessAttribute entries which contain individual node errors
            foreach (var processAttribute in edge.Attributes.ProcessAttributes)
            {

                // Each ProcessAttribute is routed by its ProcessType. Nodes, Extensions and
                // Elevations carry a typed list in Value, and a Value of any other type is ignored
                // without error.
                if (processAttribute.ProcessType == ProcessType.Nodes)
                {
                    // Process NodeAttribute objects from Nodes collection
                    if (processAttribute.Value is List<OperationResult> nodeAttributes)
                    {
                        // Each invalid node result with a flag handle becomes its own issue, keyed
                        // by the node's HandleId rather than the edge handle.
                        foreach (var nodeError in nodeAttributes)
                        {
                            // Same filter as for overlaps: the result must be Invalid and carry a
                            // non-empty flag handle.
                            if (nodeError.ActionResultType == ActionResultType.Invalid && !string.IsNullOrEmpty(nodeError.FlagHandleId))
                            {
                                // Always "Node". Overhang and underhang detail goes into
                                // GradingErrorType.
                                string issueType = DetermineNodeIssueType(nodeError);
                                double distance = 0.0;
                                GradingErrorType? gradingErrorType = null;
                                bool hasPointDistance = false;
                                string testingCurveHandleId = string.Empty;
                                // Value decides everything below. Only a PointDistanceError
                                // supplies a distance, an error type and a testing-curve handle.
                                var actualErrorValue = nodeError.Value;
                                // If Value is not a PointDistanceError, distance stays 0.0, no
                                // GradingErrorType key is written, and the description falls back
                                // to the generic node text.
                                if (actualErrorValue is global::Dtos.PointDistanceError pointDistanceError)
                                {
                                    hasPointDistance = true;
                                    distance = pointDistanceError.Distance;
                                    // Overhang maps to NodeOverhang and Underhang to
                                    // NodeUnderhang. None and any other value map to Unknown.
                                    gradingErrorType = MapNodeErrorType(pointDistanceError.ErrorType);

                                    // A null handle is normalised to empty so the suffix step
                                    // below can be skipped.
                                    testingCurveHandleId = pointDistanceError.TestingCurveHandleId ?? string.Empty;
                                }

                                // For an Overhang with testing curve handle H this returns
                                // "Overhang error for this lot line (H)".
                                string errorDescription = GetNodeErrorDescription(nodeError);
                                // Continuing that example, the text becomes "Overhang lot lines
                                // issue (H)".
                                string issueDescription = errorDescription.Replace("error for this lot line", "lot lines issue");

                                // hasPointDistance guards the case where no DTO was read. The
                                // Contains check prevents appending H again when
                                // GetNodeErrorDescription already added it.
                                if (hasPointDistance && !string.IsNullOrEmpty(testingCurveHandleId) && !issueDescription.Contains(testingCurveHandleId))
                                {
                                    issueDescription = $"{issueDescription} ({testingCurveHandleId})";
                                }

                                // Include error type detail in metadata to enable finer grouping/filtering in the UI and before Fix All.
                                var nodeErrorParams = new Dictionary<string, object> { { "Distance", distance } };
                                // Only typed node errors carry GradingErrorType. Distance is
                                // always present, at 0.0 when unknown.
                                if (gradingErrorType.HasValue)
                                {
                                    nodeErrorParams["GradingErrorType"] = gradingErrorType.Value;
                                }

                                // The ValueType entry shows which runtime type Value held, which
                                // explains a Distance of 0.0.
                                _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Node error distance extraction",
                                    new System.Collections.Generic.Dictionary<string, object>
                                    {
                                        {"IssueId", nodeError.HandleId},
                                        {"FlagId", nodeError.FlagHandleId},
                                        {"Distance", distance},
                                        {"ValueType", nodeError.Value?.GetType().Name ?? "null"}
                                    });

                                // The node's HandleId is the issue id, so each node error is its
                                // own issue rather than sharing the edge handle.
                                var issueKey = _issueStateManager.AddOrUpdateIssue(
                                    nodeError.HandleId,
                                    nodeError.FlagHandleId,
                                    issueType,
                                    errorDescription,
                                    issueDescription,
                                    nodeErrorParams);

                                // The flag is linked to the node handle, matching the issue id
                                // above.
                                RegisterExistingFlagWithManager(
                                    issueKey,
                                    nodeError.FlagHandleId,
                                    nodeError.HandleId);
                            }
                        }
                    }
                }
                else if (processAttribute.ProcessType == ProcessType.Extensions)
                {
                    // Extension errors carry no distance, so their metadata holds only the
                    // GradingErrorType, ExtensionFailed.
                    if (processAttribute.Value is List<EdgeExtension> extensions)
                    {
                        // Unlike node and overlap results, the filter requires a non-empty
                        // extension HandleId rather than a flag handle. The flag comes from the
                        // edge instead.
                        foreach (var extension in extensions.Where(e => e.ActionResultType == ActionResultType.Invalid && !string.IsNullOrEmpty(e.HandleId)))
                        {
                            // Returns "Extension".
                            string issueType = DetermineIssueTypeFromProcessType(ProcessType.Extensions);
                            // Null Error falls back to the fixed text shown. Text that lacks the
                            // lot-line phrase passes through the Replace below unchanged.
                            string errorDescription = extension.Error ?? "Extension validation failed";
                            string issueDescription = errorDescription.Replace("error for this lot line", "lot lines issue");

                            // MapProcessTypeToErrorType(Extensions) yields ExtensionFailed.
                            var extensionParams = new Dictionary<string, object>
                            {
                                { "GradingErrorType", MapProcessTypeToErrorType(ProcessType.Extensions) }
                            };

                            // Logs the edge-level ExtendResult flag id, which may be null even
                            // though registration below falls back to the extension handle.
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Extension error processing",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    {"IssueId", extension.HandleId},
                                    {"FlagId", edge.Attributes.ExtendResult.FlagHandleId},
                                    {"Error", errorDescription}
                                });

                            // The flag id is the edge's ExtendResult flag handle, or the
                            // extension's own handle when that is null. All extensions on one edge
                            // therefore share a flag when the edge supplies one.
                            var issueKey = _issueStateManager.AddOrUpdateIssue(
                                extension.HandleId,
                                edge.Attributes.ExtendResult.FlagHandleId ?? extension.HandleId,
                                issueType,
                                errorDescription,
                                issueDescription,
                                extensionParams);

                            // Uses the same fallback expression as the AddOrUpdateIssue call so
                            // the issue and flag stay paired.
                            RegisterExistingFlagWithManager(
                                issueKey,
                                edge.Attributes.ExtendResult.FlagHandleId ?? extension.HandleId,
                                extension.HandleId);
                        }
                    }
                }
                else if (processAttribute.ProcessType == ProcessType.Elevations)
                {
                    // Elevation errors are handled like extensions, but each elevation may name
                    // its own flag.
                    if (processAttribute.Value is List<EdgeElevation> elevations)
                    {
                        // Filters on a non-empty HandleId, as the extension branch does.
                        foreach (var elevation in elevations.Where(e => e.ActionResultType == ActionResultType.Invalid && !string.IsNullOrEmpty(e.HandleId)))
                        {
                            // Picks the flag in this order: the elevation's own flag, then the
                            // edge's ElevationResult flag, then the elevation handle. `??` skips
                            // only nulls, so an empty string at any step is kept.
                            string flagId = elevation.FlagHandleId ?? edge.Attributes.ElevationResult.FlagHandleId ?? elevation.HandleId;

                            // Returns "Elevation".
                            string issueType = DetermineIssueTypeFromProcessType(ProcessType.Elevations);
                            // A null Error is replaced by the fixed fallback text.
                            string errorDescription = elevation.Error ?? "Elevation validation failed";
                            string issueDescription = errorDescription.Replace("error for this lot line", "lot lines issue");

                            // GradingErrorType is ElevationFailed for every elevation error.
                            var elevationParams = new Dictionary<string, object>
                            {
                                { "GradingErrorType", MapProcessTypeToErrorType(ProcessType.Elevations) }
                            };

                            // Logs the resolved flagId, which is the same value used for the issue
                            // and the registration.
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Elevation error processing",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    {"IssueId", elevation.HandleId},
                                    {"FlagId", flagId},
                                    {"Error", errorDescription}
                                });

                            // The issue is keyed by the elevation handle and flagged with the
                            // resolved flagId.
                            var issueKey = _issueStateManager.AddOrUpdateIssue(
                                elevation.HandleId,
                                flagId,
                                issueType,
                                errorDescription,
                                issueDescription,
                                elevationParams);

                            // Registers the flag chosen by the three-step fallback against the
                            // elevation handle.
                            RegisterExistingFlagWithManager(
                                issueKey,
                                flagId,
                                elevation.HandleId);
                        }
                    }
                }
            }

            // Process SITE errors for lot lines (not for council lines which ignore SITE errors)
            if (_currentProcessType != ProcessType.LineWork2D &&
                edge.Attributes.SiteResult != null &&
                edge.Attributes.SiteResult.ActionResultType == ActionResultType.Invalid)
            {
                // Uses a fixed string issue type, unlike the "Node" and "Overlap" group types. The
                // issue id and flag id are both the edge handle.
                string issueType = "SITE_FAILED";
                // A null Error falls back to "Site validation failed", which has no lot-line
                // phrase to replace.
                string errorDescription = edge.Attributes.SiteResult.Error ?? "Site validation failed";
                // An Error such as "X error for this lot line" becomes "X lot lines issue".
                string issueDescription = errorDescription.Replace("error for this lot line", "lot lines issue");

                // Site errors carry no distance, only SiteFailed.
                var siteParams = new Dictionary<string, object>
                {
                    { "GradingErrorType", GradingErrorType.SiteFailed }
                };

                // The edge handle stands in for both the issue and the flag id in this log entry.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Site error processing",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"IssueId", edge.ObjectId.Handle.ToString()},
                        {"Error", errorDescription}
                    });

                // Uses the edge handle for both the issue and the flag, so at most one site issue
                // is raised per edge by this block.
                var issueKey = _issueStateManager.AddOrUpdateIssue(
                    edge.ObjectId.Handle.ToString(),
                    edge.ObjectId.Handle.ToString(),
                    issueType,
                    errorDescription,
                    issueDescription,
                    siteParams);

                // Registers the edge itself as its own flag.
                RegisterExistingFlagWithManager(
                    issueKey,
                    edge.ObjectId.Handle.ToString(),
                    edge.ObjectId.Handle.ToString());
            }


            // Process FEATURE LINE errors for lot lines (not for council lines which ignore feature line errors)
            if (_currentProcessType != ProcessType.LineWork2D &&
                edge.Attributes.FeatureLineResult != null &&
                edge.Attributes.FeatureLineResult.ActionResultType == ActionResultType.Invalid)
            {
                // Handled like the site block above: it is skipped for LineWork2D and keyed
                // entirely by the edge handle.
                string issueType = "FEATURE_LINE_FAILED";
                // A null Error falls back to "Feature line creation failed".
                string errorDescription = edge.Attributes.FeatureLineResult.Error ?? "Feature line creation failed";
                // Only the lot-line phrase is rewritten, and any other text is kept as is.
                string issueDescription = errorDescription.Replace("error for this lot line", "lot lines issue");

                // The metadata holds FeatureLineFailed and no Distance.
                var featureParams = new Dictionary<string, object>
                {
                    { "GradingErrorType", GradingErrorType.FeatureLineFailed }
                };

                // Logs the edge handle and the error text.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Feature line error processing",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"IssueId", edge.ObjectId.Handle.ToString()},
                        {"Error", errorDescription}
                    });

                // Uses the same edge-handle pairing as the site issue, with a different issue
                // type.
                var issueKey = _issueStateManager.AddOrUpdateIssue(
                    edge.ObjectId.Handle.ToString(),
                    edge.ObjectId.Handle.ToString(),
                    issueType,
                    errorDescription,
                    issueDescription,
                    featureParams);

                // Registers the flag under the key just returned, again using the edge handle for
                // both ids.
                RegisterExistingFlagWithManager(
                    issueKey,
                    edge.ObjectId.Handle.ToString(),
                    edge.ObjectId.Handle.ToString());
            }


            // Process nodes errors from NodesResult.Value (these are actual node errors)
            if (edge.Attributes.NodesResult?.Value is List<OperationResult> nodeErrors)
            {
                // This repeats the Nodes branch above for results held in NodesResult.Value. A
                // node present in both sources reaches AddOrUpdateIssue twice with the same ids.
                foreach (var nodeError in nodeErrors.Where(e => e.ActionResultType == ActionResultType.Invalid && !string.IsNullOrEmpty(e.FlagHandleId)))
                {
                    // Always "Node".
                    string issueType = DetermineNodeIssueType(nodeError);
                    // Stays 0.0 unless Value is a PointDistanceError.
                    double distance = 0.0;
                    // Stays null for untyped node errors, which leaves the GradingErrorType key
                    // out.
                    GradingErrorType? gradingErrorType = null;
                    // Guards the handle suffix below, which applies only when a DTO was read.
                    bool hasPointDistance = false;
                    // Normalised to empty so an absent handle adds no suffix.
                    string testingCurveHandleId = string.Empty;

                    // Only the runtime type of Value decides whether detail can be read.
                    var actualErrorValue = nodeError.Value;
                    // Reads the distance, error type and testing curve only from a
                    // PointDistanceError.
                    if (actualErrorValue is global::Dtos.PointDistanceError pointDistanceError)
                    {
                        // Marks that a DTO was read, enabling the suffix step below.
                        hasPointDistance = true;
                        // PointDistanceError.Distance becomes the issue's Distance metadata.
                        distance = pointDistanceError.Distance;
                        // Maps Overhang and Underhang to their node error types, and anything else
                        // to Unknown.
                        gradingErrorType = MapNodeErrorType(pointDistanceError.ErrorType);

                        // Null is normalised to empty.
                        testingCurveHandleId = pointDistanceError.TestingCurveHandleId ?? string.Empty;
                    }

                    // Builds the same text as in the Nodes branch, with the handle appended when
                    // known.
                    string errorDescription = GetNodeErrorDescription(nodeError);
                    // Turns "... error for this lot line" into "... lot lines issue" and keeps any
                    // suffix.
                    string issueDescription = errorDescription.Replace("error for this lot line", "lot lines issue");

                    // Skips appending when the handle is already in the text, as it is whenever
                    // GetNodeErrorDescription appended it.
                    if (hasPointDistance && !string.IsNullOrEmpty(testingCurveHandleId) && !issueDescription.Contains(testingCurveHandleId))
                    {
                        issueDescription = $"{issueDescription} ({testingCurveHandleId})";
                    }

                    // Include error type detail in metadata to enable finer grouping/filtering in the UI and before Fix All.
                    var nodeErrorParams = new Dictionary<string, object> { { "Distance", distance } };
                    // The key is added only for typed errors.
                    if (gradingErrorType.HasValue)
                    {
                        // Stores the enum value itself, not its string form.
                        nodeErrorParams["GradingErrorType"] = gradingErrorType.Value;
                    }

                    // The message text tells these entries apart from the ProcessAttributes node
                    // branch in the log.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Node error from NodesResult.Value processing",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"IssueId", nodeError.HandleId},
                            {"FlagId", nodeError.FlagHandleId},
                            {"Distance", distance},
                            {"ValueType", nodeError.Value?.GetType().Name ?? "null"}
                        });

                    // The node handle is the issue id, as in the earlier node branch.
                    var issueKey = _issueStateManager.AddOrUpdateIssue(
                        nodeError.HandleId,
                        nodeError.FlagHandleId,
                        issueType,
                        errorDescription,
                        issueDescription,
                        nodeErrorParams);

                    // The key from the call above links this flag to its issue.
                    RegisterExistingFlagWithManager(
                        issueKey,
                        nodeError.FlagHandleId,
                        nodeError.HandleId);
                }
            }

            // Process overlap attributes
            var overlapResults = edge.Attributes.OverlapResult?.Value as List<OperationResult>;
            // Lot-line overlaps use the same steps as ProcessRightOfWayOverlaps, but with the "lot
            // line" label and replacement phrase.
            if (overlapResults != null)
            {
                // Each overlap is handled separately.
                foreach (var overlap in overlapResults)
                {
                    // Only invalid overlaps that carry a flag handle are kept.
                    if (overlap.ActionResultType == ActionResultType.Invalid && !string.IsNullOrEmpty(overlap.FlagHandleId))
                    {
                        // Always "Overlap".
                        string issueType = DetermineOverlapIssueType(overlap);
                        // Gives, for example, "Overlap error for this lot line (between 2 arcs)"
                        // for a plain overlap between two arcs.
                        string errorDescription = GetOverlapErrorDescription(overlap, "lot line");
                        // That example becomes "Overlap lot lines issue (between 2 arcs)".
                        string issueDescription = errorDescription.Replace("error for this lot line", "lot lines issue");

                        // Extract distance information and overlap error type from overlap parameter
                        double distance = 0.0;
                        // Stays null when no OverlapSegmentDto is present.
                        GradingErrorType? gradingErrorType = null;
                        // Holds the testing-curve handle, or empty when there is none.
                        var overlapParameter = string.Empty;
                        
                        // Try to get overlap details from Value property (actual runtime type)
                        if (overlap.Value is global::Dtos.OverlapSegmentDto overlapSegmentDto)
                        {
                            // OverlapLength becomes the Distance, which stays 0.0 without the DTO.
                            distance = overlapSegmentDto.OverlapLength;
                            // FullyEnclosed maps to OverlapFullyEnclosed, Overlap to
                            // OverlapGeneric, and so on.
                            gradingErrorType = MapOverlapErrorType(overlapSegmentDto.OverlapType);
                            // A null handle becomes empty.
                            overlapParameter = overlapSegmentDto.TestingCurveHandleId ?? string.Empty;
                            
                            // Logged only on the DTO path.
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Extracted overlap length from OverlapSegmentDto", 
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    {"IssueId", overlap.HandleId},
                                    {"OverlapLength", distance},
                                    {"GradingErrorType", gradingErrorType.ToString()}
                                });
                        }
                        
                        // Prevents a second copy of the handle already appended by
                        // GetOverlapErrorDescription.
                        if (!string.IsNullOrEmpty(overlapParameter) && !issueDescription.Contains(overlapParameter))
                        {
                            issueDescription = $"{issueDescription} ({overlapParameter})";
                        }

                        // Distance is always present. GradingErrorType is added only when known.
                        var additionalData = new System.Collections.Generic.Dictionary<string, object> { { "Distance", distance } };
                        // Consumers must expect this key to be missing.
                        if (gradingErrorType.HasValue)
                        {
                            // Stores the mapped overlap error type.
                            additionalData["GradingErrorType"] = gradingErrorType.Value;
                        }

                        // Log the actual distance being extracted
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.ProcessLotLineAttributes", "Overlap error distance extraction",
                            new System.Collections.Generic.Dictionary<string, object> { 
                                {"IssueId", overlap.HandleId}, 
                                {"FlagId", overlap.FlagHandleId}, 
                                {"Distance", distance}, 
                                {"ValueType", overlap.Value?.GetType().Name ?? "null"} 
                            });

                        // All overlap issues on the edge share the edge handle as issue id and
                        // differ by flag handle.
                        var issueKey = _issueStateManager.AddOrUpdateIssue(
                            edge.ObjectId.Handle.ToString(),
                            overlap.FlagHandleId,
                            issueType,
                            errorDescription,
                            issueDescription,
                            additionalData);

                        // Links the flag to the edge handle rather than to the overlap's own
                        // handle.
                        RegisterExistingFlagWithManager(
                            issueKey,
                            overlap.FlagHandleId,
                            edge.ObjectId.Handle.ToString());
                    }
                }
            }

            // Generic error processing for all other process types (not just lot lines)
            foreach (var opResult in edge.Attributes.ProcessAttributes)
            {
                // Skip already handled types
                if (opResult.ProcessType != ProcessType.Nodes && opResult.ProcessType != ProcessType.Overlaps &&
                    opResult.ProcessType != ProcessType.RightOfWaysOverlaps && opResult.ProcessType != ProcessType.Elevations &&
                    opResult.ProcessType != ProcessType.Extensions &&
                    opResult.ActionResultType == ActionResultType.Invalid && !string.IsNullOrEmpty(opResult.FlagHandleId))
                {
                    // Uses the enum name as is. Splits gives issue type "Splits", unlike the
                    // "Split" that DetermineIssueTypeFromProcessType would return.
                    string issueType = opResult.ProcessType.ToString(); // Use process type as issue type
                    // For Splits this is "Splits error for this lot line". These texts are fixed
                    // and ignore any error detail.
                    string errorDescription = $"{issueType} error for this lot line";
                    // Built directly rather than by Replace, giving "Splits lot lines issue".
                    string issueDescription = $"{issueType} lot lines issue";

                    // Map process type to error type
                    GradingErrorType gradingErrorType = MapProcessTypeToErrorType(opResult.ProcessType);
                    // Splits maps to SplitFailed, PiPoints to PiPointFailed, and any unlisted type
                    // to Unknown.
                    var errorParams = new Dictionary<string, object> { { "GradingErrorType", gradingErrorType } };

                    // The issue id comes from the ProcessAttribute's own HandleId.
                    var issueKey = _issueStateManager.AddOrUpdateIssue(
                        opResult.HandleId,
                        opResult.FlagHandleId,
                        issueType,
                        errorDescription,
                        issueDescription,
                        errorParams);

                    // Registers the flag against that same HandleId.
                    RegisterExistingFlagWithManager(
                        issueKey,
                        opResult.FlagHandleId,
                        opResult.HandleId);
                }
            }
        }

        /// <summary>
        /// Returns "Node" whatever nodeError holds.
        /// </summary>
        private string DetermineNodeIssueType(OperationResult nodeError)
        {
            // Return generic "Node" type - specific error type becomes metadata
            return "Node";
        }

        /// <summary>
        /// Maps NodeErrorType to GradingErrorType
        /// </summary>
        /// <param name="nodeErrorType">The NodeErrorType to map</param>
        /// <returns>The corresponding GradingErrorType</returns>
        private static GradingErrorType MapNodeErrorType(NodeErrorType nodeErrorType)
        {
            // The method is static, so it cannot reach _logger and writes through the logger
            // singleton instead.
            var logger = GradingFeatureLinesLogger.Instance;

            // Logs the input as both its name and its integer value, so values outside the enum
            // can still be identified.
            logger.LogOperation("GradingFeatureLinesReviewViewModel.MapNodeErrorType", "Mapping NodeErrorType to GradingErrorType",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    {"InputNodeErrorType", nodeErrorType.ToString()},
                    {"InputNodeErrorTypeValue", (int)nodeErrorType}
                });

            // None is listed explicitly, but it maps to Unknown just as unlisted values do.
            var result = nodeErrorType switch
            {
                NodeErrorType.Overhang => GradingErrorType.NodeOverhang,
                NodeErrorType.Underhang => GradingErrorType.NodeUnderhang,
                NodeErrorType.None => GradingErrorType.Unknown,
                _ => GradingErrorType.Unknown
            };

            // Logs the chosen output next to the input for tracing.
            logger.LogOperation("GradingFeatureLinesReviewViewModel.MapNodeErrorType", "Mapping result",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    {"InputNodeErrorType", nodeErrorType.ToString()},
                    {"OutputGradingErrorType", result.ToString()},
                    {"OutputGradingErrorTypeValue", (int)result}
                });

            // The caller stores this value as the GradingErrorType metadata.
            return result;
        }

        /// <summary>
        /// Maps OverlapErrorType to GradingErrorType
        /// </summary>
        /// <param name="overlapErrorType">The OverlapErrorType to map</param>
        /// <returns>The corresponding GradingErrorType</returns>
        private static GradingErrorType MapOverlapErrorType(OverlapErrorType overlapErrorType)
        {
            // Static like MapNodeErrorType, so it also logs through the singleton.
            var logger = GradingFeatureLinesLogger.Instance;
            
            // Logs the input name and integer value.
            logger.LogOperation("GradingFeatureLinesReviewViewModel.MapOverlapErrorType", "Mapping OverlapErrorType to GradingErrorType",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    {"InputOverlapErrorType", overlapErrorType.ToString()},
                    {"InputOverlapErrorTypeValue", (int)overlapErrorType}
                });

            // GeomtricalError is the enum member's own spelling. Values outside the four cases map
            // to Unknown.
            var result = overlapErrorType switch
            {
                OverlapErrorType.Overlap => GradingErrorType.OverlapGeneric,
                OverlapErrorType.FullyEnclosed => GradingErrorType.OverlapFullyEnclosed,
                OverlapErrorType.PartialOverlap => GradingErrorType.OverlapPartial,
                OverlapErrorType.GeomtricalError => GradingErrorType.OverlapGeometricalError,
                
                _ => GradingErrorType.Unknown
            };

            // Logs the input and the chosen output together.
            logger.LogOperation("GradingFeatureLinesReviewViewModel.MapOverlapErrorType", "Mapping result",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    {"InputOverlapErrorType", overlapErrorType.ToString()},
                    {"OutputGradingErrorType", result.ToString()},
                    {"OutputGradingErrorTypeValue", (int)result}
                });

            // The caller stores this as GradingErrorType metadata.
            return result;
        }

        /// <summary>
        /// Maps ProcessType to GradingErrorType
        /// </summary>
        /// <param name="processType">The ProcessType to map</param>
        /// <returns>The corresponding GradingErrorType</returns>
        private static GradingErrorType MapProcessTypeToErrorType(ProcessType processType)
        {
            // Nodes, Overlaps and RightOfWaysOverlaps map to Unknown here because their error
            // types come from the node and overlap DTOs via the other mappers.
            return processType switch
            {
                ProcessType.Extensions => GradingErrorType.ExtensionFailed,
                ProcessType.Elevations => GradingErrorType.ElevationFailed,
                ProcessType.FeatureLines => GradingErrorType.FeatureLineFailed,
                ProcessType.Splits => GradingErrorType.SplitFailed,
                ProcessType.Site => GradingErrorType.SiteFailed,
                ProcessType.PiPoints => GradingErrorType.PiPointFailed,
                ProcessType.Nodes or ProcessType.Overlaps or ProcessType.RightOfWaysOverlaps => GradingErrorType.Unknown, // These are handled by specialized mappings
                _ => GradingErrorType.Unknown
            };
        }

        /// <summary>
        /// Returns the generic node text when Value is not a PointDistanceError. The text always
        /// contains "error for this lot line" so callers can shorten it with Replace.
        /// </summary>
        private string GetNodeErrorDescription(OperationResult nodeError)
        {
            // Only a PointDistanceError gives a specific description.
            if (nodeError.Value is global::Dtos.PointDistanceError pointDistanceError)
            {
                // Overhang and Underhang get their own wording, and any other error type gets the
                // generic node wording.
                string description = pointDistanceError.ErrorType switch
                {
                    NodeErrorType.Overhang => "Overhang error for this lot line",
                    NodeErrorType.Underhang => "Underhang error for this lot line",
                    _ => "Node error for this lot line"
                };

                // Appends the testing-curve handle in parentheses when present.
                if (!string.IsNullOrEmpty(pointDistanceError.TestingCurveHandleId))
                {
                    // With handle H this gives "Underhang error for this lot line (H)".
                    description = $"{description} ({pointDistanceError.TestingCurveHandleId})";
                }

                // Returns the specific text plus any handle suffix.
                return description;
            }
            // The fallback when no PointDistanceError is available.
            return "Node error for this lot line";
        }

        /// <summary>
        /// Returns "Overlap" for every input.
        /// </summary>
        private string DetermineOverlapIssueType(OperationResult overlap)
        {
            // Simplified: return generic "Overlap" type - specific overlap type becomes metadata
            return "Overlap";
        }

        /// <summary>
        /// lineType is inserted after "error for this", so callers rely on the exact phrase "error
        /// for this {lineType}" to shorten the text.
        /// </summary>
        private string GetOverlapErrorDescription(OperationResult overlap, string lineType)
        {
            // Only an OverlapSegmentDto gives overlap-kind and geometry detail.
            if (overlap.Value is global::Dtos.OverlapSegmentDto overlapDto)
            {
                // Turns the geometry pair into a phrase such as "between 1 line and 1 arc".
                string geometryTypeDescription = GetGeometryTypeDescription(overlapDto.GeometryType);

                // The GeomtricalError case uses "Geometrical error detected for this", which lacks
                // "error for this" before the line type, so the callers' Replace leaves its text
                // unchanged.
                string description = overlapDto.OverlapType switch
                {
                    OverlapErrorType.FullyEnclosed => $"Fully enclosed overlap error for this {lineType} ({geometryTypeDescription})",
                    OverlapErrorType.PartialOverlap => $"Partial overlap error for this {lineType} ({geometryTypeDescription})",
                    OverlapErrorType.GeomtricalError => $"Geometrical error detected for this {lineType} ({geometryTypeDescription})",
                    _ => $"Overlap error for this {lineType} ({geometryTypeDescription})"
                };

                // Appends the testing-curve handle. The callers' Contains check then prevents
                // appending it twice.
                if (!string.IsNullOrEmpty(overlapDto.TestingCurveHandleId))
                {
                    // Adds the handle after the geometry phrase, for example "... (between 2
                    // lines) (H)".
                    description = $"{description} ({overlapDto.TestingCurveHandleId})";
                }

                // Returns the composed text.
                return description;
            }
            // The fallback text has no geometry phrase.
            return $"Overlap error for this {lineType}";
        }

        /// <summary>
        /// Gets a user-friendly description of the geometry type combination
        /// </summary>
        /// <param name="geometryType">The geometry type</param>
        /// <returns>User-friendly description</returns>
        private string GetGeometryTypeDescription(OverlapGeometryType geometryType)
        {
            // Covers each geometry pairing explicitly. Unknown and unlisted values both read
            // "geometry type unknown".
            return geometryType switch
            {
                OverlapGeometryType.LineToLine => "between 2 lines",
                OverlapGeometryType.LineToArc => "between 1 line and 1 arc",
                OverlapGeometryType.LineToPolyline => "between 1 line and 1 polyline",
                OverlapGeometryType.LineToCircle => "between 1 line and 1 circle",
                OverlapGeometryType.ArcToArc => "between 2 arcs",
                OverlapGeometryType.ArcToPolyline => "between 1 arc and 1 polyline",
                OverlapGeometryType.ArcToCircle => "between 1 arc and 1 circle",
                OverlapGeometryType.PolylineToPolyline => "between 2 polylines",
                OverlapGeometryType.PolylineToCircle => "between 1 polyline and 1 circle",
                OverlapGeometryType.CircleToCircle => "between 2 circles",
                OverlapGeometryType.Mixed => "between mixed geometry types",
                OverlapGeometryType.Unknown => "geometry type unknown",
                _ => "geometry type unknown"
            };
        }

        /// <summary>
        /// Determines issue type from ProcessType directly without deserialization.
        /// Simplified: returns per-group types only (Node, Overlap, Extension, Split, Elevation, Feature, Site, Error) for group-level identifiers.
        /// </summary>
        /// <param name="processType">The process type</param>
        /// <returns>The corresponding issue type string</returns>
        private string DetermineIssueTypeFromProcessType(ProcessType processType)
        {
            // In this file it is called only with Extensions and Elevations. Any type not listed
            // returns "Error".
            return processType switch
            {
                ProcessType.Nodes => "Node",
                ProcessType.Overlaps => "Overlap",
                ProcessType.RightOfWaysOverlaps => "Overlap",
                ProcessType.Extensions => "Extension",
                ProcessType.Splits => "Split",
                ProcessType.Elevations => "Elevation",
                ProcessType.FeatureLines => "Feature",
                ProcessType.Site => "Site",
                _ => "Error"
            };
        }

        /// <summary>
        /// Builds one flat dictionary for tracing flag registration. Null strings are stored as
        /// empty, and session_scope is always "review".
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> BuildFlagRegistrationTraceMetadata(
            string issueId,
            string flagHandleId,
            string edgeHandleId,
            string operationName,
            string source,
            System.Collections.Generic.Dictionary<string, object>? extra = null)
        {
            // The six base keys are written first so that entries from extra can override them.
            var metadata = new System.Collections.Generic.Dictionary<string, object>
            {
                { "operation_name", operationName ?? string.Empty },
                { "issue_id", issueId ?? string.Empty },
                { "flag_id", flagHandleId ?? string.Empty },
                { "line_id", edgeHandleId ?? string.Empty },
                { "registration_source", source ?? string.Empty },
                { "session_scope", "review" }
            };

            // A null extra simply adds nothing.
            if (extra != null)
            {
                // Entries are copied one at a time.
                foreach (var kvp in extra)
                {
                    // Indexer assignment replaces a base key of the same name instead of throwing,
                    // as Add would.
                    metadata[kvp.Key] = kvp.Value;
                }
            }

            // Returns a new dictionary on each call.
            return metadata;
        }

        /// <summary>
        /// Returns false and leaves flagPosition at the origin when the object is null, of an
        /// unhandled type, or an MLeader without text.
        /// </summary>
        private bool TryGetFlagPositionFromObject(DBObject flagObject, out Point3d flagPosition)
        {
            // The out value must be assigned on every path, so the origin is set first as the
            // failure value.
            flagPosition = Point3d.Origin;

            // A null object has no position to read.
            if (flagObject == null)
            {
                // Reports failure with the origin already set.
                return false;
            }

            // This check must come before the Curve check, because a Circle is a Curve and would
            // otherwise report its StartPoint instead of its Center.
            if (flagObject is Circle circle)
            {
                // A circular flag is located at its centre.
                flagPosition = circle.Center;
                // Reports success.
                return true;
            }

            // A text flag is located at its insertion Position.
            if (flagObject is DBText dbText)
            {
                // Reads DBText.Position.
                flagPosition = dbText.Position;
                // Reports success.
                return true;
            }

            // Any remaining curve type is located at its StartPoint.
            if (flagObject is Curve curve)
            {
                // Reads Curve.StartPoint.
                flagPosition = curve.StartPoint;
                // Reports success.
                return true;
            }

            // A leader is located at its text, not at its arrow.
            if (flagObject is MLeader mleader)
            {
                // The using block disposes the MText object obtained from the leader once its
                // location has been read.
                using (MText modelMText = mleader.MText)
                {
                    // Falls back to the origin when the leader has no text.
                    flagPosition = modelMText != null ? modelMText.Location : Point3d.Origin;
                    // Success depends on whether text was present.
                    return modelMText != null;
                }
            }

            // No other object type is handled.
            return false;
        }
    }
}
