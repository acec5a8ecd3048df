using EVMENIX.Civil3D.Common.Wrappers;

using System;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// EventArgs for EdgeWrapper events with additional edge information
    /// </summary>
    public class EdgeEventArgs : EventArgs
    {
        /// <summary>
        /// The EdgeWrapper that triggered the event
        /// </summary>
        public EdgeWrapperBase Edge { get; set; }

        /// <summary>
        /// The original StartPoint (before modification)
        /// </summary>
        public Point3dWrapper? OriginalStartPoint { get; set; }

        /// <summary>
        /// The original EndPoint (before modification)
        /// </summary>
        public Point3dWrapper? OriginalEndPoint { get; set; }
    }

    /// <summary>
    /// EventArgs for when an edge is modified (has reference object or is naked)
    /// </summary>
    public class EdgeModifiedEventArgs : EdgeEventArgs
    {
        /// <summary>
        /// The type of modification applied
        /// </summary>
        public string ModificationType { get; set; }

        /// <summary>
        /// New StartPoint after modification (same as original if no change)
        /// </summary>
        public Point3dWrapper NewStartPoint { get; set; }

        /// <summary>
        /// New EndPoint after modification (same as original if no change)
        /// </summary>
        public Point3dWrapper NewEndPoint { get; set; }

        /// <summary>
        /// Original FeatureLine StartPoint (if FeatureLine was modified)
        /// </summary>
        public Point3dWrapper? FeatureLineOriginalStartPoint { get; set; }

        /// <summary>
        /// Original FeatureLine EndPoint (if FeatureLine was modified)
        /// </summary>
        public Point3dWrapper? FeatureLineOriginalEndPoint { get; set; }

        /// <summary>
        /// New FeatureLine StartPoint (if FeatureLine was modified)
        /// </summary>
        public Point3dWrapper? FeatureLineNewStartPoint { get; set; }

        /// <summary>
        /// New FeatureLine EndPoint (if FeatureLine was modified)
        /// </summary>
        public Point3dWrapper? FeatureLineNewEndPoint { get; set; }

        /// <summary>
        /// Get a formatted string showing coordinate changes
        /// </summary>
        public string GetCoordinateChangeInfo()
        {
            // Lines are joined with "\n" and every coordinate uses two decimals, e.g. 12.345
            // prints as 12.35.
            var info = "Coordinates:";

            // If only the original point is known, it is printed without an arrow.
            if (OriginalStartPoint != null && NewStartPoint != null)
            {
                info += $"\nStart: ({OriginalStartPoint.X:F2},{OriginalStartPoint.Y:F2},{OriginalStartPoint.Z:F2}) → ({NewStartPoint.X:F2},{NewStartPoint.Y:F2},{NewStartPoint.Z:F2})";
            }
            else if (OriginalStartPoint != null)
            {
                info += $"\nStart: ({OriginalStartPoint.X:F2},{OriginalStartPoint.Y:F2},{OriginalStartPoint.Z:F2})";
            }

            // If OriginalEndPoint is null, no End line is written, even when NewEndPoint is set.
            if (OriginalEndPoint != null && NewEndPoint != null)
            {
                info += $"\nEnd: ({OriginalEndPoint.X:F2},{OriginalEndPoint.Y:F2},{OriginalEndPoint.Z:F2}) → ({NewEndPoint.X:F2},{NewEndPoint.Y:F2},{NewEndPoint.Z:F2})";
            }
            else if (OriginalEndPoint != null)
            {
                info += $"\nEnd: ({OriginalEndPoint.X:F2},{OriginalEndPoint.Y:F2},{OriginalEndPoint.Z:F2})";
            }

            return info;
        }
    }
}
