using System;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// One graded lot of the block-lot payload: its ids, type, finished-floor and pad elevations,
    /// and its linework.
    /// </summary>
    public class Lot
    {
        [JsonProperty("id")]
        public int? Id { get; set; }

        [JsonProperty("uuid")]
        public Guid Uuid { get; set; }

        /// <summary>
        /// The lot (product) type shown on lot labels.
        /// </summary>
        [JsonProperty("type")]
        public string? _type { get; set; }

        [JsonProperty("finished_floor")]
        public double FinishedFloor { get; set; }

        [JsonProperty("pad")]
        public double Pad { get; set; }

        [JsonProperty("elements")]
        public LotModelElement Elements { get; set; } = new LotModelElement();
    }
}
