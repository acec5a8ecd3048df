/*
 * Graph handler that exposes a node-to-edges adjacency map and a list of geometry wrappers
 * alongside it.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IComputeNodeAdjacencyHandler : INodeAdjacencyHandler
    {
        Dictionary<NodeWrapper, List<EdgeWrapperBase>> AdjacencyNodesDict { get; }

        List<GeometryWrapperBase> GeometryBaseList { get; }
    }
}
