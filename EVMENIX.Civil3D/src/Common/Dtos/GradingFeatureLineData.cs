/*
 * Extends GradingData with a metadata dictionary seeded at construction from MetadataProvider,
 * lists of edge wrappers keyed by string for lot-block elements and for corridors, and an optional
 * replay context. SetMetadataKey adds or overwrites metadata entries after construction. The
 * seeded length key is spelled LenghtType, so any lookup must use that exact spelling.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class GradingFeatureLineData : GradingData
    {
        public Dictionary<string, object> Metadata { get; set; }
        public GradingFeatureLineData()
        {
            Metadata = new Dictionary<string, object>
            {
                {"LenghtType", MetadataProvider.GetLengthType()},
                {"Precision", MetadataProvider.GetPrecision()},
                {"UnitType", MetadataProvider.GetUnitType()}
            };
        }

        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> LotBlockElements { get; set; } = new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();

        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> Corridors { get; set; } = new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();

        /// <summary>
        /// Omitted from the JSON entirely when null rather than written out as null.
        /// </summary>
        [JsonProperty("test_run_replay_context", NullValueHandling = NullValueHandling.Ignore)]
        public JObject TestRunReplayContext { get; set; }

        /// <summary>
        /// Blank or whitespace keys are ignored. An existing entry is replaced only when Equals
        /// reports the new value as different, and a missing key is added. If Metadata has been set
        /// to null, this throws.
        /// </summary>
        public void SetMetadataKey(string key, object value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;

            if (Metadata.TryGetValue(key, out var existingValue))
            {
                if (!Equals(existingValue, value))
                {
                    Metadata[key] = value;
                }
            }
            else
            {
                Metadata.Add(key, value);
            }
        }
    }
}
