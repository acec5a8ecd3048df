using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Builds the JSON the wizard's geometry preview draws: the wrapped edges per layer role in
    /// the simplified form the drawing's JSON uses, plus the non-lot-line layers, under the
    /// project name.
    /// </summary>
    public static class WrapSelectedGeometryPayload
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Serialized with the settings the drawing's JSON is written with (no $id metadata,
        /// reference loops dropped, nulls left out).
        /// </summary>
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            PreserveReferencesHandling = PreserveReferencesHandling.None,
        };

        /// <summary>
        /// Serializes the preview. False when there is nothing to show, when serializing fails, or
        /// when the JSON is longer than <paramref name="maxPayloadChars"/> characters (a payload the
        /// page could not take); <paramref name="failureReason"/> then says why.
        /// </summary>
        public static bool TryBuild(
            Dictionary<string, List<SimplifiedEdgeWrapperBase>>? processedLayers,
            Dictionary<string, List<SimplifiedEdgeWrapperBase>>? nonLotLines,
            string? projectName,
            long maxPayloadChars,
            out string payloadJson,
            out string? failureReason)
        {
            payloadJson = string.Empty;
            failureReason = null;

            var layers = processedLayers ?? new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();
            var others = nonLotLines ?? new Dictionary<string, List<SimplifiedEdgeWrapperBase>>();
            var edgeCount = layers.Values.Sum(list => list?.Count ?? 0) + others.Values.Sum(list => list?.Count ?? 0);
            if (edgeCount == 0)
            {
                failureReason = "No wrapped geometry to preview.";
                return false;
            }

            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["ProjectName"] = projectName ?? string.Empty,
                    ["LotBlockElements"] = layers,
                    ["NonLotLines"] = others,
                    ["EdgeCount"] = edgeCount
                };

                var serializer = JsonSerializer.Create(_settings);
                using var writer = new StringWriter();
                serializer.Serialize(writer, payload);
                var json = writer.ToString();

                if (maxPayloadChars > 0 && json.Length > maxPayloadChars)
                {
                    failureReason = $"Preview payload of {json.Length} characters exceeds the limit of {maxPayloadChars}.";
                    _logger.LogOperation("WrapSelectedGeometryPayload.TooLarge", failureReason,
                        new Dictionary<string, object> { ["PayloadChars"] = json.Length, ["Limit"] = maxPayloadChars });
                    return false;
                }

                payloadJson = json;
                return true;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                _logger.LogError("WrapSelectedGeometryPayload.TryBuild", "Failed to serialize the wrapped geometry preview", ex);
                return false;
            }
        }
    }
}
