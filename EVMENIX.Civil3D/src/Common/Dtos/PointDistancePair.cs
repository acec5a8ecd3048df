/*
 * Pairs a graph node with a distance. Point reads the node's OriginalPosition and is null when
 * Node is null.
 */
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class PointDistancePair
    {
        public NodeWrapper Node;
        public double Distance;

        public PointDistancePair(NodeWrapper node, double distance)
        {
            Node = node;
            Distance = distance;
        }

        public Point3dWrapper Point => Node?.OriginalPosition;

    }
}
