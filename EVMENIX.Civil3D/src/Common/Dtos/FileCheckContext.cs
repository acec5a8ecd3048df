using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Read-only input to every file-check rule after the built-graph pass.
    /// Concrete tolerance/source mapping should be resolved from the shared graph
    /// and collection policy rather than rule-local magic numbers.
    /// </summary>
    public sealed class FileCheckContext
    {
        /// <summary>Built noded-graph result (nodes, edges, nakeds, deadEndLines).</summary>
        public GraphWrapper Graph { get; set; }

        /// <summary>
        /// The same line-like subset of <see cref="Elements"/>'s geometry that was
        /// noded into <see cref="Graph"/>. Populates
        /// <c>SpineNetworkBuilder.Build</c>'s <c>subEdges</c> parameter without
        /// re-walking the block-lot collections a third time.
        /// </summary>
        public IReadOnlyList<GeometryWrapperBase> SubEdges { get; set; }

        /// <summary>All collected line-like layer wrappers.</summary>
        public BlockLotElements Elements { get; set; }

        /// <summary>
        /// The subset of <see cref="Graph"/>'s nodes that straddle a feature-line
        /// STARTING/ENDING boundary — the shared filter the 3D endpoint-straddle
        /// repair consumes (lock #41), factored so both consumers read one source.
        /// </summary>
        public IReadOnlyList<NodeWrapper> OpenEndNodes { get; set; }

        /// <summary>Match tolerance used for shared-node bucketing (FILECHECK-001 lock #42).</summary>
        public double Tolerance { get; set; }
    }
}
