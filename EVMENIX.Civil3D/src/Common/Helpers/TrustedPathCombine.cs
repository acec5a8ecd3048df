/*
 * Joins path segments onto a root and returns the result, or null when the root is null or empty
 * or when any segment is still rooted after its leading separators are stripped. Null or empty
 * segments are skipped. For example, "C:\data" with "\a", "" and "b" gives "C:\data\a\b", while
 * "D:\x" as a segment gives null.
 */
using System.IO;

namespace EVMENIX.Civil3D.Common.Helpers
{
    internal static class TrustedPathCombine
    {
        internal static string CombineSegments(string root, params string[] segments)
        {
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            string combined = root;
            foreach (string segment in segments)
            {
                if (string.IsNullOrEmpty(segment))
                {
                    continue;
                }

                string candidate = segment.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (Path.IsPathRooted(candidate))
                {
                    return null;
                }

                combined = Path.Combine(combined, candidate);
            }

            return combined;
        }
    }
}
