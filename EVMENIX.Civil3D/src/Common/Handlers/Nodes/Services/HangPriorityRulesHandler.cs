/*
 * Decides which detected hangs end up in the validHangs dictionary. It takes four pre-sorted lists
 * (valid and not-valid rwOverhangs and llUnderhangs) and prunes them through a fixed sequence of
 * rules. ApplyPriorityRules drives that sequence: Rule2a, Rule1b and Rule0a each return a possibly
 * smaller tuple that replaces the working one, while Rule1, Rule3 and Rule0 write their survivors
 * into validHangs themselves and end processing. The rules match hangs whose result is a
 * PointDistanceError by naked node position or center point through one shared point comparer, and
 * ask HangIntersectionHelper about network intersections at the node. Entries whose result is not
 * a PointDistanceError are never removed by any filter here and still reach validHangs.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Handles priority rules for hang (overhang/underhang) selection and categorization.
    /// </summary>
    public class HangPriorityRulesHandler
    {
        /// <summary>
        /// _helper supplies the center, node and tangent-direction lookups and the AddHangsToValid
        /// writes, while _intersectionHelper answers whether a network intersection exists at a
        /// naked node and at what distance.
        /// </summary>
        private readonly HangAnalysisHelper _helper;
        private readonly HangIntersectionHelper _intersectionHelper;

        /// <summary>
        /// Each handler creates its own helper instances and takes no arguments, so nothing has to
        /// be set up before ApplyPriorityRules is called.
        /// </summary>
        public HangPriorityRulesHandler()
        {
            _helper = new HangAnalysisHelper();
            _intersectionHelper = new HangIntersectionHelper();
        }

        /// <summary>
        /// Applies priority rules to categorized hangs based on element type and validated intersections.
        /// Rules are executed in a specific order based on the presence of certain categories.
        /// </summary>
        public void ApplyPriorityRules(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs)
        {
            List<Point3dWrapper> llCenterPoints;
            // One comparer is built per call and passed to every rule, so all point matching of
            // naked nodes and centers uses the same DocumentManager.GlobalEqualPointTolerance
            // setting.
            var comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);
            // True when either valid list is non-empty, not only when both are. It is captured
            // before any rule runs, so later branches still see the incoming state even after
            // Rule2a, Rule1b or Rule0a have emptied a valid list. Example: one valid overhang and
            // no valid underhangs gives true.
            bool hasValidBothTypes = categorizedHangs.rwOverhangsValid.Any() || categorizedHangs.llUnderhangsValid.Any();

            // Rule2a: drop valid underhangs and not-valid underhangs whose network intersection at the naked node is closer than the hang
            categorizedHangs = ApplyRule2a(categorizedHangs, comparor);

            // Rule1b: drop valid underhangs that run in the same direction and on the same side as an overhang
            if (categorizedHangs.llUnderhangsValid.Any() && (categorizedHangs.rwOverhangsValid.Any() || categorizedHangs.rwOverhangsNotValid.Any()))
            {
                // Rule1b filters only llUnderhangsValid, so it is skipped when that list is empty
                // or when there is no overhang, valid or not, to compare against.
                categorizedHangs = ApplyRule1b(categorizedHangs, comparor);
            }

            // Rule0a: valid overhangs and not-valid underhangs sharing a naked node — keep only one of them
            if (categorizedHangs.rwOverhangsValid.Any() && categorizedHangs.llUnderhangsNotValid.Any())
            {
                // categorizedHangs is replaced only when Rule0a reports a removal; otherwise it
                // keeps the tuple left by the earlier rules.
                var result = ApplyRule0a(categorizedHangs, comparor);
                if (result.hasChanges)
                {
                    categorizedHangs = result.categorizedHangs;
                }
            }

            // Rule1: If both valid types exist and have matching center points
            if (categorizedHangs.rwOverhangsValid.Any() && categorizedHangs.llUnderhangsValid.Any())
            {
                // Rule1 writes all four lists to validHangs itself, so the method must return
                // right after; falling through would let the fallback add the same hangs a second
                // time.
                ApplyRule1(categorizedHangs, validHangs, comparor);
                return;
            }

            // Rule2: If llUnderhangsNotValid exists and has a valid intersection at its naked node
            if (categorizedHangs.llUnderhangsNotValid.Any())
            {
                // Rule2 runs before the Rule3 check so that not-valid underhangs with a valid
                // intersection at their node are already gone; if it removes all of them, Rule3 is
                // skipped.
                categorizedHangs = ApplyRule2(categorizedHangs, comparor);
            }

            // Rule3: If llUnderhangsNotValid still exists and valid hangs existed initially
            if (hasValidBothTypes && categorizedHangs.llUnderhangsNotValid.Any())
            {
                // Reached only when Rule1 did not run, so at most one of the two valid lists is
                // non-empty here. Rule3 writes everything to validHangs, and returning keeps the
                // fallback from adding the lists again.
                ApplyRule3(categorizedHangs, validHangs, comparor);
                return;
            }

            // Only not-valid hangs: add them as they are
            if ((categorizedHangs.rwOverhangsNotValid.Any() || categorizedHangs.llUnderhangsNotValid.Any()) && !hasValidBothTypes)
            {
                // Because hasValidBothTypes is false, both valid lists were empty from the start,
                // and no rule adds entries, so only the not-valid lists need writing.
                _helper.AddHangsToValid(categorizedHangs.rwOverhangsNotValid, validHangs);
                _helper.AddHangsToValid(categorizedHangs.llUnderhangsNotValid, validHangs);
                return;
            }
            else if (categorizedHangs.rwOverhangsNotValid.Any())
            {
                // Rule0: not-valid overhang centers that coincide with valid hang centers
                if (categorizedHangs.rwOverhangsValid.Any() || categorizedHangs.llUnderhangsValid.Any())
                {
                    // This branch is reached only when hasValidBothTypes is true, yet Rule2a,
                    // Rule1b or Rule0a may have emptied the valid lists since then, which is why
                    // the current lists are checked again above.
                    var rwCenters = _helper.GetCenterPointsFromHangs(categorizedHangs.rwOverhangsNotValid);
                    var allValidHangs = categorizedHangs.rwOverhangsValid.Concat(categorizedHangs.llUnderhangsValid).ToList();
                    llCenterPoints = _helper.GetCenterPointsFromHangs(allValidHangs);

                    // Rule0 runs only if at least one not-valid overhang center coincides, within
                    // tolerance, with a center of a valid overhang or underhang. Example: a
                    // not-valid overhang centred at (5,2,0) and a valid underhang at the same
                    // point trigger Rule0; an offset beyond the tolerance falls through to the
                    // fallback.
                    if (rwCenters.Any(rwCenter => llCenterPoints.Any(llCenter => comparor.Equals(rwCenter, llCenter))))
                    {
                        // Rule0 writes its filtered lists itself, so returning prevents the
                        // fallback from adding the unfiltered ones.
                        ApplyRule0(categorizedHangs, validHangs, comparor);
                        return;
                    }
                }
            }

            // Fallback: Add all categorized hangs as valid
            _helper.AddHangsToValid(categorizedHangs.rwOverhangsValid, validHangs);
            // Reached when no terminal rule applied. The lists here are what survived Rule2a,
            // Rule1b and Rule0a, so those removals still hold.
            _helper.AddHangsToValid(categorizedHangs.llUnderhangsValid, validHangs);
            _helper.AddHangsToValid(categorizedHangs.rwOverhangsNotValid, validHangs);
            _helper.AddHangsToValid(categorizedHangs.llUnderhangsNotValid, validHangs);
        }

        /// <summary>
        /// Rule0: Processes hangs when both valid and not-valid types exist.
        /// Filters based on shared center points and network intersections.
        /// </summary>
        private void ApplyRule0(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs,
            CustomPoint3dComparer comparor)
        {
            // Centers of the not-valid overhangs form the reference set. Valid overhangs and valid
            // underhangs centred on any of them are dropped below, so at a shared center the
            // not-valid overhang is the hang that remains.
            var rwOverhangCenterPoints = _helper.GetCenterPointsFromHangs(categorizedHangs.rwOverhangsNotValid);

            // A valid overhang is dropped when its center (Point, or the naked node position when
            // Point is null) matches a not-valid overhang center, or when a valid network
            // intersection exists at its naked node. The exact GetType check means results that
            // are not exactly PointDistanceError, subclasses included, are kept untouched.
            var filteredrwOverhangsValid = categorizedHangs.rwOverhangsValid
                .Where(llOverhang =>
                {
                    if (llOverhang.hang.Value != null && llOverhang.hang.Value.GetType() == typeof(PointDistanceError))
                    {
                        var hangResult = ((PointDistanceError)llOverhang.hang.Value);
                        var llCenter = hangResult.Point ?? hangResult.NakedNode?.OriginalPosition;

                        if (llCenter != null && rwOverhangCenterPoints.Any(rwCenter => comparor.Equals(rwCenter, llCenter)))
                        {
                            return false;
                        }

                        // Filter out if there is a valid intersection at the naked node
                        if (hangResult.NakedNode != null
                            && hangResult.NakedNode.OriginalPosition != null
                            && _intersectionHelper.HasValidIntersectionAtNode(llOverhang.edge, hangResult.NakedNode, comparor))
                        {
                            return false;
                        }
                    }
                    return true;
                })
                .ToList();

            // Not-valid overhangs get only the intersection test; one without a naked node or node
            // position is kept.
            var filteredrwOverhangsNotValid = categorizedHangs.rwOverhangsNotValid
                .Where(rwOverhang =>
                {
                    if (rwOverhang.hang.Value != null && rwOverhang.hang.Value.GetType() == typeof(PointDistanceError))
                    {
                        var hangResult = ((PointDistanceError)rwOverhang.hang.Value);
                        // Filter out if there is a valid intersection at the naked node
                        if (hangResult.NakedNode != null && hangResult.NakedNode.OriginalPosition != null
                            && _intersectionHelper.HasValidIntersectionAtNode(rwOverhang.edge, hangResult.NakedNode, comparor))
                        {
                            return false;
                        }
                    }
                    return true;
                })
                .ToList();

            // Valid underhangs get only the center test; no intersection check is made for them in
            // Rule0.
            var filteredllUnderhangsValid = categorizedHangs.llUnderhangsValid
                .Where(llUnderhang =>
                {
                    if (llUnderhang.hang.Value != null && llUnderhang.hang.Value.GetType() == typeof(PointDistanceError))
                    {
                        var hangResult = ((PointDistanceError)llUnderhang.hang.Value);
                        // The same center choice as for valid overhangs: Point first, then the
                        // naked node position.
                        var llCenter = hangResult.Point ?? hangResult.NakedNode?.OriginalPosition;

                        if (llCenter != null && rwOverhangCenterPoints.Any(rwCenter => comparor.Equals(rwCenter, llCenter)))
                        {
                            return false;
                        }
                    }
                    return true;
                })
                .ToList();

            // Not-valid underhangs are written unfiltered alongside the three filtered lists.
            _helper.AddHangsToValid(filteredrwOverhangsNotValid, validHangs);
            _helper.AddHangsToValid(filteredrwOverhangsValid, validHangs);
            _helper.AddHangsToValid(filteredllUnderhangsValid, validHangs);
            _helper.AddHangsToValid(categorizedHangs.llUnderhangsNotValid, validHangs);
        }

        /// <summary>
        /// Rule0a: Compares valid rwOverhangs with not-valid llUnderhangs that share a naked node.
        /// The overhang is removed when it has a valid intersection at its node; otherwise the hang
        /// with the larger distance is removed.
        /// </summary>
        private (bool hasChanges, (
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs) ApplyRule0a(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            CustomPoint3dComparer comparor)
        {
            // changed records whether any hang was marked, so the caller can keep its tuple when
            // nothing applies.
            bool changed = false;
            var rwOverhangsValidToRemove = new HashSet<(EdgeWrapperBase edge, OperationResult hang)>();
            var llUnderhangsNotValidToRemove = new HashSet<(EdgeWrapperBase edge, OperationResult hang)>();

            // Only valid overhangs with a PointDistanceError result and a positioned naked node
            // take part. The is-pattern also accepts subclasses of PointDistanceError, unlike the
            // exact GetType checks in the other rules.
            foreach (var rwOverhang in categorizedHangs.rwOverhangsValid.Where(overhang => overhang.hang.Value is PointDistanceError overhangX
                && overhangX.NakedNode != null && overhangX.NakedNode.OriginalPosition != null))
            {
                var overhangResult = (PointDistanceError)rwOverhang.hang.Value;
                var overhangNodePoint = overhangResult.NakedNode.OriginalPosition;
                var overhangDistance = overhangResult.Distance;

                // Find not-valid underhangs that share the naked node (within tolerance)
                foreach (var llUnderhang in categorizedHangs.llUnderhangsNotValid.Where(x => x.hang.Value is PointDistanceError underhangX
                    && underhangX.NakedNode != null && underhangX.NakedNode.OriginalPosition != null
                    && comparor.Equals(underhangX.NakedNode.OriginalPosition, overhangNodePoint)).ToList())
                {
                    var underhangResult = (PointDistanceError)llUnderhang.hang.Value;

                    // An overhang with a valid intersection at its node is marked no matter the
                    // distances, and the matching underhang is left in place for this pair.
                    if (_intersectionHelper.HasValidIntersectionAtNode(rwOverhang.edge, overhangResult.NakedNode, comparor))
                    {
                        rwOverhangsValidToRemove.Add(rwOverhang);
                        changed = true;
                        continue;
                    }

                    // Keep the one with the shorter distance
                    var underhangDistance = underhangResult.Distance;

                    // Otherwise the larger Distance loses. Example: overhang 0.8 against underhang
                    // 1.2 removes the underhang; 1.5 against 1.2 removes the overhang; equal
                    // distances remove neither. One overhang may be compared with several
                    // underhangs, and losing any one comparison removes it; the hash sets absorb
                    // repeated marks.
                    if (underhangDistance > overhangDistance)
                    {
                        llUnderhangsNotValidToRemove.Add(llUnderhang);
                        changed = true;
                    }
                    else if (overhangDistance > underhangDistance)
                    {
                        rwOverhangsValidToRemove.Add(rwOverhang);
                        changed = true;
                    }
                }
            }

            // With no marks the incoming tuple is returned as is, with the same list instances.
            if (!changed)
            {
                return (false, categorizedHangs);
            }

            // Except compares whole (edge, hang) tuples by each component's default equality and
            // returns distinct elements, so a pair listed twice appears once afterwards. The valid
            // underhang and not-valid overhang lists pass through untouched.
            var updatedRwOverhangsValid = categorizedHangs.rwOverhangsValid
                .Except(rwOverhangsValidToRemove)
                .ToList();

            var updatedLlUnderhangsNotValid = categorizedHangs.llUnderhangsNotValid
                .Except(llUnderhangsNotValidToRemove)
                .ToList();

            return (true, (updatedRwOverhangsValid, categorizedHangs.llUnderhangsValid, categorizedHangs.rwOverhangsNotValid, updatedLlUnderhangsNotValid));
        }

        /// <summary>
        /// Rule1: Processes hangs when both valid rwOverhangs and llUnderhangs exist.
        /// Resolves pairs that share a naked node by intersection and distance comparison.
        /// </summary>
        private void ApplyRule1(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs,
            CustomPoint3dComparer comparor)
        {
            // Create working copies
            var rwOverhangsValid = new List<(EdgeWrapperBase edge, OperationResult hang)>(categorizedHangs.rwOverhangsValid);
            // Working copies leave the caller's lists unchanged. Losers are collected in hash sets
            // and removed after the loops, so neither list is modified while it is being
            // enumerated.
            var llUnderhangsValid = new List<(EdgeWrapperBase edge, OperationResult hang)>(categorizedHangs.llUnderhangsValid);
            var rwOverhangsValidToRemove = new HashSet<(EdgeWrapperBase edge, OperationResult hang)>();
            var llUnderhangsValidToRemove = new HashSet<(EdgeWrapperBase edge, OperationResult hang)>();

            // Find pairs that share a naked node (within tolerance) and decide which to keep
            foreach (var llUnderhang in llUnderhangsValid.Where(underhang => underhang.hang.Value is PointDistanceError underhangX
                && underhangX.NakedNode != null && underhangX.NakedNode.OriginalPosition != null))
            {
                // The outer loop covers valid underhangs with a positioned naked node; each is
                // compared with every valid overhang whose naked node matches it within tolerance.
                var underhangResult = ((PointDistanceError)llUnderhang.hang.Value);
                var underhangNodePoint = underhangResult.NakedNode.OriginalPosition;

                // Find overhangs that share naked node (within tolerance)
                foreach (var rwOverhang in rwOverhangsValid.Where(x => x.hang.Value is PointDistanceError overhangX
                    && overhangX.NakedNode != null && overhangX.NakedNode.OriginalPosition != null
                    && comparor.Equals(overhangX.NakedNode.OriginalPosition, underhangNodePoint)).ToList())
                {
                    var overhangResult = ((PointDistanceError)rwOverhang.hang.Value);

                    // Same resolution as Rule0a: an overhang with a valid intersection at its node
                    // is removed outright and the underhang is not touched by that pair; otherwise
                    // the hang with the larger Distance is marked, and a tie marks neither.
                    if (_intersectionHelper.HasValidIntersectionAtNode(rwOverhang.edge, overhangResult.NakedNode, comparor))
                    {
                        rwOverhangsValidToRemove.Add(rwOverhang);
                        continue;
                    }

                    // Keep the one with the shorter distance
                    var overhangDistance = overhangResult.Distance;
                    var underhangDistance = underhangResult.Distance;

                    if (underhangDistance > overhangDistance)
                    {
                        llUnderhangsValidToRemove.Add(llUnderhang);
                    }
                    else if (overhangDistance > underhangDistance)
                    {
                        rwOverhangsValidToRemove.Add(rwOverhang);
                    }
                }
            }

            // Remove the losers from working copies
            rwOverhangsValid = rwOverhangsValid.Except(rwOverhangsValidToRemove).ToList();
            llUnderhangsValid = llUnderhangsValid.Except(llUnderhangsValidToRemove).ToList();

            // Survivors of both valid lists are written, plus both not-valid lists, which Rule1
            // does not filter.
            _helper.AddHangsToValid(rwOverhangsValid, validHangs);
            _helper.AddHangsToValid(llUnderhangsValid, validHangs);
            _helper.AddHangsToValid(categorizedHangs.rwOverhangsNotValid, validHangs);
            _helper.AddHangsToValid(categorizedHangs.llUnderhangsNotValid, validHangs);
        }

        /// <summary>
        /// Rule2a: Removes valid and not-valid llUnderhangs whose network intersection at the naked node
        /// is closer than the hang distance.
        /// </summary>
        private (
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) ApplyRule2a(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            CustomPoint3dComparer comparor)
        {
            // A valid underhang is kept unless GetRwIntersectionDistanceAtNode returns a distance
            // shorter than the hang's own Distance. Example: an intersection at 0.5 with a hang
            // Distance of 2.0 removes it; 2.0 against 2.0, or no value returned, keeps it.
            var llUnderhangsValid = categorizedHangs.llUnderhangsValid
                .Where(llUnderhang =>
                {
                    if (llUnderhang.hang.Value != null && llUnderhang.hang.Value.GetType() == typeof(PointDistanceError))
                    {
                        var hangResult = ((PointDistanceError)llUnderhang.hang.Value);
                        var nakedNode = hangResult.NakedNode;
                        if (nakedNode != null && nakedNode.OriginalPosition != null)
                        {
                            var intersectionDistance = _intersectionHelper.GetRwIntersectionDistanceAtNode(llUnderhang.edge, nakedNode, comparor);
                            if (intersectionDistance.HasValue && intersectionDistance.Value < hangResult.Distance)
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                })
                .ToList();

            // The same test is applied to the not-valid underhangs; Rule2a never filters either
            // overhang list.
            var llUnderhangsNotValid = categorizedHangs.llUnderhangsNotValid
                .Where(rwUnderhang =>
                {
                    if (rwUnderhang.hang.Value != null && rwUnderhang.hang.Value.GetType() == typeof(PointDistanceError))
                    {
                        var hangResult = ((PointDistanceError)rwUnderhang.hang.Value);
                        var nakedNode = hangResult.NakedNode;
                        if (nakedNode != null && nakedNode.OriginalPosition != null)
                        {
                            var intersectionDistance = _intersectionHelper.GetRwIntersectionDistanceAtNode(rwUnderhang.edge, nakedNode, comparor);
                            if (intersectionDistance.HasValue && intersectionDistance.Value < hangResult.Distance)
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                })
                .ToList();

            // A new tuple is built only when a list shrank; otherwise the original tuple, with its
            // original list instances, is returned.
            if (llUnderhangsValid.Count != categorizedHangs.llUnderhangsValid.Count
                || llUnderhangsNotValid.Count != categorizedHangs.llUnderhangsNotValid.Count)
            {
                return (categorizedHangs.rwOverhangsValid, llUnderhangsValid, categorizedHangs.rwOverhangsNotValid, llUnderhangsNotValid);
            }

            return categorizedHangs;
        }

        /// <summary>
        /// Checks if a hang's center point lies on the start side of the edge line (Euclidean).
        /// Used to determine if underhang and overhang are on the same side of the linking line.
        /// </summary>
        private static bool IsHangCenterNearStart(EdgeWrapperBase edge, Point3dWrapper center)
        {
            // A missing start, end or center counts as the start side, so such hangs always
            // compare as near start.
            if (edge.StartPoint == null || edge.EndPoint == null || center == null)
                return true;

            var pt = center.GetAutocadPoint3d();
            var distToStart = pt.DistanceTo(edge.StartPoint.GetAutocadPoint3d());
            var distToEnd = pt.DistanceTo(edge.EndPoint.GetAutocadPoint3d());
            // Distances use all three coordinates, and a tie counts as the start side. Example:
            // start (0,0,0), end (10,0,0) and center (4,1,0) give about 4.12 to the start and 6.08
            // to the end, so true; a center at (5,3,0) is equally far from both ends and also
            // returns true.
            return distToStart <= distToEnd;
        }

        /// <summary>
        /// Rule1b: Removes valid llUnderhangs whose tangent direction and side of the linking line
        /// match an overhang; such underhangs duplicate the overhang.
        /// </summary>
        private (
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) ApplyRule1b(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            CustomPoint3dComparer comparor)
        {
            // Build a combined list of overhangs with their hang results
            var allOverhangs = categorizedHangs.rwOverhangsValid
                .Concat(categorizedHangs.rwOverhangsNotValid)
                .ToList();

            // allOverhangs mixes valid and not-valid overhangs, so either kind can remove an
            // underhang. An underhang is kept whenever its result is not exactly a
            // PointDistanceError, it has no center, or GetTangentDirectionAtCenter returns no
            // direction.
            var llUnderhangsValid = categorizedHangs.llUnderhangsValid
                .Where(llUnderhang =>
                {
                    if (llUnderhang.hang.Value == null || llUnderhang.hang.Value.GetType() != typeof(PointDistanceError))
                    {
                        return true;
                    }

                    var underhangResult = (PointDistanceError)llUnderhang.hang.Value;
                    var llCenter = underhangResult.Point ?? underhangResult.NakedNode?.OriginalPosition;

                    if (llCenter == null)
                    {
                        return true;
                    }

                    // The center is Point, or the naked node position when Point is null, and the
                    // tangent direction is taken on the underhang's own edge at that center.
                    var underhangDirection = _helper.GetTangentDirectionAtCenter(llUnderhang.edge, llCenter);
                    if (!underhangDirection.HasValue)
                    {
                        return true;
                    }

                    // Check if this underhang's center is on the start or end side of the linking line
                    var underhangNearStart = IsHangCenterNearStart(llUnderhang.edge, llCenter);

                    // Remove if any overhang matches both direction AND which side of the linking line
                    return !allOverhangs.Any(overhang =>
                    {
                        // Overhangs whose result is not exactly a PointDistanceError, or that have
                        // no center, can never match.
                        if (overhang.hang.Value == null || overhang.hang.Value.GetType() != typeof(PointDistanceError))
                        {
                            return false;
                        }

                        var overhangResult = (PointDistanceError)overhang.hang.Value;
                        var overhangCenter = overhangResult.Point ?? overhangResult.NakedNode?.OriginalPosition;
                        if (overhangCenter == null)
                        {
                            return false;
                        }

                        var overhangDirection = _helper.GetTangentDirectionAtCenter(overhang.edge, overhangCenter);
                        // A match needs two things: AreDirectionsSame must accept the two tangent
                        // directions under the threshold passed here, and both centers must lie
                        // toward the same end of their own edges as reported by
                        // IsHangCenterNearStart.
                        if (!HangAnalysisHelper.AreDirectionsSame(underhangDirection, overhangDirection, 0.984807753012208))
                        {
                            return false;
                        }

                        // Same direction — also check which side of the linking line
                        var overhangNearStart = IsHangCenterNearStart(overhang.edge, overhangCenter);
                        // Example: an underhang near the start of its edge and an overhang with a
                        // matching direction near the end of its edge do not match, so the
                        // underhang stays.
                        return underhangNearStart == overhangNearStart;
                    });
                })
                .ToList();

            // An unchanged count means nothing was removed, so the original tuple is returned.
            if (llUnderhangsValid.Count == categorizedHangs.llUnderhangsValid.Count)
            {
                return categorizedHangs;
            }

            return (categorizedHangs.rwOverhangsValid, llUnderhangsValid, categorizedHangs.rwOverhangsNotValid, categorizedHangs.llUnderhangsNotValid);
        }

        /// <summary>
        /// Rule2: Processes hangs when llUnderhangsNotValid exists.
        /// Removes llUnderhangsNotValid that have a valid intersection at their naked node.
        /// </summary>
        private (
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
            List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) ApplyRule2(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            CustomPoint3dComparer comparor)
        {
            // Marks not-valid underhangs whose result is exactly a PointDistanceError and whose
            // positioned naked node has a valid intersection on their edge; all other entries
            // stay.
            var llUnderhangsToRemove = categorizedHangs.llUnderhangsNotValid
                .Where(rwUnderhang =>
                {
                    if (rwUnderhang.hang.Value != null && rwUnderhang.hang.Value.GetType() == typeof(PointDistanceError)
                        && ((PointDistanceError)rwUnderhang.hang.Value).NakedNode != null
                        && ((PointDistanceError)rwUnderhang.hang.Value).NakedNode.OriginalPosition != null
                        && _intersectionHelper.HasValidIntersectionAtNode(rwUnderhang.edge, ((PointDistanceError)rwUnderhang.hang.Value).NakedNode, comparor))
                    {
                        return true;
                    }
                    return false;
                })
                .ToHashSet();

            // Remove the llUnderhangs that should be removed
            var updatedLlUnderhangsNotValid = categorizedHangs.llUnderhangsNotValid.Except(llUnderhangsToRemove).ToList();

            // Check if there were any changes
            if (updatedLlUnderhangsNotValid.Count != categorizedHangs.llUnderhangsNotValid.Count)
            {
                // A new tuple is built only when something was removed; the other three lists are
                // passed through untouched.
                return (categorizedHangs.rwOverhangsValid, categorizedHangs.llUnderhangsValid, categorizedHangs.rwOverhangsNotValid, updatedLlUnderhangsNotValid);
            }

            return categorizedHangs;
        }

        /// <summary>
        /// Rule3: Resolves valid rwOverhangs and not-valid llUnderhangs that share a naked node, then drops
        /// not-valid llUnderhangs whose naked node is already covered by a remaining valid hang.
        /// </summary>
        private void ApplyRule3(
            (List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> rwOverhangsNotValid,
                List<(EdgeWrapperBase edge, OperationResult hang)> llUnderhangsNotValid) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs,
            CustomPoint3dComparer comparor)
        {
            // Create working copies
            var rwOverhangsValid = new List<(EdgeWrapperBase edge, OperationResult hang)>(categorizedHangs.rwOverhangsValid);
            // Copies leave the caller's lists intact. Removals are collected in sets and applied
            // once, after both loops finish.
            var llUnderhangsValid = new List<(EdgeWrapperBase edge, OperationResult hang)>(categorizedHangs.llUnderhangsValid);
            var llUnderhangsNotValid = new List<(EdgeWrapperBase edge, OperationResult hang)>(categorizedHangs.llUnderhangsNotValid);
            var rwOverhangsValidToRemove = new HashSet<(EdgeWrapperBase edge, OperationResult hang)>();
            var llUnderhangsNotValidToRemove = new HashSet<(EdgeWrapperBase edge, OperationResult hang)>();

            foreach (var llUnderHang in llUnderhangsNotValid.Where(x => x.hang.Value != null && x.hang.Value.GetType() == typeof(PointDistanceError)
                && ((PointDistanceError)x.hang.Value).NakedNode != null
                && ((PointDistanceError)x.hang.Value).NakedNode.OriginalPosition != null))
            {
                // The outer loop covers not-valid underhangs with a positioned naked node; each is
                // compared with the valid overhangs whose naked node matches it within tolerance.
                var underhangResult = ((PointDistanceError)llUnderHang.hang.Value);
                var rwNodePoint = underhangResult.NakedNode.OriginalPosition;

                // Find rwOverhangsValid that share the naked node (within tolerance)
                foreach (var rwOverhang in rwOverhangsValid
                    .Where(llOverhang => llOverhang.hang.Value != null && llOverhang.hang.Value.GetType() == typeof(PointDistanceError)
                        && ((PointDistanceError)llOverhang.hang.Value).NakedNode != null
                        && ((PointDistanceError)llOverhang.hang.Value).NakedNode.OriginalPosition != null
                        && comparor.Equals(((PointDistanceError)llOverhang.hang.Value).NakedNode.OriginalPosition, rwNodePoint))
                    .ToList()
                    .Where(x => x.hang.Value != null && x.hang.Value.GetType() == typeof(PointDistanceError)))
                {
                    var overhangResult = ((PointDistanceError)rwOverhang.hang.Value);

                    // Resolution matches Rule0a and Rule1: an intersection at the overhang's node
                    // removes the overhang; otherwise the larger Distance loses and a tie keeps
                    // both. Example: an underhang at 0.4 against an overhang at 0.9 removes the
                    // overhang.
                    if (_intersectionHelper.HasValidIntersectionAtNode(rwOverhang.edge, overhangResult.NakedNode, comparor))
                    {
                        rwOverhangsValidToRemove.Add(rwOverhang);
                        continue;
                    }

                    // Keep the one with the shorter distance
                    var overhangDistance = overhangResult.Distance;
                    var underhangDistance = underhangResult.Distance;

                    if (underhangDistance > overhangDistance)
                    {
                        llUnderhangsNotValidToRemove.Add(llUnderHang);
                    }
                    else if (overhangDistance > underhangDistance)
                    {
                        rwOverhangsValidToRemove.Add(rwOverhang);
                    }
                }
            }

            // Remove the losers from working copies
            rwOverhangsValid = rwOverhangsValid.Except(rwOverhangsValidToRemove).ToList();
            llUnderhangsNotValid = llUnderhangsNotValid.Except(llUnderhangsNotValidToRemove).ToList();

            // Drop not-valid underhangs whose naked node is already covered by a remaining valid hang
            var llHangNodePoints = new List<Point3dWrapper>();
            // Node points of the surviving valid overhangs and of all valid underhangs, which
            // Rule3 does not filter, form the covered set. A not-valid underhang at one of those
            // nodes is dropped below, because a valid hang already sits there.
            llHangNodePoints.AddRange(_helper.GetNakedNodePointsFromHangs(rwOverhangsValid, comparor));
            llHangNodePoints.AddRange(_helper.GetNakedNodePointsFromHangs(llUnderhangsValid, comparor));

            var coveredLlUnderhangsNotValid = llUnderhangsNotValid
                .Where(rwUnderhang =>
                {
                    if (rwUnderhang.hang.Value != null && rwUnderhang.hang.Value.GetType() == typeof(PointDistanceError))
                    {
                        var rwHang = ((PointDistanceError)rwUnderhang.hang.Value);
                        if (rwHang.NakedNode != null && rwHang.NakedNode.OriginalPosition != null)
                        {
                            // Matching is by naked node position under the shared comparer's
                            // tolerance. Hangs that are not exactly a PointDistanceError or have
                            // no positioned node never count as covered and stay.
                            return llHangNodePoints.Any(llPoint => comparor.Equals(llPoint, rwHang.NakedNode.OriginalPosition));
                        }
                    }
                    return false;
                })
                .ToList();

            var remainingLlUnderhangsNotValid = llUnderhangsNotValid.Except(coveredLlUnderhangsNotValid).ToList();

            // Not-valid overhangs are written unfiltered; the other three lists are the filtered
            // working copies.
            _helper.AddHangsToValid(rwOverhangsValid, validHangs);
            _helper.AddHangsToValid(llUnderhangsValid, validHangs);
            _helper.AddHangsToValid(categorizedHangs.rwOverhangsNotValid, validHangs);
            _helper.AddHangsToValid(remainingLlUnderhangsNotValid, validHangs);
        }
    }
}
