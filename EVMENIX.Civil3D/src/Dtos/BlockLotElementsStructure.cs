using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace Dtos
{
    /// <summary>
    /// One layer group of a site (lot lines, right of way, curbs...): its wrapped geometry
    /// (Item1) and the drawing layers it was recognised on (Item2). A value type, so a changed
    /// copy must be assigned back to its holder.
    /// </summary>
    public struct BlockLotElementsStructure
    {
        /// <summary>
        /// The wrapped geometry of the group.
        /// </summary>
        public List<GeometryWrapperBase> Item1;

        /// <summary>
        /// The drawing layer name(s) of the group, and whether any geometry was found on them.
        /// </summary>
        public (string Name, ObjectDetectionType Detection) Item2;

        /// <summary>
        /// True when the group holds no geometry list.
        /// </summary>
        public bool IsNull => Item1 == null;

        /// <summary>
        /// A group holding the given geometry, recognised on the given layer name(s).
        /// </summary>
        public BlockLotElementsStructure(List<GeometryWrapperBase> geometry, string layerName)
        {
            Item1 = geometry;
            Item2 = (layerName, geometry != null && geometry.Count > 0
                ? ObjectDetectionType.Detected
                : ObjectDetectionType.None);
        }

        /// <summary>
        /// Replaces the geometry of the group; the layer recognition is kept.
        /// </summary>
        public void SetGeometry(List<GeometryWrapperBase> geometry)
        {
            Item1 = geometry;
        }
    }
}
