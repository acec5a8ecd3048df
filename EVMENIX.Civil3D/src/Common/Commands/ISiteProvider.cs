using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Provides access to Civil3D sites
    /// </summary>
    public interface ISiteProvider
    {
        /// <summary>
        /// Gets or creates a site by name.
        /// IMPORTANT: This method is expected to be executed INSIDE an active Civil3D transaction.
        /// </summary>
        SiteHandle GetOrCreateSite(string siteName);
    }
}
