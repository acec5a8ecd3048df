using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IExportCadGateway using EVMENIX.Common services.
/// 
/// This adapter bridges the pure IExportCadGateway interface to the existing
/// EVMENIX.Common infrastructure (WindowFocusHelper, Zoom, HandleConversions).
/// The adapter is the ONLY place where ObjectIds are constructed or consumed.
/// </summary>
internal sealed class ExportCadGatewayAdapter : IExportCadGateway
{
    /// <summary>
    /// Focuses the active Civil 3D window using EVMENIX.Common.WindowFocusHelper.
    /// </summary>
    public void FocusActiveCivil3DWindow()
    {
        WindowFocusHelper.FocusAnyC3DWindow();
    }

    /// <summary>
    /// Selects and zooms to FeatureLines (and optionally Surfaces) identified by their handles.
    /// Uses EVMENIX.Common.Zoom.SelectAndZoomHandles via CadCommandGate.
    /// </summary>
    public void SelectAndZoomFeatureLines(
        IReadOnlyList<FeatureLineHandle> featureLines,
        IReadOnlyList<string>? excludeHandles = null,
        IReadOnlyList<CadEntityHandle>? surfaces = null,
        ZonePoint? zoomMin = null,
        ZonePoint? zoomMax = null)
    {
        // Handle strings are compared case-insensitively, so an exclusion written in a different
        // case still matches the handle produced by ObjectId.Handle.ToString().
        var excludedHandles = new HashSet<string>(
            excludeHandles ?? [],
            StringComparer.OrdinalIgnoreCase);

        // Convert to ObjectIds, filter nulls and excluded handles
        var handleStrings = featureLines
            .Select(h => HandleConversions.ToObjectId(h))
            .Concat((surfaces ?? []).Select(s => HandleConversions.ToObjectId(s)))
            .Where(id => !id.IsNull && id.IsValid)
            .Select(id => id.Handle.ToString())
            .Where(handle => !excludedHandles.Contains(handle))
            .ToList();

        // Construct explicit zoom extents if provided
        Extents3d? zoomExtents = null;
        // Explicit extents are used only when both corners are given; a single corner is ignored
        // and zoomExtents stays null.
        if (zoomMin != null && zoomMax != null)
        {
            zoomExtents = new Extents3d(
                new Point3d(zoomMin.X, zoomMin.Y, zoomMin.Z),
                new Point3d(zoomMax.X, zoomMax.Y, zoomMax.Z));
        }

        // Delegate to EVMENIX.Common Zoom with explicit extents
        var editor = CadCommandGate.GetSession(Managers.DocumentManager.ActiveDocument);
        // The editor comes from the command gate for the active document rather than from the
        // document directly.
        Zoom.SelectAndZoomHandles(editor, handleStrings, zoomExtents);
    }

    /// <summary>
    /// Checks if an entity reference is still valid (not erased and belongs to an open database).
    /// </summary>
    public bool IsResident(FeatureLineHandle handle)
    {
        return IsResident(HandleConversions.ToObjectId(handle));
    }

    /// <summary>
    /// Checks if an entity handle still refers to a resident, non-erased entity.
    /// </summary>
    public bool IsResident(CadEntityHandle handle)
    {
        return IsResident(HandleConversions.ToObjectId(handle));
    }

    /// <summary>
    /// All four checks must pass. An id from a closed database or an erased entity reports false,
    /// and so does a null or invalid id.
    /// </summary>
    private static bool IsResident(ObjectId id)
    {
        return !id.IsNull && id.IsValid && !id.IsErased && id.Database is not null;
    }
}
