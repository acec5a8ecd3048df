using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Evidence that an automated run left its protected sources alone: the drawing curves of the
    /// property line and boundary layers (pond top of bank, limit of grade, limit of exclusion)
    /// are inputs, so a run may derive feature lines from them but must not change them.
    /// Fingerprints taken before and after the run are compared; every difference is reported.
    /// </summary>
    public static class AutomationIntegrityEvidence
    {
        /// <summary>
        /// Distance in drawing units below which two coordinates count as the same.
        /// </summary>
        public const double CoordinateTolerance = 1e-6;

        /// <summary>
        /// The state of one protected source curve.
        /// </summary>
        public sealed class Fingerprint
        {
            public string HandleId { get; set; }

            /// <summary>
            /// The JSON layer name of the role the curve plays (property line or a boundary layer).
            /// </summary>
            public string Role { get; set; }

            public string Layer { get; set; }

            /// <summary>
            /// False when the curve could no longer be read (erased or missing).
            /// </summary>
            public bool Exists { get; set; }

            public bool Closed { get; set; }

            public double Length { get; set; }

            public List<Point3d> Vertices { get; set; } = new List<Point3d>();
        }

        /// <summary>
        /// A protected source that changed between two fingerprints.
        /// </summary>
        public sealed class Mutation
        {
            public string HandleId { get; set; }

            public string Role { get; set; }

            public List<string> Differences { get; set; } = new List<string>();
        }

        /// <summary>
        /// Compares the fingerprints taken before a run with those taken after it, matching them by
        /// role and handle. A source missing afterwards counts as removed; sources that only exist
        /// afterwards were not protected when the run began and are not reported.
        /// </summary>
        public static List<Mutation> Compare(IEnumerable<Fingerprint> before, IEnumerable<Fingerprint> after)
        {
            var mutations = new List<Mutation>();
            if (before == null)
                return mutations;

            var afterByKey = new Dictionary<string, Fingerprint>(StringComparer.OrdinalIgnoreCase);
            foreach (var fingerprint in after ?? Enumerable.Empty<Fingerprint>())
            {
                if (fingerprint != null)
                    afterByKey[Key(fingerprint)] = fingerprint;
            }

            foreach (var original in before.Where(f => f != null))
            {
                var differences = new List<string>();
                if (!afterByKey.TryGetValue(Key(original), out var current) || (original.Exists && !current.Exists))
                {
                    differences.Add("removed");
                }
                else
                {
                    if (!string.Equals(original.Layer, current.Layer, StringComparison.OrdinalIgnoreCase))
                        differences.Add($"layer {original.Layer} -> {current.Layer}");
                    if (original.Closed != current.Closed)
                        differences.Add($"closed {original.Closed} -> {current.Closed}");
                    if (Math.Abs(original.Length - current.Length) > CoordinateTolerance)
                        differences.Add($"length {Format(original.Length)} -> {Format(current.Length)}");
                    if (original.Vertices.Count != current.Vertices.Count)
                    {
                        differences.Add($"vertex count {original.Vertices.Count} -> {current.Vertices.Count}");
                    }
                    else
                    {
                        for (int i = 0; i < original.Vertices.Count; i++)
                        {
                            var a = original.Vertices[i];
                            var b = current.Vertices[i];
                            if (Math.Abs(a.X - b.X) > CoordinateTolerance || Math.Abs(a.Y - b.Y) > CoordinateTolerance)
                                differences.Add($"vertex {i} moved ({Format(a.X)}, {Format(a.Y)}) -> ({Format(b.X)}, {Format(b.Y)})");
                            if (Math.Abs(a.Z - b.Z) > CoordinateTolerance)
                                differences.Add($"vertex {i} elevation {Format(a.Z)} -> {Format(b.Z)}");
                        }
                    }
                }

                if (differences.Count > 0)
                {
                    mutations.Add(new Mutation
                    {
                        HandleId = original.HandleId,
                        Role = original.Role,
                        Differences = differences
                    });
                }
            }

            return mutations;
        }

        private static string Key(Fingerprint fingerprint) => (fingerprint.Role ?? string.Empty) + "|" + (fingerprint.HandleId ?? string.Empty);

        private static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
