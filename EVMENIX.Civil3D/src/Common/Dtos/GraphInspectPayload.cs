using System;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Payload for focusing a graph object: document, handle, optional plan coordinates.
    /// X/Y/Z = selected coordinates on the feature line (primary jump target).
    /// MinX..MaxX/MinY..MaxY = whole-line plan envelope.
    /// PreferPoint=true → ignore envelope, go to X/Y/Z.
    /// PreferPoint=false → anchor camera on envelope center at max(w,h)/2 * 1.25.
    /// </summary>
    public class GraphInspectPayload
    {
        [JsonProperty("documentSessionId")]
        public string DocumentSessionId { get; set; }

        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("x")]
        public double? X { get; set; }

        [JsonProperty("y")]
        public double? Y { get; set; }

        [JsonProperty("z")]
        public double? Z { get; set; }

        [JsonProperty("preferPoint")]
        public bool PreferPoint { get; set; }

        [JsonProperty("minX")]
        public double? MinX { get; set; }

        [JsonProperty("minY")]
        public double? MinY { get; set; }

        [JsonProperty("maxX")]
        public double? MaxX { get; set; }

        [JsonProperty("maxY")]
        public double? MaxY { get; set; }

        /// <summary>
        /// Half side of the envelope-anchored square span.
        /// Null if envelope fields are missing or invalid.
        /// </summary>
        public double? PlanHalfSpan()
        {
            // All four bounds must be present. A partial envelope gives null instead of a guessed
            // span.
            if (MinX == null || MinY == null || MaxX == null || MaxY == null)
                return null;

            var w = MaxX.Value - MinX.Value;
            var h = MaxY.Value - MinY.Value;
            // An inverted envelope (max below min), NaN or infinite widths are rejected. A
            // zero-size envelope passes and gives 0.
            if (double.IsNaN(w) || double.IsNaN(h) || double.IsInfinity(w) || double.IsInfinity(h) || w < 0 || h < 0)
                return null;

            // The half-span is the larger side, halved and padded by 25%. For example, w=40 and
            // h=20 give 40/2*1.25 = 25.
            return Math.Max(w, h) / 2d * 1.25;
        }
    }
}
