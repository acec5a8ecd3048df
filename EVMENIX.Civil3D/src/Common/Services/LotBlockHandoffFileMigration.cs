/*
 * Reads a handoff file once and hashes those same bytes with SHA-256, so the returned text and
 * hash describe one snapshot. Callers pass that hash to AssignProjectId as expectedSnapshotHash.
 * AssignProjectId checks that the source still has that hash, copies it to a distinct destination
 * that does not already hold it, verifies the copy, and only then runs the caller's persist
 * action. If persisting throws, a copy made by this call is deleted and the exception is rethrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Keeps the original selected handoff byte-identical while importing it into a durable project.
    /// A distinct destination receives one integrity-checked snapshot copy.
    /// </summary>
    public static class LotBlockHandoffFileMigration
    {
        public static string ReadSnapshotText(string path, out string snapshotHash)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using SHA256 sha256 = SHA256.Create();
            // The hash is taken from the raw byte array before decoding, so encoding detection
            // never affects it.
            snapshotHash = FormatSnapshotHash(sha256.ComputeHash(bytes));

            using MemoryStream stream = new MemoryStream(bytes, writable: false);
            using StreamReader reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        public static string ComputeSnapshotHash(string path)
        {
            // A missing file yields null, which never equals a real hash; for the destination this
            // means a copy is needed.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using SHA256 sha256 = SHA256.Create();
            return FormatSnapshotHash(sha256.ComputeHash(stream));
        }

        /// <summary>
        /// Produces lowercase hex without separators, 64 characters for SHA-256, so hashes can be
        /// compared with an ordinal match.
        /// </summary>
        private static string FormatSnapshotHash(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static void AssignProjectId(
            string sourcePath,
            string destinationPath,
            string expectedSnapshotHash,
            Action persistProjectId)
        {
            if (persistProjectId == null)
            {
                throw new ArgumentNullException(nameof(persistProjectId));
            }

            // copiedSnapshot is true only when this call wrote the destination, and it decides
            // whether rollback deletes that file.
            bool copiedSnapshot = PrepareProjectSnapshot(sourcePath, destinationPath, expectedSnapshotHash);

            try
            {
                persistProjectId();
            }
            catch
            {
                if (copiedSnapshot)
                {
                    TryDeletePreparedSnapshot(destinationPath);
                }

                throw;
            }
        }

        public static bool PrepareProjectSnapshot(
            string sourcePath,
            string destinationPath,
            string expectedSnapshotHash)
        {
            // Re-hashing the source here detects edits made after ReadSnapshotText.
            if (!string.Equals(ComputeSnapshotHash(sourcePath), expectedSnapshotHash, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The Civil 3D handoff changed while the project import was processing.");
            }

            // Same path, ignoring case: there is nothing to copy, and returning false means a
            // later failure never deletes the original handoff.
            if (string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The destination already holds identical bytes, so it is left in place and false is
            // returned. Rollback therefore never deletes a file this call did not create.
            if (string.Equals(
                ComputeSnapshotHash(destinationPath),
                expectedSnapshotHash,
                StringComparison.Ordinal))
            {
                return false;
            }

            File.Copy(sourcePath, destinationPath, overwrite: true);
            // Verifies the written copy, which catches a source that changed between the check
            // above and the copy.
            if (!string.Equals(ComputeSnapshotHash(destinationPath), expectedSnapshotHash, StringComparison.Ordinal))
            {
                TryDeletePreparedSnapshot(destinationPath);
                throw new InvalidOperationException("The Civil 3D handoff changed while its project snapshot was being copied.");
            }

            return true;
        }

        public static void TryDeletePreparedSnapshot(string destinationPath)
        {
            try
            {
                File.Delete(destinationPath);
            }
            catch
            {
                // Best-effort cleanup only. The original failure is more important to the caller.
            }
        }
    }
}
