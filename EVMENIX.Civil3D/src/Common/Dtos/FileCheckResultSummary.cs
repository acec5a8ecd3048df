using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The persisted derivative of a <see cref="FileCheckResult"/> — the only
    /// file-check data stored on the drawing (FILECHECK-001 § Persistence): no
    /// handles, no per-defect detail, no snapshot blob, just the roll-up,
    /// per-rule hard counts, and the gate-coverage inputs.
    /// </summary>
    public sealed class FileCheckResultSummary
    {
        /// <summary><c>true</c> iff the run produced zero hard defects.</summary>
        [JsonProperty("passed")]
        public bool Passed { get; set; }

        /// <summary>
        /// Content hash the run actually checked (findings 3b-p2).
        /// </summary>
        [JsonProperty("contentHash")]
        public string ContentHash { get; set; }

        /// <summary>UTC timestamp of the run that produced this summary.</summary>
        [JsonProperty("ranAtUtc")]
        public DateTime RanAtUtc { get; set; }

        /// <summary>Count of <see cref="FileCheckSeverity.Hard"/> defects per <c>RuleId</c> only — the gate renders this directly without re-scanning geometry (FILECHECK-001 § Persistence).</summary>
        [JsonProperty("hardByRule")]
        public Dictionary<string, int> HardDefectsByRule { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Total hard-defect count, stored separately so the gate's blocked
        /// message reads directly without re-summing (FILECHECK-001 lock #3).
        /// </summary>
        [JsonProperty("hardDefectCount")]
        public int HardDefectCount { get; set; }

        /// <summary>
        /// The drawing's handseed at the time of the successful check — an
        /// approximate change detector for the gate (FILECHECK-001 § Persistence,
        /// lock #39).
        /// </summary>
        [JsonProperty("handseedAtCheck")]
        public string HandseedAtCheck { get; set; }

        /// <summary>
        /// Resolved DRTWRK layer names whose content actually participated in this
        /// run's graph (FILECHECK-001 gap 3a-8) — the gate's pending-layer
        /// coverage input.
        /// </summary>
        [JsonProperty("checkedLayers")]
        public List<string> CheckedLayers { get; set; } = new List<string>();
    }
}
