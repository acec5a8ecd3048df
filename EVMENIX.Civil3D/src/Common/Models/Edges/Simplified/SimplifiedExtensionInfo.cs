using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Models.Edges.Simplified
{
    /// <summary>
    /// Extension found for an edge end, as written to the drawing's JSON file: the live edges and
    /// nodes of <see cref="ExtensionInfo"/> are kept as handles and positions.
    /// </summary>
    public class SimplifiedExtensionInfo
    {
        /// <summary>
        /// Handle of the edge that is extended.
        /// </summary>
        public string EdgeHandle { get; set; }

        public ActionResultType ExtensionResultType { get; set; }

        /// <summary>
        /// Position of the closest intersection the edge is extended to.
        /// </summary>
        public Point3dWrapper ClosestIntersection { get; set; }

        public double ClosestDistance { get; set; }

        /// <summary>
        /// Handle of the edge at the closest intersection.
        /// </summary>
        public string ClosestIntersectionHandle { get; set; }

        public bool IsNaked { get; set; }
        public bool IsValid { get; set; }
        public string ElevationName { get; set; }
        public IntersectionPointType PointType { get; set; }
        public double AverageExtension { get; set; }

        /// <summary>
        /// Copies the extension's values; null for a null extension.
        /// </summary>
        public static SimplifiedExtensionInfo FromExtensionInfo(ExtensionInfo extensionInfo)
        {
            if (extensionInfo == null)
            {
                return null;
            }

            // The intersection edge's own id is preferred; the stored id is used without one.
            var closestIntersectionId = extensionInfo.ClosestIntersectionEdgeWrapper?.ObjectId ?? extensionInfo.ClosestIntersectionObjectId;

            return new SimplifiedExtensionInfo
            {
                EdgeHandle = extensionInfo.EdgeWrapperBase?.ObjectId.Handle.ToString(),
                ExtensionResultType = extensionInfo.ExtensionResultType,
                ClosestIntersection = extensionInfo.ClosestIntersection?.OriginalPosition,
                ClosestDistance = extensionInfo.ClosestDistance,
                ClosestIntersectionHandle = closestIntersectionId.IsNull ? null : closestIntersectionId.Handle.ToString(),
                IsNaked = extensionInfo.IsNaked,
                IsValid = extensionInfo.IsValid,
                ElevationName = extensionInfo.ElevationName,
                PointType = extensionInfo.PointType,
                AverageExtension = extensionInfo.AverageExtension
            };
        }
    }
}
