using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Core.FileCheck.Rules;
using EVMENIX.Civil3D.Common.Managers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// The set of file-check rules the runner evaluates, in order. A static
    /// registry (not reflection-built) keeps the exact rule inventory discoverable
    /// by reading this one array.
    /// </summary>
    public static class FileCheckRuleRegistry
    {
        /// <summary>
        /// Order matters: the runner evaluates rules in this order and defects are listed in rule
        /// order. ClosedBoundaryRule appears twice, once per boundary layer, so each layer is
        /// reported on its own.
        /// </summary>
        private static readonly IFileCheckRule[] _rules =
        {
            new NakedNodeRule(),
            new RoadSpineRule(),
            new ClosedBoundaryRule(LayerManager.LIMIT_OF_GRADE_JSON_NAME),
            new ClosedBoundaryRule(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME),
            new OverlapRule()
        };

        /// <summary>All registered file-check rules, in evaluation order.</summary>
        public static IReadOnlyList<IFileCheckRule> Rules => _rules;
    }
}
