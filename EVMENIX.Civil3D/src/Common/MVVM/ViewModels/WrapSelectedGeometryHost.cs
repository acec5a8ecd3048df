using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>COM host object exposing the latest wrapped-geometry preview to page script.</summary>
    [ComVisible(true)]
    public sealed class WrapSelectedGeometryHost
    {
        private readonly string _payloadJson;
        private readonly string _streamId;

        /// <summary>A null payload or stream id becomes an empty string.</summary>
        public WrapSelectedGeometryHost(string payloadJson, string streamId)
        {
            _payloadJson = payloadJson ?? string.Empty;
            _streamId = streamId ?? string.Empty;
        }

        /// <summary>The preview JSON (see Services.WrapSelectedGeometryPayload).</summary>
        public string GetPayload()
        {
            return _payloadJson;
        }

        /// <summary>The stream id the payload was announced with.</summary>
        public string GetStreamId()
        {
            return _streamId;
        }
    }
}
