using EVMENIX.Civil3D.Common.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Core.FileCheck
{
    /// <summary>Whether the drawing's last file check still gates the current state.</summary>
    public enum FileCheckGateStatus
    {
        Allowed,
        NeverRun,
        Blocked,
        Stale,
        ScopeExpanded,
        Indeterminate
    }

    /// <summary>
    /// The gate's answer for one gated-command entry (findings 3b-p3 lock #55):
    /// a status, the user-facing title/message to show when blocked, and the
    /// per-rule hard-defect counts the blocked message drives from (never
    /// re-scanned geometry — FILECHECK-001 § Persistence).
    /// </summary>
    public sealed class FileCheckGateDecision
    {
        /// <summary>Gate outcome for this evaluation.</summary>
        public FileCheckGateStatus Status { get; set; }

        /// <summary>User-facing dialog title used by command wrappers when blocked.</summary>
        public string Title { get; set; }

        /// <summary>User-facing dialog message; must never contain worker/debug exception details.</summary>
        public string Message { get; set; }

        /// <summary>Total hard-defect count from the last check, shown back by the blocked message.</summary>
        public int HardDefectCount { get; set; }

        /// <summary>Timestamp of the last check, shown back by the blocked message; null when none has ever run.</summary>
        public DateTime? RanAtUtc { get; set; }

        /// <summary><c>true</c> only when <see cref="Status"/> is <see cref="FileCheckGateStatus.Allowed"/>.</summary>
        public bool IsAllowed => Status == FileCheckGateStatus.Allowed;

        /// <summary>Hard-defect count per rule from the last check (3a-6 wording cue).</summary>
        public Dictionary<string, int> HardDefectsByRule { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Headless evaluation core for <c>FileCheckGate</c> (findings 3b-p3).
    /// </summary>
    public static class FileCheckGateCore
    {
        /// <summary>
        /// Enforcement flag for the gate on the gated commands — <c>false</c> by default.
        /// </summary>
        public static bool EnforceOnGatedCommands { get; set; } = false;

        /// <summary>
        /// Pure core: summary (null = never run) + current handseed + pending
        /// payload layers (empty only when the command has no pending payload)
        /// → status.
        /// </summary>
        /// <param name="record">The persisted record's pass flag + check inputs, or null when no check has ever run on this drawing.</param>
        /// <param name="currentHandseed">The drawing's current handseed, or null/empty when unavailable — skips the stale-handseed check.</param>
        /// <param name="pendingLayers">Layers the pending payload maps, or empty when there is no pending payload — skips the pending-layer coverage check.</param>
        public static FileCheckGateDecision Decide(
            FileCheckResultSummary record,
            string currentHandseed,
            IReadOnlyCollection<string> pendingLayers)
        {
            // Never run / no summary is stored: NeverRun (findings 3b-p3).
            if (record == null || string.IsNullOrWhiteSpace(record.ContentHash))
            {
                // A blank ContentHash counts as never run, so a summary saved without a hash still
                // needs a fresh check.
                return new FileCheckGateDecision
                {
                    Status = FileCheckGateStatus.NeverRun,
                    Title = "File Check Required",
                    Message = "This drawing has not passed the DRTWRK file check. Run the file check and resolve every blocking issue before running 2D, 3D or grading."
                };
            }

            // A failed check blocks before the handseed is compared, so editing the drawing alone
            // does not lift a block; only a passing re-run does.
            if (!record.Passed)
            {
                return new FileCheckGateDecision
                {
                    Status = FileCheckGateStatus.Blocked,
                    Title = "Blocking Issues Found",
                    Message = BuildBlockedMessage(record),
                    HardDefectCount = record.HardDefectCount,
                    HardDefectsByRule = record.HardDefectsByRule ?? new Dictionary<string, int>(),
                    RanAtUtc = record.RanAtUtc
                };
            }

            // Staleness is checked only when both handseeds are known; if either is missing the
            // check is skipped and the result can still be Allowed.
            if (!string.IsNullOrEmpty(record.HandseedAtCheck)
                && !string.IsNullOrEmpty(currentHandseed)
                && !string.Equals(record.HandseedAtCheck, currentHandseed, StringComparison.OrdinalIgnoreCase))
            {
                return new FileCheckGateDecision
                {
                    Status = FileCheckGateStatus.Stale,
                    Title = "Drawing Changed",
                    Message = $"This drawing has changed since the last file check ({FormatRanAt(record.RanAtUtc)}). Re-run the file check so the changes are validated.",
                    RanAtUtc = record.RanAtUtc
                };
            }

            // Pending-payload coverage (findings 3b-p3 lock #39): a passing
            // check covering the current drawing does not cover a pending payload
            // referencing layers the check never looked at.
            if (pendingLayers != null && pendingLayers.Count > 0 && record.CheckedLayers != null)
            {
                // Layer names compare case-insensitively, the same as in ResolvePendingLayers.
                var checkedSet = new HashSet<string>(record.CheckedLayers, StringComparer.OrdinalIgnoreCase);
                // For example, pending {A, B} with checked {a} gives uncovered = [B], and the
                // status is ScopeExpanded.
                var uncovered = pendingLayers
                    .Where(l => !string.IsNullOrWhiteSpace(l) && !checkedSet.Contains(l))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (uncovered.Count > 0)
                {
                    return new FileCheckGateDecision
                    {
                        Status = FileCheckGateStatus.ScopeExpanded,
                        Title = "Layers Not Checked",
                        Message = $"Layer(s) {string.Join(", ", uncovered)} were not covered by the last file check. Re-run the file check with these layers selected.",
                        RanAtUtc = record.RanAtUtc
                    };
                }
            }

            // Reached only when the check exists, passed, is not stale and covers every pending
            // layer.
            return new FileCheckGateDecision { Status = FileCheckGateStatus.Allowed };
        }

        /// <summary>
        /// Conservative answer for an unreadable/corrupted record (findings 3b-p3).
        /// </summary>
        public static FileCheckGateDecision Indeterminate()
        {
            return new FileCheckGateDecision
            {
                Status = FileCheckGateStatus.Indeterminate,
                Title = "File Check Could Not Be Verified",
                Message = "DRTWRK could not verify this drawing's file-check status. Run the file check to continue."
            };
        }

        private static string BuildBlockedMessage(FileCheckResultSummary record)
        {
            // Rules are listed largest count first. For example, {NakedNode:3, Overlap:5} gives "•
            // Overlap × 5" then "• NakedNode × 3"; ties keep dictionary order.
            var breakdown = (record.HardDefectsByRule ?? new Dictionary<string, int>())
                .OrderByDescending(kvp => kvp.Value)
                .Select(kvp => $"• {kvp.Key} × {kvp.Value}");
            string breakdownLines = string.Join("\n", breakdown);
            // The total comes from the stored HardDefectCount and is not re-summed, so it shows
            // the stored value even if it differs from the breakdown.
            return $"The last file check found {record.HardDefectCount} blocking issue(s):\n{breakdownLines}\n\nResolve them in the drawing, then re-run the file check.";
        }

        private static string FormatRanAt(DateTime? ranAtUtc)
        {
            if (!ranAtUtc.HasValue)
                return "unknown time";

            // Shown in local time with the current culture's short date and time format.
            return ranAtUtc.Value.ToLocalTime().ToString("g");
        }
    }
}
