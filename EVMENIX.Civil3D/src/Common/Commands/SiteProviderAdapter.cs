using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing ISiteProvider using EVMENIX.Civil3D.Common.Managers.SiteManager.
/// Adapter is only place where ObjectIds are constructed.
/// </summary>
internal sealed class SiteProviderAdapter : ISiteProvider
{
    /// <summary>
    /// Gets existing site by name or creates a new one.
    /// Returns stable handle, not live ObjectId.
    /// </summary>
    public SiteHandle GetOrCreateSite(string siteName)
    {
        DBObject? site = SiteManager.GetStaticSite(siteName);

        // When no site with this name exists yet, one is created, so repeated calls with the same
        // name return the same site.
        if (site is null)
        {
            // Create new site using EVMENIX.Common.Managers.SiteManager
            var siteManager = new SiteManager();
            site = siteManager.CreateSite(siteName);
        }

        // Convert live ObjectId to stable handle
        return HandleConversions.ToSiteHandle(site!.ObjectId);
    }
}
