using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EVMENIX.Civil3D.Common.Dtos
{
    // DTOs for the pre-file-check pipeline.
    // Every DTO carries JsonProperty attributes so serialization uses fixed camelCase names.

    public sealed class PreFileCheckDefect
    {
        [JsonProperty("ruleId")]
        public string RuleId { get; set; }

        /// <summary>
        /// Severity is written as its enum name, not a number. ErrorType below works the same way.
        /// </summary>
        [JsonProperty("severity")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PreFileCheckSeverity Severity { get; set; }

        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("errorType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public GradingErrorType ErrorType { get; set; }

        /// <summary>
        /// CAD layer attribution. Empty when unknown.
        /// </summary>
        [JsonProperty("layerName")]
        public string LayerName { get; set; }

        /// <summary>
        /// Stable per-defect identity.
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// True when the user has dismissed this defect from the active results.
        /// </summary>
        [JsonProperty("dismissed")]
        public bool Dismissed { get; set; }

        /// <summary>
        /// Second handle paired with Handle, when the defect involves two objects.
        /// </summary>
        [JsonProperty("partnerHandle", NullValueHandling = NullValueHandling.Ignore)]
        public string PartnerHandle { get; set; }
    }

    /// <summary>
    /// Identifies the defect to dismiss. Key is the primary identity, and X/Y are nullable so they
    /// can be left out.
    /// </summary>
    public class PreFileCheckDismissPayload
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("ruleId")]
        public string RuleId { get; set; }

        /// <summary>
        /// This is a plain string here, unlike the enum-typed ErrorType on PreFileCheckDefect.
        /// </summary>
        [JsonProperty("errorType")]
        public string ErrorType { get; set; }

        [JsonProperty("x")]
        public double? X { get; set; }

        [JsonProperty("y")]
        public double? Y { get; set; }
    }

    /// <summary>
    /// Inputs for one check run. It has no JSON attributes, so it is not part of the wire contract.
    /// </summary>
    public sealed class PreFileCheckContext
    {
        public GraphWrapper Graph { get; set; }
        public IReadOnlyList<GeometryWrapperBase> SubEdges { get; set; }
        public BlockLotElements Elements { get; set; }

        /// <summary>
        /// Open-end nodes of the graph.
        /// </summary>
        public IReadOnlyList<NodeWrapper> OpenEndNodes { get; set; }
        public double Tolerance { get; set; }
    }

    public sealed class PreFileCheckResult
    {
        [JsonProperty("defects")]
        public List<PreFileCheckDefect> Defects { get; set; } = new List<PreFileCheckDefect>();

        /// <summary>
        /// True iff no un-dismissed Hard defect exists.
        /// </summary>
        [JsonProperty("passed")]
        public bool Passed { get; set; }

        /// <summary>
        /// Fingerprint of entity state at check time.
        /// </summary>
        [JsonProperty("contentHash")]
        public string ContentHash { get; set; }

        [JsonProperty("ranAtUtc")]
        public DateTime RanAtUtc { get; set; }

        /// <summary>
        /// True when no active (un-dismissed) Hard defect exists. A null or empty list passes.
        /// </summary>
        public static bool ComputePassed(IEnumerable<PreFileCheckDefect> defects) =>
            defects == null || !defects.Any(d => d != null
                && d.Severity == PreFileCheckSeverity.Hard
                && !d.Dismissed);
    }

    /// <summary>
    /// Slim form of a check outcome.
    /// Carries the verdict and tallies only; defects are omitted.
    /// </summary>
    public sealed class PreFileCheckResultSummary
    {
        [JsonProperty("passed")]
        public bool Passed { get; set; }

        [JsonProperty("contentHash")]
        public string ContentHash { get; set; }

        [JsonProperty("ranAtUtc")]
        public DateTime RanAtUtc { get; set; }

        [JsonProperty("hardDefectCount")]
        public int HardDefectCount { get; set; }

        /// <summary>
        /// rule id -> hard-defect count.
        /// </summary>
        [JsonProperty("hardByRule")]
        public Dictionary<string, int> HardDefectsByRule { get; set; }
                = new Dictionary<string, int>();

        [JsonProperty("checkedLayers")]
        public List<string> CheckedLayers { get; set; } = new List<string>();

        [JsonProperty("dismissedKeys")]
        public List<string> DismissedKeys { get; set; } = new List<string>();

        /// <summary>
        /// Fingerprint of the handseed entity at check time.
        /// </summary>
        [JsonProperty("handseedAtCheck")]
        public string HandseedAtCheck { get; set; }
    }
}
