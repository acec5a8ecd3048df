using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Commands
{
    public interface IExportCadGateway
    {
        void FocusActiveCivil3DWindow();
        /// <summary>
        /// Nullable parameters are optional: exclusions, surfaces and zoom bounds can each be left
        /// out.
        /// </summary>
        void SelectAndZoomFeatureLines(
            IReadOnlyList<FeatureLineHandle> featureLines,
            IReadOnlyList<string>? excludeHandles = null,
            IReadOnlyList<CadEntityHandle>? surfaces = null,
            ZonePoint? zoomMin = null,
            ZonePoint? zoomMax = null);

        /// <summary>
        /// AutoCAD-alive check for a FeatureLine handle. Returns true iff AutoCAD still
        /// recognizes the handle as a live, non-erased database object.
        /// </summary>
        bool IsResident(FeatureLineHandle handle);

        /// <summary>
        /// AutoCAD-alive check for a surface handle. Sibling of the FeatureLineHandle
        /// overload. Returns true iff AutoCAD still recognizes the handle as a live,
        /// non-erased database object.
        /// </summary>
        bool IsResident(CadEntityHandle handle);
    }
}
