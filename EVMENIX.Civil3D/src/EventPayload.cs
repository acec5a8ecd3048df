using System;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Represents the structured payload that is sent back to the plugin.
/// Field names are defined once so callers can rely on strongly-typed properties
/// (and <see cref="JsonPropertyAttribute"/> handles the camelCase to PascalCase mapping).
/// </summary>
public class EventPayload
{
	[JsonProperty("action")]
	public string Action { get; set; }

	[JsonProperty("layerName")]
	[JsonConverter(typeof(SingleOrArrayConverter))]
	public List<string> LayerNames { get; set; }

	[JsonProperty("layerType")]
	public string LayerType { get; set; }

	[JsonProperty("sendTriggered")]
	public bool SendTriggered { get; set; }

	[JsonProperty("layerIndex")]
	public int? LayerIndex { get; set; }

	[JsonProperty("nameIndex")]
	public int? NameIndex { get; set; }

	[JsonProperty("enablePropertyLineEntityValidation")]
	public bool? EnablePropertyLineEntityValidation { get; set; }

	[JsonProperty("wizardSiteName")]
	public string WizardSiteName { get; set; }

	[JsonProperty("handle")]
	public string Handle { get; set; }

	[JsonProperty("documentName")]
	public string DocumentName { get; set; }

	[JsonProperty("documentSessionId")]
	public string DocumentSessionId { get; set; }

	[JsonProperty("startPoint")]
	public BoundaryPointSnapshot StartPoint { get; set; }

	[JsonProperty("endPoint")]
	public BoundaryPointSnapshot EndPoint { get; set; }
}

/// <summary>
/// JSON converter that lets a single string be read as a one-element list (handy for <c>layerName</c>).
/// </summary>
public class SingleOrArrayConverter : JsonConverter<List<string>>
{
	public override List<string> ReadJson(JsonReader reader, Type objectType, List<string> existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		JToken token = JToken.Load(reader);
		if (token.Type == JTokenType.Array)
		{
			return token.ToObject<List<string>>();
		}
		else if (token.Type == JTokenType.String)
		{
			// A single string becomes a one-element list, so readers always deal with a list.
			return new List<string> { token.ToObject<string>() };
		}
		// Null, numbers or objects give an empty list rather than null, so an explicit null never
		// leaves LayerNames null.
		return new List<string>();
	}

	public override void WriteJson(JsonWriter writer, List<string> value, JsonSerializer serializer)
	{
		// Always writes an array, even when the value was read from a single string.
		serializer.Serialize(writer, value);
	}
}
