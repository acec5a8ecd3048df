/*
 * Describes one grading issue record for COM callers: the line or lines it concerns, its issue and
 * flag identity, whether it is resolved, and the result of the command run on it.
 */
using System.Runtime.InteropServices;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Contracts
{
    /// <summary>
    /// A fixed GUID gives this COM interface a stable identity, and changing it breaks COM clients
    /// built against it.
    /// </summary>
    [Guid("C35FFF44-D26F-4CE8-B9D0-88B3355A6536")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IGradingElementPreparationStatus
    {
        string LineId { get; set; }
        string LotLineIssueType { get; set; }
        string IssueId { get; set; }
        string Description { get; set; }
        string Content { get; set; }
        bool Resolved { get; set; }
        string FlagId { get; set; }
        string OtherLineId { get; set; }
        string CommandStatus { get; set; }
        bool CommandSuccess { get; set; }
        string CommandErrorMessage { get; set; }
        double Distance { get; set; }
        /// <summary>
        /// Nullable, so a record can carry no grading error type.
        /// </summary>
        GradingErrorType? GradingErrorType { get; set; }
    }
}
