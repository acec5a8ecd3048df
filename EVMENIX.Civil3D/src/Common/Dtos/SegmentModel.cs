/*
 * Maps one lot segment from JSON: its ids, coordinate list, bounds, grade, sub-segments, and a
 * line type that is parsed into LotLineType on each read.
 */
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class SegmentModel
    {
        [JsonProperty("curveId")]
        public string CurveId { get; set; }

        [JsonProperty("handle")]
        private string Handle { get; set; }

        [JsonProperty("handleId")]
        private string _handleId { get; set; }
        /// <summary>
        /// JsonProperty fills both private backing properties, so the handle can arrive under
        /// either handle or handleId. The getter prefers handleId and falls back to handle, and the
        /// setter writes only handleId.
        /// </summary>
        public string HandleId
        {
            get
            {
                return _handleId ?? Handle;
            }
            set
            {
                _handleId = value;
            }
        }

        [JsonProperty("featureline_reference_handleid")]
        public string FeatureLineReferenceHandleId { get; set; }

        [JsonProperty("segment")]
        public List<List<double>> Segment { get; set; }

        [JsonProperty("max_value")]
        public double? MaxValue { get; set; }

        [JsonProperty("min_value")]
        public double? MinValue { get; set; }

        [JsonProperty("line_type")]
        private string _lineType { get; set; }

        private LotLineType _lotLineType;
        /// <summary>
        /// Parses the raw line_type string on every read after passing it through
        /// CapitalizeFirstLetter. A failed parse leaves the enum default. If line_type was never
        /// set, the string passed in is null, and the outcome depends on CapitalizeFirstLetter.
        /// </summary>
        public LotLineType LineType
        {
            get
            {
                _ = Enum.TryParse(_lineType.CapitalizeFirstLetter(), out _lotLineType);
                return _lotLineType;
            }
        }

        [JsonProperty("grade")]
        public double Grade { get; set; }

        [JsonProperty("sub_segments")]
        public List<SubSegment> SubSegments { get; set; } = new List<SubSegment>();
    }
}
