/*
 * Fills the Roads entry of a SurfaceElements projection with one surface chosen from a list of
 * selected surface handles or names, unless a surface with a non-null id is already there. Each
 * entry is resolved through PropertyLineSurfaceResolver, first to a handle and then to a
 * SurfaceWrapper within this method's transaction. The first entry that yields a wrapper replaces
 * the whole Roads list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Fills the Roads projection surface from the selected surface handles
    /// when no road surface has been set yet.
    /// </summary>
    internal static class RoadSurfaceProjectionHelper
    {
        public static void PopulateRoadsFromSelectedSurfaceHandles(
            SurfaceElements projectionElements,
            IReadOnlyList<string> selectedSurfaceHandleIds)
        {
            if (projectionElements == null
                || selectedSurfaceHandleIds == null
                || selectedSurfaceHandleIds.Count == 0)
                return;

            // Any existing wrapper with a non-null ObjectId counts as already set, so the method
            // returns before opening a transaction.
            if (projectionElements.Roads.Item1?.OfType<SurfaceWrapper>()
                .Any(s => s != null && !s.ObjectId.IsNull) == true)
                return;

            using var tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument,
                "PopulateRoadsFromSelectedSurfaceHandles");
            var tr = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
            if (tr == null)
            {
                tc.Complete();
                return;
            }

            foreach (var surfaceId in selectedSurfaceHandleIds
                         .Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                // An entry that ResolveHandleId cannot resolve is tried as its trimmed text, and
                // entries that lead to no TIN are skipped. With ["Bad", "Road A"] and only "Road
                // A" a TIN, Road A's wrapper is used.
                if (PropertyLineSurfaceResolver.ResolveByHandleId(
                        PropertyLineSurfaceResolver.ResolveHandleId(surfaceId) ?? surfaceId.Trim(),
                        tr) is { ObjectId.IsNull: false } surfaceWrapper)
                {
                    if (projectionElements.Roads.Item1 == null)
                        projectionElements.Roads.Item1 = new List<GeometryWrapperBase>();

                    // The list is cleared first, so Roads holds exactly the chosen surface and
                    // drops any entries that failed the earlier check.
                    projectionElements.Roads.Item1.Clear();
                    projectionElements.Roads.Item1.Add(surfaceWrapper);
                    tc.Complete();
                    return;
                }
            }

            tc.Complete();
        }
    }
}
