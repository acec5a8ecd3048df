/*
 * Reports whether an edge ends on a boundary: for one endpoint index it checks the matching entry
 * in four boundary extension lists, returning true once any entry is valid, naked and within the
 * global point tolerance.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Extensions;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Static utility methods related to LotLineBoundaryExtensionInfo.
    /// </summary>
    internal static class LotLineBoundaryExtensionHelper
    {
        /// <summary>
        /// Returns true if the edge has a naked valid boundary extension at the specified start or end index.
        /// </summary>
        internal static bool HasBoundaryIntersectionAtEndpoint(EdgeWrapperBase edge, int endpointIndex)
        {
            if (edge == null)
            {
                return false;
            }

            // The || chain stops at the first list that matches.
            double tol = DocumentManager.GlobalEqualPointTolerance;
            return IsValidBoundaryExtensionAtEndpoint(edge.PropertyLineExtensionInfo, endpointIndex, tol)
                || IsValidBoundaryExtensionAtEndpoint(edge.PondTopOfBankExtensionInfo, endpointIndex, tol)
                || IsValidBoundaryExtensionAtEndpoint(edge.LimitOfGradeExtensionInfo, endpointIndex, tol)
                || IsValidBoundaryExtensionAtEndpoint(edge.LimitOfExclusionExtensionInfo, endpointIndex, tol);
        }

        private static bool IsValidBoundaryExtensionAtEndpoint(
            List<ExtensionInfo>? extensionInfos,
            int endpointIndex,
            double tolerance)
        {
            // The index is used as a list position, so a null or too-short list counts as no
            // extension instead of throwing.
            if (extensionInfos == null || extensionInfos.Count <= endpointIndex)
            {
                return false;
            }

            ExtensionInfo extensionInfo = extensionInfos[endpointIndex];
            // E.g. with tolerance 0.001, a valid naked entry at distance 0.0005 counts; one at
            // 0.002 does not.
            return extensionInfo.IsValid
                && extensionInfo.IsNaked
                && extensionInfo.ClosestDistance <= tolerance;
        }
    }
}
