/*
 * Builds a SHA-256 fingerprint of the curves FileCheck collects, so two runs over unchanged
 * geometry give the same string. Inside one read-only transaction, each valid curve adds a line of
 * handle, layer and plan extents. The lines are sorted before hashing, so the order of collection
 * never changes the result.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EVMENIX.Civil3D.Common.Core.FileCheck
{
    /// <summary>
    /// Geometry fingerprint for FileCheck pass metadata.
    /// </summary>
    internal static class FileCheckContentHash
    {
        internal static string Compute(
            BlockLotElements elements,
            Document document)
        {
            // Null input yields an empty string, not a hash of nothing.
            if (elements == null || document == null) return string.Empty;

            var parts = new List<string>();

            using (TransactionContext.StartReadOnlyTransaction(document, nameof(Compute)))
            {
                // GetObject below uses the transaction opened by the using block, which is now the
                // top transaction.
                var tr = document.Database.TransactionManager.TopTransaction;

                foreach (var g in FileCheckCollectedEdges.All(elements))
                {
                    if (g == null) continue;

                    if (!g.ObjectId.IsValid)
                        continue;

                    // Objects that are not curves are skipped, because GeometricExtents is only
                    // read from a Curve.
                    if (!(tr.GetObject(g.ObjectId, OpenMode.ForRead) is Curve c))
                        continue;

                    var ext = c.GeometricExtents;
                    // "R" keeps enough digits to round-trip each double, so any extent change
                    // alters the hash. Z is left out, so only plan changes count.
                    parts.Add(string.Join("|",
                        g.ObjectId.Handle.ToString(),
                        g.LayerName ?? string.Empty,
                        ext.MinPoint.X.ToString("R"),
                        ext.MinPoint.Y.ToString("R"),
                        ext.MaxPoint.X.ToString("R"),
                        ext.MaxPoint.Y.ToString("R")));
                }
            }

            // An ordinal sort makes the hash independent of enumeration order: curves A then B
            // hash the same as B then A.
            parts.Sort(StringComparer.Ordinal);
            var joined = string.Join("\n", parts);

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(joined);
                var hash = sha.ComputeHash(bytes);
                // 32 hash bytes become "AB-CD-…", which is stripped and lowercased to 64 hex
                // characters.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
