using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The drawing's saved grading JSON as the lot and zone grading page reads it: the metadata
    /// (content hash and units) and the lot/block elements grouped by category.
    /// </summary>
    public class LotBlockGradingData : GradingData
    {
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();

        public GradingBlockLots? LotBlockElements { get; set; }
    }
}
