using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// A message the web UI posts to the plug-in through WebView2 (<c>window.chrome.webview.postMessage</c>).
    /// <see cref="Type"/> names the action; the other fields are the payloads the handlers read for it.
    /// Property names match the page's camelCase JSON without regard to case.
    /// </summary>
    public class EventData
    {
        /// <summary>
        /// The message kind, for example "Submit", "Close", "Run2D" or "AuthSessionAvailable".
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// The message's object payload, kept as the parsed JSON token (usually a <c>JObject</c>).
        /// </summary>
        [JsonProperty("object")]
        public object Object { get; set; }

        /// <summary>
        /// The message's on/off payload, for example for "Reprocess" and "SetAutoFocus".
        /// </summary>
        [JsonProperty("value")]
        public bool Value { get; set; }

        /// <summary>
        /// The layer payload of wizard messages, read through <see cref="EventPayloadReader"/>.
        /// </summary>
        [JsonProperty("eventPayload")]
        public object EventPayload { get; set; }

        /// <summary>
        /// The web UI's own session id, recorded for telemetry.
        /// </summary>
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        /// <summary>
        /// The signed-in user's identity as the web UI knows it, recorded for telemetry.
        /// </summary>
        [JsonProperty("distinctId")]
        public string DistinctId { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("companyId")]
        public string CompanyId { get; set; }

        [JsonProperty("userType")]
        public string UserType { get; set; }
    }
}
