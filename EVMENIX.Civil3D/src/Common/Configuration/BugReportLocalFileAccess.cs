/*
 * Gives read access to bug-report attachment files only through ids listed in a fixed id-to-path
 * map, so callers pass ids and never paths. A caller can check an id, ask for its file size, or
 * read the file back in base64-encoded slices of at most 8 MiB. Each read looks the id up again
 * and checks that the file still exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EVMENIX.Civil3D.Common.Configuration
{
    internal sealed class BugReportLocalFileAccess
    {
        /// <summary>
        /// Upper bound on one slice is 8 * 1024 * 1024 = 8,388,608 bytes. It is checked before the
        /// buffer is allocated.
        /// </summary>
        internal const int MaxSliceBytes = 8 * 1024 * 1024;

        private readonly IReadOnlyDictionary<string, string> _attachmentPaths;

        internal BugReportLocalFileAccess(IReadOnlyDictionary<string, string> attachmentPaths)
        {
            // A null map throws. The map is stored as given, not copied.
            _attachmentPaths = attachmentPaths ?? throw new ArgumentNullException(nameof(attachmentPaths));
        }

        internal long GetFileSizeBytes(string attachmentId)
        {
            string path = ResolveAttachmentPath(attachmentId);
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// Returns false instead of throwing in the cases that ResolveAttachmentPath rejects.
        /// </summary>
        internal bool IsAllowedAttachmentId(string attachmentId)
        {
            return !string.IsNullOrWhiteSpace(attachmentId)
                && _attachmentPaths.ContainsKey(attachmentId)
                && File.Exists(_attachmentPaths[attachmentId]);
        }

        /// <summary>
        /// Returns up to length bytes starting at offset, base64-encoded, and returns fewer near
        /// the end of the file. Example: for a 10-byte file, offset 6 and length 8 leave 4
        /// remaining bytes, so 4 bytes are read and a trimmed 4-byte array is encoded.
        /// </summary>
        internal string ReadBase64Slice(string attachmentId, long offset, int length)
        {
            if (length <= 0 || length > MaxSliceBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            string path = ResolveAttachmentPath(attachmentId);
            byte[] buffer = new byte[length];
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // An offset equal to the file length passes this check. It then fails the
            // remaining-bytes check below with an EndOfStreamException.
            if (offset < 0 || offset > stream.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            stream.Seek(offset, SeekOrigin.Begin);
            long remainingBytes = stream.Length - offset;
            if (remainingBytes <= 0)
            {
                throw new EndOfStreamException("Bug report file slice offset is at end of file.");
            }

            int requestedLength = (int)Math.Min(length, remainingBytes);
            int totalRead = 0;
            // Stream.Read may return fewer bytes than asked for, so the loop runs until the
            // requested count is filled. A zero read before that point throws an IOException.
            while (totalRead < requestedLength)
            {
                int read = stream.Read(buffer, totalRead, requestedLength - totalRead);
                if (read <= 0)
                {
                    throw new IOException("Incomplete bug report file slice read.");
                }

                totalRead += read;
            }

            if (totalRead == length)
            {
                return Convert.ToBase64String(buffer);
            }

            byte[] trimmed = new byte[totalRead];
            Array.Copy(buffer, trimmed, totalRead);
            return Convert.ToBase64String(trimmed);
        }

        /// <summary>
        /// Every failure throws the same UnauthorizedAccessException: a blank id, an unknown id, a
        /// blank mapped path or a missing file. As a result, an unknown id and a deleted file look
        /// the same to the caller.
        /// </summary>
        private string ResolveAttachmentPath(string attachmentId)
        {
            if (string.IsNullOrWhiteSpace(attachmentId)
                || !_attachmentPaths.TryGetValue(attachmentId, out string? path)
                || string.IsNullOrWhiteSpace(path)
                || !File.Exists(path))
            {
                throw new UnauthorizedAccessException("The bug report attachment id is not allowed.");
            }

            return path;
        }
    }
}
