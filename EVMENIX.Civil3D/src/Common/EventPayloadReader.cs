using System;
using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common
{
	/// <summary>
	/// Utility for extracting typed data from event payloads.
	/// The payloads may reach the plugin as <see cref="JObject"/> instances; use the helpers below to avoid
	/// repeating brittle <c>payload["..."]</c> lines throughout the codebase.
	/// </summary>
	public static class EventPayloadReader
	{
		/// <summary>
		/// Lookup order is raw "layerType" first, then typed deserialization, which for the same
		/// key only differs when the token is present but null.
		/// </summary>
		public static string GetLayerType(object payload)
		{
			if (payload == null)
			{
				return null;
			}

			if (payload is JObject jObject)
			{
				return jObject["layerType"]?.ToString() ?? jObject.ToObject<EventPayload>()?.LayerType;
			}

			// Catches JToken objects other than JObject. Arrays and scalars fall through to null.
			if (payload is JToken token && token.Type == JTokenType.Object)
			{
				return token["layerType"]?.ToString();
			}

			// Malformed JSON yields null rather than an exception. Valid JSON that is not an
			// object throws JsonReaderException, which the JsonException catch also swallows.
			if (payload is string jsonString && !string.IsNullOrWhiteSpace(jsonString))
			{
				try
				{
					var parsed = JObject.Parse(jsonString);
					return parsed["layerType"]?.ToString();
				}
				catch (JsonException)
				{
					// Ignore malformed JSON strings and fall through to null below.
				}
			}

			return null;
		}

		/// <summary>
		/// Only object tokens are deserialized. A raw JSON string returns null here, unlike
		/// GetLayerType.
		/// </summary>
		public static EventPayload TryDeserialize(object payload)
		{
			if (payload == null)
			{
				return null;
			}

			if (payload is JObject jObject)
			{
				return jObject.ToObject<EventPayload>();
			}

			if (payload is JToken token && token.Type == JTokenType.Object)
			{
				return token.ToObject<EventPayload>();
			}

			return null;
		}

		public static string GetSingleLayerName(object payload)
		{
			var typed = TryDeserialize(payload);
			// Blank names are skipped, so ["", "A"] gives "A". An all-blank list falls back to the
			// raw field below.
			var fromList = typed?.LayerNames?.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
			if (!string.IsNullOrWhiteSpace(fromList))
			{
				return fromList;
			}

			if (payload is JObject jObject)
			{
				// Reached when "layerName" was absent or empty. A blank value may still be
				// returned from here.
				return jObject["layerName"]?.ToString();
			}

			if (payload is JToken token && token.Type == JTokenType.Object)
			{
				return token["layerName"]?.ToString();
			}

			return null;
		}
	}
}
