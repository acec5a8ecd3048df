using System.Collections.Generic;
using System.Runtime.InteropServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Contracts;

namespace EVMENIX.Civil3D.Dtos
{
    /// <summary>
    /// Full snapshot of the lot line review sent to the web view: the open issues, the resolved
    /// ones, the labels of the page and the state of the automatic repair.
    /// </summary>
    [Guid("2DAA07A8-A08A-4FDD-87CA-030C19CC8722")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LotLinesType : ILotLinesType
    {
        public List<GradingElementPreparationStatus> Issues { get; set; } = new List<GradingElementPreparationStatus>();
        public List<LotLineSuccessfulOperation> SuccessfulOperations { get; set; } = new List<LotLineSuccessfulOperation>();
        public string ButtonLabel { get; set; }
        public string Title { get; set; }
        public bool AutofixBusy { get; set; }
        public string AutofixPhase { get; set; }
        public string AutofixIssueId { get; set; }
        public string NextIssueId { get; set; }
        public long HostMessageSequence { get; set; }
        public string ReportProcessType { get; set; }
        public string ReportCreatedAtUtc { get; set; }
    }
}
