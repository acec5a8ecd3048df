/*
 * Rewrites curve ids so that trim and extend edits act on editable curves in the host drawing's
 * current space, and can then run that edit. Both public entry points open a TransactionContext on
 * the active document and pass its top transaction to PromoteCurvesInTransaction. That method
 * replaces entries of the caller's list in place with promoted twins. RunPromoteAndTrimExtend then
 * hands the first two ids, possibly replaced, to HangingIssueResolver, choosing shorten or extend
 * from the issue description. Promoting a curve requires finding its owning grading edge, by
 * ObjectId or by handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Resolvers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Promotes host-space curves and runs hanging-issue trim/extend.
    /// </summary>
    public static class HangingIssueAutofixService
    {
        /// <summary>
        /// Ensures both curves are writable host-space entities before trim/extend.
        /// </summary>
        public static void PromoteTrimExtendCurvesToHostSpace(
            List<ObjectId> curveIds,
            IEnumerable<EdgeWrapperBase> gradingEdges)
        {
            // A null or empty list is a no-op. The list is changed in place, so callers read
            // promoted ids back from it after the call.
            if (curveIds == null || curveIds.Count == 0)
                return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc?.Database == null)
                return;

            // The edges are materialised once, so the per-curve owner lookup can scan them
            // repeatedly without re-enumerating the source.
            var edgeList = gradingEdges != null ? gradingEdges.ToList() : null;
            using var tc = TransactionContext.StartTransaction(doc, "HangingIssueAutofix.PromoteCurves");
            // Promotion needs the transaction the context opened. If none is active, the context
            // is completed with nothing done.
            var tr = doc.Database.TransactionManager?.TopTransaction;
            if (tr == null)
            {
                tc.Complete();
                return;
            }

            PromoteCurvesInTransaction(tr, doc, curveIds, edgeList);
            tc.Complete();
        }

        /// <summary>
        /// Promotes XRef curves to host CurrentSpace and runs primitive mutation in one transaction.
        /// Aborts the transaction when trim or extend does not report success.
        /// </summary>
        public static HangingIssueResolver.TrimExtendResult RunPromoteAndTrimExtend(
            List<ObjectId> curveIds,
            IEnumerable<EdgeWrapperBase> gradingEdges,
            EdgeWrapperBase associatedEdge,
            Point3d? hangNodeReferenceWcs,
            string issueDescriptionLower)
        {
            // Fewer than two ids returns an error result without opening a transaction, because
            // the trim or extend always uses the ids at index 0 and 1.
            if (curveIds == null || curveIds.Count < 2)
            {
                return new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "At least two curve ObjectIds are required for hanging-issue autofix."
                };
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc?.Database == null)
            {
                return new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "No active document is available for hanging-issue autofix."
                };
            }

            var edgeList = gradingEdges != null ? gradingEdges.ToList() : null;
            // A null description becomes empty, which falls through to the default shortening
            // branch.
            var desc = issueDescriptionLower ?? string.Empty;

            using var tc = TransactionContext.StartTransaction(doc, "HangingIssueAutofix.PromoteAndTrim");
            try
            {
                var tr = doc.Database.TransactionManager?.TopTransaction;
                // curveIds[0] and curveIds[1] are read after this call, so the resolver sees the
                // promoted host-space ids rather than the originals. A null transaction makes
                // promotion a no-op, and the trim or extend still runs.
                PromoteCurvesInTransaction(tr, doc, curveIds, edgeList);

                HangingIssueResolver.TrimExtendResult fixResult;
                // The substring tests run in order. Text containing "overhang" shortens, text
                // containing only "underhang" extends, and any other text also shortens. Matching
                // is case-sensitive, so callers are expected to pass the description already
                // lowercased.
                if (desc.Contains("overhang"))
                {
                    fixResult = HangingIssueResolver.ShortenCurveAtIntersection(
                        curveIds[0],
                        curveIds[1],
                        associatedEdge,
                        hangNodeReferenceWcs);
                }
                else if (desc.Contains("underhang"))
                {
                    fixResult = HangingIssueResolver.ExtendCurveToIntersection(
                        curveIds[0],
                        curveIds[1],
                        associatedEdge,
                        hangNodeReferenceWcs);
                }
                else
                {
                    fixResult = HangingIssueResolver.ShortenCurveAtIntersection(
                        curveIds[0],
                        curveIds[1],
                        associatedEdge,
                        hangNodeReferenceWcs);
                }

                // A result that is null, unsuccessful or not PromptStatus.OK aborts the context,
                // so the promotions and any partial edits are not kept.
                if (fixResult == null || !fixResult.Success || fixResult.Status != PromptStatus.OK)
                    tc.Abort();

                tc.Complete();
                // A null resolver result is replaced with an error result, so callers never
                // receive null.
                return fixResult ?? new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Trim/extend operation did not return a result."
                };
            }
            catch
            {
                // Aborting before rethrowing drops the promotions made in this transaction, and
                // the original exception reaches the caller unchanged.
                tc.Abort();
                throw;
            }
        }

        /// <summary>
        /// Walks curveIds by index and rewrites promoted entries in place. A curve is considered
        /// only when its id is valid and non-null and an owner edge is found. It must also come
        /// from a block insert, sit inside an XRef definition, or lie outside the host's current
        /// space. Curves already in current space that come from no block or XRef are left
        /// unchanged.
        /// </summary>
        internal static void PromoteCurvesInTransaction(
            Transaction trForPromote,
            Document doc,
            List<ObjectId> curveIds,
            List<EdgeWrapperBase> edgeList)
        {
            if (trForPromote == null || curveIds == null || curveIds.Count == 0)
                return;

            // Maps each original id to its promoted id, so a curve listed twice is promoted once
            // and both list entries receive the same twin.
            var promotedById = new Dictionary<ObjectId, ObjectId>();
            for (var i = 0; i < curveIds.Count; i++)
            {
                var curveId = curveIds[i];
                if (!curveId.IsValid || curveId.IsNull)
                    continue;

                if (promotedById.TryGetValue(curveId, out var alreadyPromoted))
                {
                    curveIds[i] = alreadyPromoted;
                    continue;
                }

                var ownerEdge = FindOwnerEdgeForCurve(curveId, edgeList);
                if (ownerEdge == null)
                    continue;

                var inXref = BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(
                    curveId,
                    doc.Database);
                var inHostCurrentSpace = BlockExtractReviewGeometryHelper.IsCurveInHostCurrentSpace(
                    trForPromote,
                    doc.Database,
                    curveId);
                if (!(ownerEdge.IsGeometryFromBlockInsert || inXref || !inHostCurrentSpace))
                    continue;

                var candidateId = curveId;
                // candidateId is passed by ref. When the helper returns false, the list entry
                // keeps the original id.
                if (!BlockExtractReviewGeometryHelper.TryEnsureEditableCurrentSpaceCurve(
                        trForPromote,
                        doc.Database,
                        ownerEdge,
                        ref candidateId,
                        out _))
                {
                    continue;
                }

                if (inXref && candidateId == curveId)
                {
                    // Mutating the XRef definition requires editable host-space twin;
                    // leave arg unchanged if promote did not produce one.
                    continue;
                }

                promotedById[curveId] = candidateId;
                curveIds[i] = candidateId;
            }
        }

        /// <summary>
        /// Returns the first edge whose ObjectId matches exactly. Failing that, it returns the
        /// first edge whose DTO handle matches the curve's handle string through
        /// DtoHandleMatchesEdge. A null or empty edge list yields null, which means the curve is
        /// not promoted.
        /// </summary>
        private static EdgeWrapperBase FindOwnerEdgeForCurve(ObjectId curveId, List<EdgeWrapperBase> edgeList)
        {
            if (edgeList == null || edgeList.Count == 0)
                return null;

            var exact = edgeList.FirstOrDefault(e => e.ObjectId == curveId);
            if (exact != null)
                return exact;

            var handleString = curveId.Handle.ToString();
            return edgeList.FirstOrDefault(e =>
                EdgeWrapperBase.DtoHandleMatchesEdge(handleString, e));
        }
    }
}
