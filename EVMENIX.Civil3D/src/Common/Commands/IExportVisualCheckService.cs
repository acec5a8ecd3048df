/*
 * Contract for a two-step visual check around one export, keyed by export name: capture before,
 * then verify after with the main surface handle and whether it is expected.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Service for visual surface checking utilities
    /// </summary>
    public interface IExportVisualCheckService
    {
        void CaptureBeforeExport(string exportName, BlockLots blockLots);
        void VerifyAfterExport(
            string exportName,
            BlockLots blockLots,
            CadEntityHandle mainSurfaceId,
            bool expectMainSurface);
    }
}
