using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// A single pre-file check rule. Implementations live one per file under
    /// EVMENIX.CommonServices/Core/PreFileCheck/Rules/ and are registered with the engine.
    /// They must be read-only: a check run never mutates drawing state.
    /// </summary>
    public interface IPreFileCheckRule
    {
        /// <summary>
        /// Stable identifier recorded on defects and on the acknowledgement marker
        /// (e.g. "DuplicateOrOverlappingObjects"). Never localized.
        /// </summary>
        string RuleId { get; }

        /// <summary>
        /// A Hard defect blocks the gate; a Warning defect does not.
        /// </summary>
        PreFileCheckSeverity Severity { get; }

        /// <summary>
        /// Examines the snapshot and returns any defects found. An empty enumerable (or null)
        /// means the rule passes.
        /// </summary>
        IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context);
    }
}
