using EVMENIX.Civil3D.Contracts;

using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Dtos
{
    /// <summary>
    /// A resolved lot line issue as the review page lists it among the successful operations:
    /// the line and flag it was raised on, its issue number and description.
    /// </summary>
    [Guid("7A5FECD0-1AB4-490E-AC8F-71F9C7776AF5")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LotLineSuccessfulOperation : ILotLineSuccessfulOperation
    {
        public string LineId { get; set; }
        public string FlagId { get; set; }
        public string Description { get; set; }
        public bool Resolved { get; set; }
        public string IssueId { get; set; }
    }
}
