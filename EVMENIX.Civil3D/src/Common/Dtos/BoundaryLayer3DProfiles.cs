using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Registry of the boundary layer profiles, and the rules the geometry collection and the
    /// layer validation apply to boundary layers: which JSON layer names are boundaries, which
    /// keep their elevations, which must be closed feature lines, and how one curve picked for
    /// several boundary layers is converted once and shared between their buckets.
    /// </summary>
    public static class BoundaryLayer3DProfiles
    {
        /// <summary>
        /// Gets the boundary profiles in their fixed order; the first listed name wins as the
        /// canonical name of a curve shared by several boundary layers.
        /// </summary>
        public static readonly IReadOnlyList<BoundaryLayer3DProfile> All = new List<BoundaryLayer3DProfile>
        {
            BoundaryLayer3DProfile.PondTopOfBank,
            BoundaryLayer3DProfile.LimitOfGrade,
            BoundaryLayer3DProfile.LimitOfExclusion
        };

        /// <summary>
        /// True when the JSON layer name is one of the boundary profiles (case-insensitive).
        /// </summary>
        public static bool IsBoundaryJsonName(string jsonLayerName)
        {
            return FindByJsonLayerName(jsonLayerName) != null;
        }

        /// <summary>
        /// Finds the profile of the JSON layer name (case-insensitive); null when there is none.
        /// </summary>
        public static BoundaryLayer3DProfile? FindByJsonLayerName(string jsonLayerName)
        {
            if (string.IsNullOrEmpty(jsonLayerName))
                return null;

            return All.FirstOrDefault(profile =>
                string.Equals(profile.JsonLayerName, jsonLayerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits JSON layer names into boundary names and all others, keeping their order.
        /// </summary>
        public static void PartitionJsonLayerNames(
            IEnumerable<string> jsonLayerNames,
            out List<string> boundaryNames,
            out List<string> otherNames)
        {
            boundaryNames = new List<string>();
            otherNames = new List<string>();
            if (jsonLayerNames == null)
                return;

            foreach (var name in jsonLayerNames)
            {
                if (IsBoundaryJsonName(name))
                    boundaryNames.Add(name);
                else
                    otherNames.Add(name);
            }
        }

        /// <summary>
        /// True when curves of the layer keep their Z: the boundary layers and the property line,
        /// which are drawn in 3D. All other layers are flattened.
        /// </summary>
        public static bool PreservesElevation(string jsonLayerName)
        {
            return IsBoundaryJsonName(jsonLayerName)
                || string.Equals(jsonLayerName, LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the layer must be drawn as closed Civil 3D feature lines: the limit of grade.
        /// </summary>
        public static bool RequiresClosedFeatureLine(string jsonLayerName)
        {
            return string.Equals(jsonLayerName, LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when a layer picked for this JSON layer name is validated as a boundary entity:
        /// the property line and the boundary layers.
        /// </summary>
        public static bool IsBoundaryValidationEligibleJsonName(string jsonLayerName)
        {
            return string.Equals(jsonLayerName, LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase)
                || IsBoundaryJsonName(jsonLayerName);
        }

        /// <summary>
        /// The name a curve shared by several boundary layers is converted under: the first of
        /// them in profile order; names without a profile come after, ordinally. Null for none.
        /// </summary>
        public static string SelectCanonicalBoundaryJsonName(IEnumerable<string> boundaryNames)
        {
            var names = boundaryNames?.Where(name => !string.IsNullOrEmpty(name)).ToList();
            if (names == null || names.Count == 0)
                return null;

            foreach (var profile in All)
            {
                var match = names.FirstOrDefault(name =>
                    string.Equals(name, profile.JsonLayerName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }

            return names.OrderBy(name => name, StringComparer.Ordinal).First();
        }

        /// <summary>
        /// The requested boundary names other than the canonical one, each once.
        /// </summary>
        public static List<string> GetSiblingBoundaryJsonNames(string canonicalJsonName, IEnumerable<string> boundaryNames)
        {
            return (boundaryNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrEmpty(name)
                    && !string.Equals(name, canonicalJsonName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The identity of the drawing object an edge came from: the insert-qualified handle for
        /// geometry from a block insert, otherwise the object handle.
        /// </summary>
        public static string GetSourceIdentity(GeometryWrapperBase edge)
        {
            if (edge is EdgeWrapperBase edgeWrapper)
                return edgeWrapper.HandleId;

            return edge?.ObjectId.Handle.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Adds the canonical bucket's edges whose source identity is in the given set to each
        /// sibling bucket (creating it when missing), so every requested boundary layer holds the
        /// same edges. Edges already in a sibling bucket are not added again.
        /// </summary>
        public static void MirrorSiblingBoundaryBuckets(
            Dictionary<string, List<GeometryWrapperBase>> edges,
            string canonicalJsonName,
            IEnumerable<string> siblingJsonNames,
            ISet<string> sourceIdentities)
        {
            if (edges == null || string.IsNullOrEmpty(canonicalJsonName) || siblingJsonNames == null
                || sourceIdentities == null || sourceIdentities.Count == 0)
                return;

            if (!edges.TryGetValue(canonicalJsonName, out var canonicalEdges) || canonicalEdges == null)
                return;

            var mirrored = canonicalEdges
                .Where(edge => edge != null && sourceIdentities.Contains(GetSourceIdentity(edge)))
                .ToList();
            if (mirrored.Count == 0)
                return;

            foreach (var sibling in siblingJsonNames)
            {
                if (string.IsNullOrEmpty(sibling)
                    || string.Equals(sibling, canonicalJsonName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!edges.TryGetValue(sibling, out var siblingEdges) || siblingEdges == null)
                {
                    siblingEdges = new List<GeometryWrapperBase>();
                    edges[sibling] = siblingEdges;
                }

                foreach (var edge in mirrored)
                {
                    if (!siblingEdges.Contains(edge))
                        siblingEdges.Add(edge);
                }
            }
        }
    }
}
