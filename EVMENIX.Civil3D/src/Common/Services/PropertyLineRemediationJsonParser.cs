/*
 * Turns JSON objects that map layer names to surface handle strings into case-insensitive
 * dictionaries. The input can be a JToken or a value stored under a key in a metadata dictionary;
 * the metadata value is converted to a token and passed to the same parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// JSON parsing of layer-to-surface handle maps for Property Line boundary remediation.
    /// </summary>
    internal static class PropertyLineRemediationJsonParser
    {
        /// <summary>
        /// Anything other than a JSON object yields an empty map. Property names and values are
        /// trimmed and blank ones are dropped. Because keys compare case-insensitively, names such
        /// as "PL" and "pl" collapse into one entry holding the later value.
        /// </summary>
        public static Dictionary<string, string> ParseSurfaceHandleIdMap(JToken token)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return map;

            if (token is not JObject jobj)
                return map;

            foreach (var property in jobj.Properties()
                .Where(property => !string.IsNullOrWhiteSpace(property.Name)))
            {
                var raw = property.Value?.ToObject<string>()?.Trim();
                if (!string.IsNullOrWhiteSpace(raw))
                    map[property.Name.Trim()] = raw;
            }

            return map;
        }

        /// <summary>
        /// A missing key or a null value gives an empty map. A value that is already a JToken is
        /// parsed directly, and anything else goes through JToken.FromObject. JSON and argument
        /// errors during conversion also yield an empty map instead of propagating.
        /// </summary>
        public static Dictionary<string, string> ParseSurfaceHandleIdFromMetadata(
            Dictionary<string, object> metadata,
            string metadataKey)
        {
            if (metadata == null || !metadata.TryGetValue(metadataKey, out var value) || value == null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var token = value as JToken ?? JToken.FromObject(value);
                return ParseSurfaceHandleIdMap(token);
            }
            catch (JsonException)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
