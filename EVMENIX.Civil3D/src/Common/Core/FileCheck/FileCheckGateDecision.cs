/*
 * Defines a contract for view models exposing a get-only FileCheckGateDecision.
 */
namespace EVMENIX.Civil3D.Common.Core.FileCheck
{
    public interface IFileCheckHoldUpViewModel
    {
        FileCheckGateDecision FileCheckDecision { get; }
    }
}
