using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// One File Check rule. Detection returns the defects found in the given context.
    /// </summary>
    public interface IFileCheckRule
    {
        string RuleId { get; }
        FileCheckSeverity Severity { get; }

        /// <summary>
        /// Returns the defects found; NakedNodeRule returns an empty list, not null, when it cannot
        /// run.
        /// </summary>
        IEnumerable<FileCheckDefect> Detect(FileCheckContext context);
    }
}
