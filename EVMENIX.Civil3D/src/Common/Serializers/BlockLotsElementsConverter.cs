using System;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Serializers
{
    /// <summary>
    /// Reads and writes the "elements" array of the block-lot payload as a list of lots. Entries
    /// that are not JSON objects (nulls, stray values) are skipped instead of failing the whole
    /// payload; a single object is read as a one-lot list and a missing array as an empty list.
    /// </summary>
    public class BlockLotsElementsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<Lot>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var lots = new List<Lot>();
            JToken token = JToken.Load(reader);
            IEnumerable<JToken> items = token switch
            {
                JArray array => array,
                JObject single => new[] { single },
                _ => Array.Empty<JToken>()
            };

            foreach (JToken item in items)
            {
                if (item is not JObject lotObject)
                {
                    continue;
                }

                Lot? lot = lotObject.ToObject<Lot>(serializer);
                if (lot != null)
                {
                    lot.Elements ??= new LotModelElement();
                    lots.Add(lot);
                }
            }

            return lots;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (Lot lot in value as IEnumerable<Lot> ?? Array.Empty<Lot>())
            {
                if (lot != null)
                {
                    serializer.Serialize(writer, lot);
                }
            }
            writer.WriteEndArray();
        }
    }
}
