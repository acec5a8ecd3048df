using System;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Ties a feature line derived from a boundary edge (for example one built from a pond top of
    /// bank polyline) to that edge through the feature line's description, which carries the
    /// source edge handle in the form <c>DerivedFrom=&lt;handle&gt;</c>. Only an owned feature
    /// line may be edited on the boundary's behalf.
    /// </summary>
    public static class DerivedBoundaryOwnership
    {
        /// <summary>
        /// Marker that precedes the source edge handle in the description.
        /// </summary>
        public const string SourceHandleMarker = "DerivedFrom=";

        /// <summary>
        /// True when the description names the given boundary edge handle as its source
        /// (handles compare case-insensitively, as hexadecimal text). False when either is empty.
        /// </summary>
        public static bool Matches(string description, string boundaryHandle)
        {
            if (string.IsNullOrWhiteSpace(description) || string.IsNullOrWhiteSpace(boundaryHandle))
                return false;

            string expected = boundaryHandle.Trim();
            int index = description.IndexOf(SourceHandleMarker, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                int start = index + SourceHandleMarker.Length;
                int end = start;
                while (end < description.Length && Uri.IsHexDigit(description[end]))
                    end++;

                if (string.Equals(description.Substring(start, end - start), expected, StringComparison.OrdinalIgnoreCase))
                    return true;

                index = description.IndexOf(SourceHandleMarker, end, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
    }
}
