using System.Collections.Concurrent;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Extensions;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using Microsoft.Win32;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Helper class to store information about the extension of edges in a polyline.
    /// </summary>
    public class ExtensionInfo
    {
        /// <summary>
        /// This flag is written by ToggleIsValid but never read in this class. It does not affect
        /// IsValid.
        /// </summary>
        private bool _canProcess = true;

        public EdgeWrapperBase EdgeWrapperBase { get; set; }
        public ActionResultType ExtensionResultType;
        public NodeWrapper ClosestIntersection { get; set; }
        public double ClosestDistance { get; set; }
        public EdgeWrapperBase ClosestIntersectionEdgeWrapper { get; set; }
        public ObjectId ClosestIntersectionObjectId { get; set; }
        public bool IsNaked { get; set; } = false;
        public bool IsValid { get; set; }
        public string ElevationName { get; internal set; }
        // Polyline - Indicates whether the vertex is smooth or as polyline arc.
        public IntersectionPointType PointType { get; set; }

        /// <summary>
        /// Calculated from closest distanace, projected point and this point
        /// </summary>
        public double AverageExtension { get; set; }

        /// <summary>
        /// Your call needs to check for validity of extensions, etc.
        /// </summary>
        internal void ToggleIsValid(ActionResultType validity)
        {
            // Every value other than Invalid, including None, is recorded as Valid.
            if (validity == ActionResultType.Invalid)
            {
                ExtensionResultType = ActionResultType.Invalid;
                _canProcess = false;
                return;
            }
            ExtensionResultType = ActionResultType.Valid;
            _canProcess = true;
        }
    }
}
