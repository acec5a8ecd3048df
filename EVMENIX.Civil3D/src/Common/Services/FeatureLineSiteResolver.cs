using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Resolves the site for a FeatureLine from site–featureline membership (Civil 3D database).
    /// This is the authoritative source; never infer site from surface names or other layers.
    /// Use when displaying or (where applicable) updating the Site column for feature lines.
    /// </summary>
    public static class FeatureLineSiteResolver
    {
        /// <summary>
        /// Normalizes a site name for consistent comparison and persistence: trims whitespace;
        /// null or empty (after trim) returns empty string. Ensures null/whitespace-only are not treated as valid site names.
        /// </summary>
        public static string NormalizeSiteName(string siteName)
        {
            return FeatureLineSiteNameComparer.NormalizeSiteName(siteName);
        }

        /// <summary>
        /// Returns true if the wizard's selected site and the FeatureLine's site membership are the same.
        /// Uses normalized trim and <see cref="System.StringComparison.OrdinalIgnoreCase"/> so that LSTG, catch basin grid,
        /// prop lines, corridors, and surfaces all agree on site membership. Empty/null are treated as equal
        /// (unassigned FeatureLine matches "no site selected").
        /// </summary>
        public static bool SitesMatch(string wizardSiteName, string featureLineSiteName)
        {
            return FeatureLineSiteNameComparer.SitesMatch(wizardSiteName, featureLineSiteName);
        }

        /// <summary>
        /// Resolves the site name for a FeatureLine from the site–featureline relationship (Site Feature Line Assignment).
        /// This is the only authoritative source; never infer site from surface names or layer names.
        /// </summary>
        /// <param name="featureLineId">ObjectId of the FeatureLine.</param>
        /// <param name="tr">Open transaction.</param>
        /// <param name="civilDoc">Civil document (drawing).</param>
        /// <returns>Site name from membership, or empty string if the feature line is not in any site or resolution fails.</returns>
        public static string ResolveSiteName(ObjectId featureLineId, Transaction tr, CivilDocument civilDoc)
        {
            // Every failure path returns empty, which callers cannot tell apart from "no site".
            if (civilDoc == null || tr == null || !featureLineId.IsValid || featureLineId.IsErased)
                return string.Empty;

            // Returns the first site whose membership list holds the id, in GetSiteIds order.
            foreach (ObjectId siteId in civilDoc.GetSiteIds())
            {
                if (!siteId.IsValid || siteId.IsErased)
                    continue;
                // The cast with as skips objects that are not sites instead of throwing.
                Site site = tr.GetObject(siteId, OpenMode.ForRead) as Site;
                if (site == null)
                    continue;
                if (IsFeatureLineInSite(featureLineId, site))
                    return site.Name ?? string.Empty;
            }

            // Site-less feature lines: when the id is in GetSitelessFeatureLineIds, there is no site
            foreach (object obj in civilDoc.GetSitelessFeatureLineIds())
            {
                if ((ObjectId)obj == featureLineId)
                    return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true if the FeatureLine belongs to the given site (Site Feature Line Assignment).
        /// </summary>
        /// <param name="featureLineObjectId">ObjectId of the FeatureLine.</param>
        /// <param name="site">Site to check membership in.</param>
        /// <returns>True if the feature line is a member of the site.</returns>
        public static bool IsFeatureLineInSite(ObjectId featureLineObjectId, Site site)
        {
            if (!featureLineObjectId.IsValid || site == null || !site.ObjectId.IsValid)
                return false;
            // Membership is checked by a linear scan per site, so cost grows with sites times
            // feature lines.
            ObjectIdCollection ids = site.GetFeatureLineIds();
            if (ids == null)
                return false;
            foreach (object obj in ids)
            {
                if ((ObjectId)obj == featureLineObjectId)
                    return true;
            }
            return false;
        }

    }
}
