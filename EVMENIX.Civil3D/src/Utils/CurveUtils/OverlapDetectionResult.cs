using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;
using EVMENIX.Civil3D.Common.Types;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Result of overlap detection between two curves.
    /// Contains information about the overlap polyline and its composition.
    /// </summary>
    public class OverlapDetectionResult
    {
        /// <summary>
        /// The polyline representing the overlap area between the curves.
        /// </summary>
        public Polyline OverlapPolyline { get; set; }

        /// <summary>
        /// Standard error type for the overlap (for compatibility with existing systems).
        /// </summary>
        public OverlapErrorType OverlapType { get; set; }

        /// <summary>
        /// Composition type based on the geometries involved in the overlap.
        /// Presentation sophistication based on available geometry data.
        /// </summary>
        public OverlapGeometryType GeometryType { get; set; }

        /// <summary>
        /// The geometry type defaults to Unknown when the caller gives no composition.
        /// </summary>
        public OverlapDetectionResult(Polyline polyline, OverlapErrorType type)
        {
            OverlapPolyline = polyline;
            OverlapType = type;
            GeometryType = OverlapGeometryType.Unknown;
        }

        /// <summary>
        /// Use this form when the geometry composition of the overlap is known, so it can be
        /// presented in more detail.
        /// </summary>
        public OverlapDetectionResult(Polyline polyline, OverlapErrorType type, OverlapGeometryType geometryType)
        {
            OverlapPolyline = polyline;
            OverlapType = type;
            GeometryType = geometryType;
        }
    }
}
