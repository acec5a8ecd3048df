using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Keeps the last wrapped-geometry preview payload per drawing, so the wizard asking again for
    /// the same layer selection gets it re-streamed instead of wrapped anew. An entry only counts
    /// while the layer selection (signature) and the drawing (revision epoch and counter of
    /// <see cref="DrawingRevisionTracker"/>) are unchanged; a full 2D or 3D run drops the entry.
    /// </summary>
    public static class WrapPreviewCache
    {
        private sealed class Entry
        {
            public string Signature = string.Empty;
            public string PayloadJson = string.Empty;
            public string StreamId = string.Empty;
            public string? Epoch;
            public long Revision;
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A stable hash of the selection: roles and their layer values are compared without case
        /// and sorted, so the same choice in another order gives the same signature. The project
        /// name and the wizard mode are part of it.
        /// </summary>
        public static string ComputeSignature(Dictionary<string, List<string>> selection, string? projectName, string? wizardMode)
        {
            var builder = new StringBuilder();
            builder.Append("project=").Append(projectName ?? string.Empty).Append('\n');
            builder.Append("mode=").Append(wizardMode ?? string.Empty).Append('\n');

            foreach (var role in (selection ?? new Dictionary<string, List<string>>())
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase))
            {
                var values = (role.Value ?? new List<string>())
                    .Where(v => !string.IsNullOrEmpty(v))
                    .Select(v => v.ToUpperInvariant())
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(v => v, StringComparer.Ordinal);
                builder.Append(role.Key?.ToUpperInvariant() ?? string.Empty)
                    .Append('=')
                    .Append(string.Join("|", values))
                    .Append('\n');
            }

            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Finds the stored payload and its stream id for the drawing. A hit needs the same
        /// signature, a tracked epoch (edits to an untracked drawing cannot be seen, so nothing
        /// cached for it is trusted) and the same revision counter.
        /// </summary>
        public static bool TryGet(string? document, string signature, string? epoch, long revision, out string? payloadJson, out string? streamId)
        {
            payloadJson = null;
            streamId = null;
            if (string.IsNullOrEmpty(document) || string.IsNullOrEmpty(epoch))
            {
                return false;
            }

            lock (_lock)
            {
                if (!_entries.TryGetValue(document, out var entry)
                    || !string.Equals(entry.Signature, signature, StringComparison.Ordinal)
                    || !string.Equals(entry.Epoch, epoch, StringComparison.Ordinal)
                    || entry.Revision != revision)
                {
                    return false;
                }

                payloadJson = entry.PayloadJson;
                streamId = entry.StreamId;
                return true;
            }
        }

        /// <summary>
        /// The stored payload of the drawing when it is still current for the drawing as it is now
        /// (whatever selection it was made for); used to show the last preview when the wizard opens.
        /// </summary>
        public static bool TryGetCurrent(string? document, out string? payloadJson)
        {
            payloadJson = null;
            if (string.IsNullOrEmpty(document))
            {
                return false;
            }

            var epoch = DrawingRevisionTracker.CurrentEpoch(document);
            var revision = DrawingRevisionTracker.CurrentRevision(document);
            lock (_lock)
            {
                if (string.IsNullOrEmpty(epoch)
                    || !_entries.TryGetValue(document, out var entry)
                    || !string.Equals(entry.Epoch, epoch, StringComparison.Ordinal)
                    || entry.Revision != revision)
                {
                    return false;
                }

                payloadJson = entry.PayloadJson;
                return true;
            }
        }

        /// <summary>
        /// Stores the payload for the drawing, replacing its earlier entry.
        /// </summary>
        public static void Store(string? document, string signature, string payloadJson, string streamId, string? epoch, long revision)
        {
            if (string.IsNullOrEmpty(document) || payloadJson == null)
            {
                return;
            }

            lock (_lock)
            {
                _entries[document] = new Entry
                {
                    Signature = signature ?? string.Empty,
                    PayloadJson = payloadJson,
                    StreamId = streamId ?? string.Empty,
                    Epoch = epoch,
                    Revision = revision
                };
            }
        }

        /// <summary>
        /// Drops the entry of the drawing (a run that changes the drawing calls this first).
        /// </summary>
        public static void Invalidate(string? document)
        {
            if (string.IsNullOrEmpty(document))
            {
                return;
            }

            lock (_lock)
            {
                _entries.Remove(document);
            }
        }
    }
}
