/*
 * Graph handler that takes an adjacency map as input and exposes a separate filtered map of nodes
 * to edges.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IFilterNodesHandler : INodeAdjacencyHandler
    {
        Dictionary<NodeWrapper, List<EdgeWrapperBase>> AdjacencyNodesDict { get; set; }

        Dictionary<NodeWrapper, List<EdgeWrapperBase>> FilteredNodesDict { get; }
    }
}
