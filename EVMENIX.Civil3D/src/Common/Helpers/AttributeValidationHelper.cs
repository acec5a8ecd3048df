using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using Dtos;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Helper class for validating EdgeAttributes based on ActionResultType and FlagHandleId
    /// </summary>
    public static class AttributeValidationHelper
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Validates 2D attributes (Overlap, Nodes, Split) based on ActionResultType and FlagHandleId
        /// </summary>
        /// <param name="attributes">The EdgeAttributes to validate</param>
        /// <returns>True if all 2D attributes are valid, false if any have flags and are invalid</returns>
        public static bool Are2DAttributesValid(EdgeAttributes attributes)
        {
            // A null attribute set counts as valid in plan view. This keeps the collection check
            // treating edges without attributes as passing.
            if (attributes == null)
            {
                _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                    "Attributes are null - returning valid");
                return true; // No attributes means no 2D issues
            }

            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                "Starting 2D attribute validation for EdgeAttributes", 
                new Dictionary<string, object>
                {
                    { "HasOverlapResult", attributes.OverlapResult != null },
                    { "HasNodesResult", attributes.NodesResult != null },
                    { "HasSplitResult", attributes.SplitResult != null }
                });

            // Check OverlapResult - check parent's FlagHandleId first, then check children (OverlapSegmentDto instances)
            if (attributes.OverlapResult != null)
            {
                // First check: parent has flag and is invalid
                if (!string.IsNullOrEmpty(attributes.OverlapResult.FlagHandleId) && 
                    attributes.OverlapResult.ActionResultType == ActionResultType.Invalid)
                {
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "OverlapResult parent has flag and is Invalid - returning invalid", 
                        new Dictionary<string, object>
                        {
                            { "ParentFlagHandleId", attributes.OverlapResult.FlagHandleId },
                            { "ParentActionResultType", attributes.OverlapResult.ActionResultType.ToString() }
                        });
                    // This returns at once, so the nodes and split results of this edge are
                    // neither checked nor logged.
                    return false;//the edge its a in invalid positiob
                }

                // Second check: check children (OverlapSegmentDto instances) - only invalid with flag
                if (attributes.OverlapResult.Value is List<OperationResult> overlapResults)
                {
                    // The children are inspected only when Value is exactly a
                    // List<OperationResult>. Any other Value type, or null, skips the child check,
                    // and only the parent flag decides the overlap outcome.
                    var allOverlapsCount = overlapResults.Count;
                    // A child counts only when its FlagHandleId is non-empty. An invalid child
                    // with a null or empty flag is ignored, the same as the parent rule.
                    var flaggedOverlaps = overlapResults.Where(or => !string.IsNullOrEmpty(or.FlagHandleId)).ToList();
                    // Filtering the flagged list rather than the full list keeps the logged counts
                    // nested: invalid-flagged ≤ flagged ≤ total. For example, 5 children, 3
                    // flagged, 1 invalid logs 5, 3 and 1.
                    var invalidFlaggedOverlaps = flaggedOverlaps.Where(or => or.ActionResultType == ActionResultType.Invalid).ToList();
                    
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "Checking OverlapResult children", 
                        new Dictionary<string, object>
                        {
                            { "TotalOverlaps", allOverlapsCount },
                            { "FlaggedOverlaps", flaggedOverlaps.Count },
                            { "InvalidFlaggedOverlaps", invalidFlaggedOverlaps.Count }
                        });
                    
                    if (invalidFlaggedOverlaps.Any())
                    {
                        // Extract OverlapType from OperationResult.Value (OverlapSegmentDto)
                        var invalidOverlapDetails = invalidFlaggedOverlaps
                            .Select(or => new 
                            { 
                                FlagHandleId = or.FlagHandleId,
                                ActionResultType = or.ActionResultType.ToString(),
                                OverlapType = (or.Value as OverlapSegmentDto)?.OverlapType.ToString() ?? "null"
                            })
                            .ToList();
                        
                        _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                            "Found invalid flagged overlaps - checking types", 
                            new Dictionary<string, object>
                            {
                                { "InvalidOverlapCount", invalidFlaggedOverlaps.Count },
                                { "OverlapDetails", string.Join("; ", invalidOverlapDetails.Select(o => $"FlagId:{o.FlagHandleId}, Type:{o.OverlapType}, Status:{o.ActionResultType}")) }
                            });

                        // Check if all invalid overlaps are PartialOverlap or GeomtricalError type (these are allowed but not blocking)
                        var blockingOverlaps = invalidFlaggedOverlaps
                            .Select(or => or.Value)
                            .OfType<OverlapSegmentDto>()
                            .Where(overlapDto => overlapDto.OverlapType != OverlapErrorType.PartialOverlap && 
                                               overlapDto.OverlapType != OverlapErrorType.GeomtricalError)
                            .ToList();

                        // Only flagged, invalid children whose Value is an OverlapSegmentDto can
                        // block here, because OfType drops any other Value. An invalid flagged
                        // child with no segment (logged as Type:null) never makes the edge invalid
                        // on its own. For example, three invalid flagged children typed
                        // PartialOverlap, GeomtricalError and null give an empty blocking list, so
                        // the edge passes.
                        if (blockingOverlaps.Any())
                        {
                            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                                "Found blocking overlaps (not PartialOverlap or GeomtricalError) - returning invalid", 
                                new Dictionary<string, object>
                                {
                                    { "BlockingOverlapCount", blockingOverlaps.Count },
                                    { "BlockingOverlapTypes", string.Join(", ", blockingOverlaps.Select(o => o.OverlapType.ToString())) }
                                });

                            return false;  //the edge its a in invalid positiob and error its not a PartialOverlap or GeomtricalError
                        }
                        else
                        {
                            // Tolerated overlaps do not end the method. Nodes and split are still
                            // checked, so the edge can still fail further down.
                            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                                "All invalid overlaps are PartialOverlap or GeomtricalError - allowing (not blocking)", 
                                new Dictionary<string, object>
                                {
                                    { "AllowedOverlapCount", invalidFlaggedOverlaps.Count }
                                });
                        }
                    }
                    else
                    {
                        _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                            "No invalid flagged overlaps found - overlaps are valid");
                    }
                }
            }

            // Check NodesResult - check parent's FlagHandleId first, then check children (OperationResults with AtStartNode/AtEndNode)
            if (attributes.NodesResult != null)
            {
                // First check: parent has flag and is invalid
                if (!string.IsNullOrEmpty(attributes.NodesResult.FlagHandleId) && 
                    attributes.NodesResult.ActionResultType == ActionResultType.Invalid)
                {
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "NodesResult parent has flag and is Invalid - returning invalid", 
                        new Dictionary<string, object>
                        {
                            { "ParentFlagHandleId", attributes.NodesResult.FlagHandleId },
                            { "ParentActionResultType", attributes.NodesResult.ActionResultType.ToString() }
                        });
                    return false;//in both nodes its a in invalid positiob
                }

                // Second check: check children (OperationResults with AtStartNode/AtEndNode) - only invalid with flag
                if (attributes.NodesResult.Value is List<OperationResult> nodesResults)
                {
                    // Nodes have no tolerated types, unlike overlaps. Any invalid child with a
                    // flag fails the edge, whatever its Value holds.
                    var invalidFlaggedNodes = nodesResults.Where(nr => 
                        !string.IsNullOrEmpty(nr.FlagHandleId) && 
                        nr.ActionResultType == ActionResultType.Invalid).ToList();
                    
                    // Every offending flag id is joined into one log entry before returning, so a
                    // single run shows all failing nodes of the edge.
                    if (invalidFlaggedNodes.Any())
                    {
                        _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                            "Found invalid flagged nodes - returning invalid", 
                            new Dictionary<string, object>
                            {
                                { "InvalidNodeCount", invalidFlaggedNodes.Count },
                                { "NodeFlagIds", string.Join(", ", invalidFlaggedNodes.Select(n => n.FlagHandleId)) }
                            });
                        return false;//atstart or atend node its a in invalid positiob
                    }
                }
            }

            // Check SplitResult - check parent's FlagHandleId
            if (attributes.SplitResult != null)
            {
                // The split result has no children to inspect. Only its own flag and status are
                // checked.
                if (!string.IsNullOrEmpty(attributes.SplitResult.FlagHandleId) && 
                    attributes.SplitResult.ActionResultType == ActionResultType.Invalid)
                {
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "SplitResult has flag and is Invalid - returning invalid", 
                        new Dictionary<string, object>
                        {
                            { "FlagHandleId", attributes.SplitResult.FlagHandleId },
                            { "ActionResultType", attributes.SplitResult.ActionResultType.ToString() }
                        });
                    return false;//the split its a in invalid positiob
                }
            }

            // Reached only when every present result passed. Results that are null are skipped,
            // not treated as failures.
            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                "All 2D attributes are valid - returning valid");
            return true;
        }

        /// <summary>
        /// Validates 2D attributes (Overlap, Nodes, Split) based on ActionResultType and FlagHandleId for SimplifiedEdgeAttributes
        /// </summary>
        /// <param name="attributes">The SimplifiedEdgeAttributes to validate</param>
        /// <returns>True if all 2D attributes are valid, false if any have flags and are invalid</returns>
        public static bool Are2DAttributesValid(SimplifiedEdgeAttributes attributes)
        {
            // As in the EdgeAttributes overload, a null input is valid. This overload also adds
            // ObjectIdHandle to each log entry, writing "null" when the handle is missing.
            if (attributes == null)
            {
                _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                    "SimplifiedEdgeAttributes are null - returning valid");
                return true; // No attributes means no 2D issues
            }

            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                "Starting 2D attribute validation for SimplifiedEdgeAttributes", 
                new Dictionary<string, object>
                {
                    { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                    { "HasOverlapResult", attributes.OverlapResult != null },
                    { "HasNodesResult", attributes.NodesResult != null },
                    { "HasSplitResult", attributes.SplitResult != null }
                });

            // Check OverlapResult - check parent's FlagHandleId first, then check children (OverlapSegmentDto instances)
            if (attributes.OverlapResult != null)
            {
                // First check: parent has flag and is invalid
                if (!string.IsNullOrEmpty(attributes.OverlapResult.FlagHandleId) && 
                    attributes.OverlapResult.ActionResultType == ActionResultType.Invalid)
                {
                    // The parent check comes before the children, as in the other overload. The
                    // first failure returns and is the only failure logged.
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "OverlapResult parent has flag and is Invalid - returning invalid", 
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                            { "ParentFlagHandleId", attributes.OverlapResult.FlagHandleId },
                            { "ParentActionResultType", attributes.OverlapResult.ActionResultType.ToString() }
                        });
                    return false;//the edge its a in invalid positiob
                }

                // Second check: check children (OverlapSegmentDto instances) - only invalid with flag
                if (attributes.OverlapResult.Value is List<OperationResult> overlapResults)
                {
                    // The child counts nest as before: total ≥ flagged ≥ invalid-flagged. A
                    // missing flag excludes a child even when its status is Invalid.
                    var allOverlapsCount = overlapResults.Count;
                    var flaggedOverlaps = overlapResults.Where(or => !string.IsNullOrEmpty(or.FlagHandleId)).ToList();
                    var invalidFlaggedOverlaps = flaggedOverlaps.Where(or => or.ActionResultType == ActionResultType.Invalid).ToList();
                    
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "Checking OverlapResult children", 
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                            { "TotalOverlaps", allOverlapsCount },
                            { "FlaggedOverlaps", flaggedOverlaps.Count },
                            { "InvalidFlaggedOverlaps", invalidFlaggedOverlaps.Count }
                        });
                    
                    if (invalidFlaggedOverlaps.Any())
                    {
                        // Extract OverlapType from OperationResult.Value (OverlapSegmentDto)
                        var invalidOverlapDetails = invalidFlaggedOverlaps
                            .Select(or => new 
                            { 
                                FlagHandleId = or.FlagHandleId,
                                ActionResultType = or.ActionResultType.ToString(),
                                OverlapType = (or.Value as OverlapSegmentDto)?.OverlapType.ToString() ?? "null"
                            })
                            .ToList();
                        
                        _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                            "Found invalid flagged overlaps - checking types", 
                            new Dictionary<string, object>
                            {
                                { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                { "InvalidOverlapCount", invalidFlaggedOverlaps.Count },
                                { "OverlapDetails", string.Join("; ", invalidOverlapDetails.Select(o => $"FlagId:{o.FlagHandleId}, Type:{o.OverlapType}, Status:{o.ActionResultType}")) }
                            });

                        // Check if all invalid overlaps are PartialOverlap or GeomtricalError type (these are allowed but not blocking)
                        var blockingOverlaps = invalidFlaggedOverlaps
                            .Select(or => or.Value)
                            .OfType<OverlapSegmentDto>()
                            .Where(overlapDto => overlapDto.OverlapType != OverlapErrorType.PartialOverlap && 
                                               overlapDto.OverlapType != OverlapErrorType.GeomtricalError)
                            .ToList();

                        // Same rule as the EdgeAttributes overload: only children holding an
                        // OverlapSegmentDto whose type is neither PartialOverlap nor
                        // GeomtricalError block the edge. Children with any other Value are
                        // dropped by OfType and never count as blocking.
                        if (blockingOverlaps.Any())
                        {
                            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                                "Found blocking overlaps (not PartialOverlap or GeomtricalError) - returning invalid", 
                                new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                    { "BlockingOverlapCount", blockingOverlaps.Count },
                                    { "BlockingOverlapTypes", string.Join(", ", blockingOverlaps.Select(o => o.OverlapType.ToString())) }
                                });

                            return false;  //the edge its a in invalid positiob and error its not a PartialOverlap or GeomtricalError
                        }
                        else
                        {
                            // Tolerated overlaps let validation carry on to the nodes and split
                            // checks.
                            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                                "All invalid overlaps are PartialOverlap or GeomtricalError - allowing (not blocking)", 
                                new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                    { "AllowedOverlapCount", invalidFlaggedOverlaps.Count }
                                });
                        }
                    }
                    else
                    {
                        _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                            "No invalid flagged overlaps found - overlaps are valid",
                            new Dictionary<string, object>
                            {
                                { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" }
                            });
                    }
                }
            }

            // Check NodesResult - check parent's FlagHandleId first, then check children (OperationResults with AtStartNode/AtEndNode)
            if (attributes.NodesResult != null)
            {
                // First check: parent has flag and is invalid
                if (!string.IsNullOrEmpty(attributes.NodesResult.FlagHandleId) && 
                    attributes.NodesResult.ActionResultType == ActionResultType.Invalid)
                {
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "NodesResult parent has flag and is Invalid - returning invalid", 
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                            { "ParentFlagHandleId", attributes.NodesResult.FlagHandleId },
                            { "ParentActionResultType", attributes.NodesResult.ActionResultType.ToString() }
                        });
                    return false;//in both nodes its a in invalid positiob
                }

                // Second check: check children (OperationResults with AtStartNode/AtEndNode) - only invalid with flag
                if (attributes.NodesResult.Value is List<OperationResult> nodesResults)
                {
                    // Any invalid child with a non-empty flag fails the edge. Overlap types give
                    // no exemption here.
                    var invalidFlaggedNodes = nodesResults.Where(nr => 
                        !string.IsNullOrEmpty(nr.FlagHandleId) && 
                        nr.ActionResultType == ActionResultType.Invalid).ToList();
                    
                    if (invalidFlaggedNodes.Any())
                    {
                        _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                            "Found invalid flagged nodes - returning invalid", 
                            new Dictionary<string, object>
                            {
                                { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                { "InvalidNodeCount", invalidFlaggedNodes.Count },
                                { "NodeFlagIds", string.Join(", ", invalidFlaggedNodes.Select(n => n.FlagHandleId)) }
                            });
                        return false;//atstart or atend node its a in invalid positiob
                    }
                }
            }

            // Check SplitResult - check parent's FlagHandleId
            if (attributes.SplitResult != null)
            {
                // Only the split result's own flag and status matter here.
                if (!string.IsNullOrEmpty(attributes.SplitResult.FlagHandleId) && 
                    attributes.SplitResult.ActionResultType == ActionResultType.Invalid)
                {
                    _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                        "SplitResult has flag and is Invalid - returning invalid", 
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                            { "FlagHandleId", attributes.SplitResult.FlagHandleId },
                            { "ActionResultType", attributes.SplitResult.ActionResultType.ToString() }
                        });
                    return false;//the split its a in invalid positiob
                }
            }

            // Reached only when every non-null result passed. Null results are skipped.
            _logger.LogOperation(nameof(AttributeValidationHelper) + "." + nameof(Are2DAttributesValid), 
                "All 2D attributes are valid - returning valid",
                new Dictionary<string, object>
                {
                    { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" }
                });
            return true;
        }
        /// <summary>
        /// Checks if any 3D attributes (Extend, Elevation, PiPoints) have flags and are invalid
        /// </summary>
        /// <param name="attributes">The EdgeAttributes to validate</param>
        /// <returns>True if any 3D attributes have flags and are invalid</returns>
        public static bool HasInvalid3DAttributes(EdgeAttributes attributes)
        {
            // This method reports a fault, so a null input returns false. That agrees with the
            // plan-view check, which treats null as valid.
            if (attributes == null)
            {
                return false;
            }

            // Check ExtendResult - FlagHandleId and ActionResultType are on the attribute, not on the value
            if (attributes.ExtendResult != null)
            {
                // Elevation checks look only at the attribute's own flag and status. Its Value is
                // never read, so nested results cannot make it fail.
                if (!string.IsNullOrEmpty(attributes.ExtendResult.FlagHandleId) && 
                    attributes.ExtendResult.ActionResultType == ActionResultType.Invalid)
                {
                    // The first invalid flagged result returns true, and the remaining elevation
                    // results are not examined. No logging takes place on this path.
                    return true;
                }
            }

            // Check ElevationResult - FlagHandleId and ActionResultType are on the attribute, not on the value
            if (attributes.ElevationResult != null)
            {
                // Reached only when the extend result is absent, unflagged or not Invalid.
                if (!string.IsNullOrEmpty(attributes.ElevationResult.FlagHandleId) && 
                    attributes.ElevationResult.ActionResultType == ActionResultType.Invalid)
                {
                    return true;
                }
            }

            // Check PiPointsResult - FlagHandleId and ActionResultType are on the attribute, not on the value
            if (attributes.PiPointsResult != null)
            {
                // The bend-point result follows the same rule: a non-empty flag together with
                // Invalid status.
                if (!string.IsNullOrEmpty(attributes.PiPointsResult.FlagHandleId) && 
                    attributes.PiPointsResult.ActionResultType == ActionResultType.Invalid)
                {
                    return true;
                }
            }

            // Every present result is either unflagged or not Invalid.
            return false;
        }

        /// <summary>
        /// Checks if any 3D attributes (Extend, Elevation, PiPoints) have flags and are invalid for SimplifiedEdgeAttributes
        /// </summary>
        /// <param name="attributes">The SimplifiedEdgeAttributes to validate</param>
        /// <returns>True if any 3D attributes have flags and are invalid</returns>
        public static bool HasInvalid3DAttributes(SimplifiedEdgeAttributes attributes)
        {
            // A null input is reported as having no elevation fault, as in the EdgeAttributes
            // overload.
            if (attributes == null)
            {
                return false;
            }

            // Check ExtendResult - FlagHandleId and ActionResultType are on the attribute, not on the value
            if (attributes.ExtendResult != null)
            {
                // Only the attribute-level flag and status are read. Value is ignored.
                if (!string.IsNullOrEmpty(attributes.ExtendResult.FlagHandleId) && 
                    attributes.ExtendResult.ActionResultType == ActionResultType.Invalid)
                {
                    return true;
                }
            }

            // Check ElevationResult - FlagHandleId and ActionResultType are on the attribute, not on the value
            if (attributes.ElevationResult != null)
            {
                // Checked only when the extend result did not already report a fault.
                if (!string.IsNullOrEmpty(attributes.ElevationResult.FlagHandleId) && 
                    attributes.ElevationResult.ActionResultType == ActionResultType.Invalid)
                {
                    return true;
                }
            }

            // Check PiPointsResult - FlagHandleId and ActionResultType are on the attribute, not on the value
            if (attributes.PiPointsResult != null)
            {
                // Same flag-plus-Invalid rule as the other two elevation results.
                if (!string.IsNullOrEmpty(attributes.PiPointsResult.FlagHandleId) && 
                    attributes.PiPointsResult.ActionResultType == ActionResultType.Invalid)
                {
                    return true;
                }
            }

            // No present elevation result is both flagged and Invalid.
            return false;
        }

        /// <summary>
        /// Validates 2D attributes for a collection of EdgeWrapperBase
        /// </summary>
        /// <param name="edges">The collection of EdgeWrapperBase to validate</param>
        /// <returns>True if all edges have valid 2D attributes</returns>
        public static bool AreAll2DAttributesValid(IEnumerable<EdgeWrapperBase> edges)
        {
            // A null collection is valid. An empty collection is also valid, because All returns
            // true on empty input.
            if (edges == null)
            {
                return true;
            }

            // A null edge passes null attributes, which counts as valid. All stops at the first
            // edge that fails, so later edges are not checked and their log entries are not
            // written.
            return edges.All(edge => Are2DAttributesValid(edge?.Attributes));
        }

        /// <summary>
        /// Checks if any edge in the collection has invalid 3D attributes
        /// </summary>
        /// <param name="edges">The collection of EdgeWrapperBase to check</param>
        /// <returns>True if any edge has invalid 3D attributes</returns>
        public static bool HasAnyInvalid3DAttributes(IEnumerable<EdgeWrapperBase> edges)
        {
            // A null collection has no faults. An empty one returns false, because Any is false on
            // empty input.
            if (edges == null)
            {
                return false;
            }

            // A null edge yields null attributes and so reports no fault. Any stops at the first
            // edge with a fault.
            return edges.Any(edge => HasInvalid3DAttributes(edge?.Attributes));
        }

    }
}
