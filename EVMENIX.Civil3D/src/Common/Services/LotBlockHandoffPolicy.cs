/*
 * Serializes an object to JSON with Json.NET through a StringWriter that adds up the UTF-8 byte
 * size of every write and aborts once the total passes a cap. The caller gets the JSON and its
 * size, or no JSON and the size at which writing stopped. The class also formats the user message
 * for the oversized case, and a COM-visible host class hands a fixed message string back through
 * GetMessage.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Bound the immediate CEF/ExecuteScript boundary. This is not a grading
    /// scale tier.
    /// </summary>
    public static class LotBlockHandoffPolicy
    {
        /// <summary>
        /// 300 × 1024 × 1024 = 314,572,800 bytes; FormatOversizedMessage divides by 1024² and shows
        /// 300.0.
        /// </summary>
        public const long DefaultMaxHandoffBytes = 300L * 1024L * 1024L;

        public static bool TrySerializeWithinLimit(
            object value,
            JsonSerializerSettings settings,
            long maxBytes,
            out string json,
            out long payloadBytes)
        {
            // Oversize is signalled by a private exception thrown from inside Serialize; catching
            // only that type lets every other serialization error propagate to the caller.
            var writer = new BoundedUtf8StringWriter(maxBytes);
            try
            {
                using (var jsonWriter = new JsonTextWriter(writer))
                {
                    JsonSerializer.Create(settings).Serialize(jsonWriter, value);
                }

                json = writer.ToString();
                payloadBytes = writer.PayloadBytes;
                return true;
            }
            catch (HandoffSizeLimitExceededException)
            {
                json = null;
                // This is the running total including the chunk that crossed the limit, so it is
                // larger than maxBytes.
                payloadBytes = writer.PayloadBytes;
                return false;
            }
        }

        public static string FormatOversizedMessage()
        {
            return string.Format(
                "Grading cannot open because the drawing exceeded the {0:N1} MiB geometry limit. " +
                "Dense points on existing-elevation layers are a common cause; simplify those source " +
                "features or disable lot/block grading for this testing profile. Chunked transfer is " +
                "tracked in GitHub #2151.",
                DefaultMaxHandoffBytes / (1024d * 1024d));
        }

        private sealed class BoundedUtf8StringWriter : StringWriter
        {
            private readonly long _maxBytes;
            private readonly char[] _singleCharBuffer = new char[1];

            public BoundedUtf8StringWriter(long maxBytes)
            {
                _maxBytes = maxBytes;
            }

            public long PayloadBytes { get; private set; }
            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// The one-character buffer is reused so the byte count needs no allocation per char.
            /// </summary>
            public override void Write(char value)
            {
                _singleCharBuffer[0] = value;
                Count(Encoding.UTF8.GetByteCount(_singleCharBuffer, 0, 1));
                base.Write(value);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                Count(Encoding.UTF8.GetByteCount(buffer, index, count));
                base.Write(buffer, index, count);
            }

            public override void Write(string value)
            {
                // A null string writes nothing and adds no bytes.
                if (value == null) return;
                Count(Encoding.UTF8.GetByteCount(value));
                base.Write(value);
            }

            /// <summary>
            /// The total is checked after adding, and only a strictly greater total throws. With a
            /// cap of 10, writes of 4 and 6 reach exactly 10 and pass; one more byte makes 11 and
            /// throws before base.Write, so the crossing chunk is never appended.
            /// </summary>
            private void Count(int bytes)
            {
                PayloadBytes += bytes;
                if (PayloadBytes > _maxBytes)
                {
                    throw new HandoffSizeLimitExceededException();
                }
            }
        }

        private sealed class HandoffSizeLimitExceededException : Exception
        {
        }
    }

    [ComVisible(true)]
    public sealed class LotBlockHandoffErrorHost
    {
        private readonly string _message;

        public LotBlockHandoffErrorHost(string message)
        {
            // A null message is stored as empty, so GetMessage never returns null.
            _message = message ?? string.Empty;
        }

        public string GetMessage()
        {
            return _message;
        }
    }
}
