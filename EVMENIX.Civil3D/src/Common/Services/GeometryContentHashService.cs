/*
 * Computes a SHA-256 fingerprint of how geometry is grouped under lot or block keys, independent
 * of dictionary or list order. Keys are sorted ordinally, and each key's entries become sorted,
 * de-duplicated strings. The joined text is hashed to 64 lowercase hex characters. Edge wrappers
 * contribute handle and node count, while geometry wrappers contribute only the object handle, so
 * hashes from the two entry points are not comparable. Null or empty input yields an empty string.
 */
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EVMENIX.Civil3D.Common.Services
{
    public static class GeometryContentHashService
    {
        /// <summary>
        /// Each edge becomes handle|nodeCount, with a null node list counted as 0; identical
        /// signatures under one key count once. For example, key L1 with edges A (3 nodes) and B (2
        /// nodes), in any order, yields the text L1:A|3,B|2,; before hashing.
        /// </summary>
        public static string Compute(
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<SimplifiedEdgeWrapperBase>> lotBlockElements)
        {
            if (lotBlockElements == null || lotBlockElements.Count == 0)
            {
                return string.Empty;
            }

            var canonical = new System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.List<string>>(
                System.StringComparer.Ordinal);

            foreach (var kvp in lotBlockElements)
            {
                var key = kvp.Key ?? string.Empty;
                var handles = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);

                foreach (var edge in (kvp.Value ?? new System.Collections.Generic.List<SimplifiedEdgeWrapperBase>()).Where(e => e != null))
                {
                    var nodeCount = edge.Nodes?.Count ?? 0;
                    var signature = $"{edge.Handle}|{nodeCount}";
                    handles.Add(signature);
                }

                // A key whose list is null or holds only nulls still appears, contributing key:;
                // to the text.
                canonical[key] = new System.Collections.Generic.List<string>(handles);
            }

            var sb = new System.Text.StringBuilder();
            foreach (var entry in canonical)
            {
                sb.Append(entry.Key).Append(':');
                foreach (var token in entry.Value)
                {
                    sb.Append(token).Append(',');
                }
                sb.Append(';');
            }

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                var hash = sha.ComputeHash(bytes);
                // BitConverter separates bytes with dashes; removing them and lowercasing gives a
                // stable 64-character hex string.
                return System.BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// A null DTO falls through to the empty-string result.
        /// </summary>
        public static string Compute(EVMENIX.Civil3D.Common.Dtos.GradingFeatureLineData data)
        {
            return Compute(data?.LotBlockElements);
        }

        /// <summary>
        /// Compute content hash from raw geometry wrappers.
        /// </summary>
        public static string ComputeFromGeometryWrappers(
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<GeometryWrapperBase>> lotBlockElements)
        {
            if (lotBlockElements == null || lotBlockElements.Count == 0)
            {
                return string.Empty;
            }

            var canonical = new System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.List<string>>(
                System.StringComparer.Ordinal);

            foreach (var kvp in lotBlockElements)
            {
                var key = kvp.Key ?? string.Empty;
                var handles = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);

                // Wrappers that are null, have a null id or are erased are skipped; a key left
                // with none still contributes key:; to the hash.
                foreach (var wrapper in (kvp.Value ?? new System.Collections.Generic.List<GeometryWrapperBase>())
                    .Where(w => w != null && !w.ObjectId.IsNull && !w.ObjectId.IsErased))
                {
                    handles.Add(wrapper.ObjectId.Handle.ToString());
                }

                canonical[key] = new System.Collections.Generic.List<string>(handles);
            }

            var sb = new System.Text.StringBuilder();
            foreach (var entry in canonical)
            {
                sb.Append(entry.Key).Append(':');
                foreach (var token in entry.Value)
                {
                    sb.Append(token).Append(',');
                }
                sb.Append(';');
            }

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                var hash = sha.ComputeHash(bytes);
                return System.BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
