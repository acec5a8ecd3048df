using System;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Utilities for consistent site name handling and comparison when matching
    /// wizard-selected sites with FeatureLine site membership.
    /// Ensures identical and accurate site name string comparison (trim, empty handling, ordinal ignore-case).
    /// </summary>
    public static class FeatureLineSiteNameComparer
    {
        /// <summary>
        /// Normalizes a site name: trims whitespace; null or empty (after trim) returns empty string.
        /// Never returns null so comparison logic can rely on a valid string.
        /// </summary>
        public static string NormalizeSiteName(string siteName)
        {
            // Whitespace-only names become empty, so "  " and null match each other and an
            // unassigned feature line.
            if (string.IsNullOrWhiteSpace(siteName))
                return string.Empty;
            return siteName.Trim();
        }

        /// <summary>
        /// Returns true if the wizard's selected site and the FeatureLine's site membership are the same.
        /// Uses normalized trim and <see cref="StringComparison.OrdinalIgnoreCase"/> so that LSTG, catch basin grid,
        /// prop lines, corridors, and surfaces all agree on site membership. Empty/null are treated as equal
        /// (unassigned FeatureLine matches "no site selected").
        /// </summary>
        public static bool SitesMatch(string wizardSiteName, string featureLineSiteName)
        {
            string a = NormalizeSiteName(wizardSiteName);
            string b = NormalizeSiteName(featureLineSiteName);
            // Ordinal ignore-case is culture independent; "Site A" and " site a " match.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
