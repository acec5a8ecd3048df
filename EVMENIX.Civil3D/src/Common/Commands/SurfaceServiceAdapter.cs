/*
 * Builds a surface for one export from feature lines and block lots under a site, passing a fixed
 * set of style names. It returns the new surface as an entity handle.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands;

internal sealed class SurfaceServiceAdapter : ISurfaceService
{
    public CadEntityHandle CreateSurfaceAndApplyLabels(
        string exportName,
        IReadOnlyList<FeatureLineHandle> featureLines,
        BlockLots blockLots,
        SiteHandle siteId,
        IReadOnlyList<CadEntityHandle>? selectedSurfaceObjectIds = null)
    {
        var siteObjectId = HandleConversions.ToObjectId(siteId);
        // Feature lines pass through as handles, while the site and the optional road surfaces are
        // converted to ObjectIds. A null surface selection becomes an empty list.
        var resultObjectId = SurfaceManager.CreateSurfaceAndApplyLabels(
            exportName,
            featureLines,
            blockLots,
            siteObjectId,
            "drtwrk_Surface_Style",
            "drtwrk_Spot_Style",
            "drtwrk_Marker_Style",
            "drtwrk_Drainage_Marker_Style",
            "drtwrk_Slope_Style",
            roadSurfaceObjectIds: HandleConversions.ToObjectIds(selectedSurfaceObjectIds ?? []));
        return HandleConversions.ToEntityHandle(resultObjectId);
    }
}
