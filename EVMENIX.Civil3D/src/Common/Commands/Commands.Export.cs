using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Outcome classification for the full export pipeline.
    /// </summary>
    public enum ExportStatus
    {
        /// <summary>Drawing + payload export completed; all validation (if any) passed.</summary>
        Succeeded = 0,
        /// <summary>Drawing + payload export ran to completion, but post-export validation failed.</summary>
        ValidationFailed = 1,
        /// <summary>Host-level exception — the pipeline did not reach a validation phase.</summary>
        Failed = 2
    }
}
