namespace EVMENIX.Civil3D.Common.Core.FileCheck
{
    public enum FileCheckGateStatus
    {
        Allowed,
        NeverRun,
        Stale,
        Blocked,
        ScopeExpanded,
        Indeterminate,
    }

    /// <summary>
    /// Commands that a file check decision can hold back.
    /// </summary>
    public enum GatedCommand
    {
        LineWork2D,
        LineWork3D,
        Grading,
    }

    public interface IFileCheckHoldUpViewModel
    {
        FileCheckGateDecision FileCheckDecision { get; }
    }
}
