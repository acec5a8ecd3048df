/*
 * Describes the lot-line payload for COM callers: issue and success lists, title and button text,
 * autofix progress fields, a message sequence number and report metadata.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Dtos;

namespace EVMENIX.Civil3D.Contracts
{
    [Guid("9BA43EA8-E523-47CA-809B-31D7A8443D53")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILotLinesType
    {
        /// <summary>
        /// Both lists use the concrete classes, not the COM interfaces declared for them.
        /// </summary>
        List<GradingElementPreparationStatus> Issues { get; set; }
        List<LotLineSuccessfulOperation> SuccessfulOperations { get; set; }
        string ButtonLabel { get; set; }
        string Title { get; set; }
        bool AutofixBusy { get; set; }
        string AutofixPhase { get; set; }
        string AutofixIssueId { get; set; }
        string NextIssueId { get; set; }
        long HostMessageSequence { get; set; }
        string ReportProcessType { get; set; }
        /// <summary>
        /// Holds the report time as a string, not a DateTime.
        /// </summary>
        string ReportCreatedAtUtc { get; set; }
    }
}
