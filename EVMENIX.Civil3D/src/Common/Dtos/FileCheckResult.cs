using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The full, in-memory result of one file-check run (findings 3b-s1): all rules'
    /// defects, the pass/fail roll-up, and the content-hash fingerprint. Only the
    /// derived <see cref="FileCheckResultSummary"/> is persisted
    /// (FILECHECK-001 § Persistence).
    /// </summary>
    public sealed class FileCheckResult
    {
        /// <summary>
        /// Every defect every rule produced, in rule order. Soft and hard defects
        /// both render individually in the tabbed report window; only
        /// <see cref="FileCheckSeverity.Hard"/> defects are persisted as counts.
        /// </summary>
        [JsonProperty("defects")]
        public List<FileCheckDefect> Defects { get; set; } = new List<FileCheckDefect>();

        /// <summary>
        /// <c>true</c> iff <see cref="Defects"/> contains no
        /// <see cref="FileCheckSeverity.Hard"/> defect (docs-defining, findings 3b-s1
        /// lock #3). Soft defects are informational only and never lock anything.
        /// </summary>
        [JsonProperty("passed")]
        public bool Passed { get; set; }

        /// <summary>
        /// Hash of the geometry content the run actually checked (handle, layer
        /// and plan extents of every collected curve, sorted, SHA-256) — NOT the
        /// running-program assembly hash, which would change on every release and
        /// spuriously invalidate every PASS.
        /// </summary>
        [JsonProperty("contentHash")]
        public string ContentHash { get; set; }

        /// <summary>UTC timestamp of the run that produced this result.</summary>
        [JsonProperty("ranAtUtc")]
        public DateTime RanAtUtc { get; set; }

        /// <summary>
        /// Rolls up the defect list into the pass/fail flag: <c>true</c> iff no
        /// defect is <see cref="FileCheckSeverity.Hard"/> (FILECHECK-001 lock #3).
        /// </summary>
        /// <param name="defects">The collected defects.</param>
        /// <returns><c>true</c> when no hard (blocking) defect is present.</returns>
        public static bool ComputePassed(IEnumerable<FileCheckDefect> defects)
            => defects == null || !defects.Any(d => d.Severity == FileCheckSeverity.Hard);
    }
}
