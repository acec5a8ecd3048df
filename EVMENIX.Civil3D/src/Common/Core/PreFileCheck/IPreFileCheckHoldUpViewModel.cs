using EVMENIX.Civil3D.Common.Core.PreFileCheck;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Read-only contract the pre-file-check hold-up prompt relies on. Lets the UI layer
    /// (EVMENIX.Civil3D.ViewModels) and the gating forwarder (EVMENIX.Civil3D.Common) evolve against a
    /// shared interface.
    /// </summary>
    public interface IPreFileCheckHoldUpViewModel
    {
        /// <summary>The gate decision this prompt was built from, for bug reports.</summary>
        PreFileCheckGateDecision PreFileCheckDecision { get; }
    }
}
