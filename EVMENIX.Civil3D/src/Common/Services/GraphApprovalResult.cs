/*
 * Two outcomes of a graph approval: approved or cancelled.
 */
namespace EVMENIX.Civil3D.Common.Services
{
    public enum GraphApprovalResult
    {
        Approved,
        Cancelled
    }
}
