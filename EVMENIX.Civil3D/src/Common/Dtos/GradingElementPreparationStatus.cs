/*
 * Holds one grading preparation issue, linking a line to an issue and another line, plus the
 * status of the command run for it. It is exposed to COM through IGradingElementPreparationStatus
 * and contains no logic.
 */
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Contracts;

using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.Dtos
{
    [Guid("DF83FE9C-BD3A-473F-9AF9-45C8A2F37990")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GradingElementPreparationStatus : IGradingElementPreparationStatus
    {
        public string LineId { get; set; }
        public string LotLineIssueType { get; set; }
        public string IssueId { get; set; }
        public string Description { get; set; }
        public string Content { get; set; }
        public bool Resolved { get; set; }
        public string FlagId { get; set; }
        public string OtherLineId { get; set; }
        /// <summary>
        /// Until a caller sets them, the command fields read "None", false and null.
        /// </summary>
        public string CommandStatus { get; set; } = "None";
        public bool CommandSuccess { get; set; } = false;
        public string CommandErrorMessage { get; set; }
        public double Distance { get; set; }

        /// <summary>
        /// Null means no grading error type has been assigned.
        /// </summary>
        public GradingErrorType? GradingErrorType { get; set; }
    }
}
