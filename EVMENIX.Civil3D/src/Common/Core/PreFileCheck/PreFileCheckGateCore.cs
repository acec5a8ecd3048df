using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Pure decision logic for the pre-file-check gate. Given an in-memory pre-check result record
    /// plus the current drawing/selection state, resolves a <see cref="PreFileCheckGateDecision"/>
    /// without any Autodesk/file I/O or UI — every branch is unit-testable.
    /// </summary>
    public static class PreFileCheckGateCore
    {
        /// <summary>
        /// Master on/off switch for enforcing the gate on gated commands.
        /// </summary>
        public static bool EnforceOnGatedCommands { get; set; }

        /// <summary>
        /// Pure decision function. Priority order is preserved: never-run beats blocked, blocked beats
        /// stale, stale beats scope-expanded.
        /// </summary>
        public static PreFileCheckGateDecision Decide(
            EVMENIX.Civil3D.Common.Dtos.PreFileCheckResultSummary record,
            string currentHandseed,
            IReadOnlyCollection<string> pendingLayers)
        {
            // 1. No record, or a record that never materialized a content hash → cannot enforce.
            if (record == null || string.IsNullOrWhiteSpace(record.ContentHash))
            {
                // A record with no content hash counts as never run even if other fields are
                // filled, because a check that never finished cannot vouch for the drawing.
                return new PreFileCheckGateDecision
                {
                    Status = PreFileCheckGateStatus.NeverRun,
                    Title = "Pre File Check Required",
                    Message = "This drawing has not passed the DRTWRK pre file check. Run the pre file check and resolve every blocking issue before running 2D, 3D or grading."
                };
            }

            // 2. Last pre file check found blocking issues → hard block.
            if (!record.Passed)
            {
                // Defect details are copied only for Blocked; the other outcomes leave the count
                // at 0 and the map empty.
                return new PreFileCheckGateDecision
                {
                    Status = PreFileCheckGateStatus.Blocked,
                    Title = "Blocking Issues Found",
                    Message = BuildBlockedMessage(record),
                    HardDefectCount = record.HardDefectCount,
                    HardDefectsByRule = record.HardDefectsByRule ?? new Dictionary<string, int>(),
                    RanAtUtc = record.RanAtUtc
                };
            }

            // 3. The drawing mutated (handseed advanced) since the check ran → stale, re-check.
            // If either handseed is unreadable we cannot compare — treat as not-stale (fail open).
            if (!string.IsNullOrEmpty(record.HandseedAtCheck)
                && !string.IsNullOrEmpty(currentHandseed)
                && !string.Equals(record.HandseedAtCheck, currentHandseed, StringComparison.OrdinalIgnoreCase))
            {
                // Handseeds are compared as strings ignoring case, so "1A2F" and "1a2f" count as
                // the same drawing state.
                return new PreFileCheckGateDecision
                {
                    Status = PreFileCheckGateStatus.Stale,
                    Title = "Drawing Changed",
                    Message = $"This drawing has changed since the last pre file check ({FormatRanAt(record.RanAtUtc)}). Re-run the pre file check so the changes are validated.",
                    RanAtUtc = record.RanAtUtc
                };
            }

            // 4. Coverage: every selected layer must have been swept by the last pre file check.
            if (pendingLayers != null && pendingLayers.Count > 0 && record.CheckedLayers != null)
            {
                // A null CheckedLayers skips coverage (fail open), while an empty list marks every
                // pending layer as uncovered.
                var checkedSet = new HashSet<string>(record.CheckedLayers, StringComparer.OrdinalIgnoreCase);
                // For example, with pending {Curb, EOP} and checked {curb}, uncovered is [EOP] and
                // the command is blocked until the check is re-run with EOP included.
                var uncovered = pendingLayers
                    .Where(l => !string.IsNullOrWhiteSpace(l) && !checkedSet.Contains(l))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (uncovered.Count > 0)
                {
                    // Coverage runs last, so a drawing that is both stale and missing layers is
                    // reported only as Stale.
                    return new PreFileCheckGateDecision
                    {
                        Status = PreFileCheckGateStatus.ScopeExpanded,
                        Title = "Layers Not Checked",
                        Message = $"Layer(s) {string.Join(", ", uncovered)} were not covered by the last pre file check. Re-run the pre file check with these layers selected.",
                        RanAtUtc = record.RanAtUtc
                    };
                }
            }

            // 5. All clear.
            return new PreFileCheckGateDecision { Status = PreFileCheckGateStatus.Allowed };
        }

        /// <summary>Fail-closed result used when state cannot be read.</summary>
        public static PreFileCheckGateDecision Indeterminate() => new PreFileCheckGateDecision
        {
            Status = PreFileCheckGateStatus.Indeterminate,
            Title = "Pre File Check Could Not Be Verified",
            Message = "DRTWRK could not verify this drawing's pre-file-check status. Run the pre file check to continue."
        };

        private static string BuildBlockedMessage(EVMENIX.Civil3D.Common.Dtos.PreFileCheckResultSummary record)
        {
            // Rules with the most defects come first, for example "• Gap × 5" before "• Overlap ×
            // 2". An empty map leaves a blank breakdown, but the count line still appears.
            var byRule = record.HardDefectsByRule ?? new Dictionary<string, int>();
            var lines = byRule
                .OrderByDescending(kvp => kvp.Value)
                .Select(kvp => $"• {kvp.Key} × {kvp.Value}");
            var breakdown = string.Join("\n", lines);

            return $"The last pre file check found {record.HardDefectCount} blocking issue(s):\n{breakdown}\n\n" +
                   "Resolve them in the drawing, then re-run the pre file check.";
        }

        private static string FormatRanAt(DateTime? ranAtUtc)
        {
            if (!ranAtUtc.HasValue)
            {
                return "unknown time";
            }

            // The stored UTC time is shown in the machine's local zone using the current culture's
            // short date and time pattern.
            return ranAtUtc.Value.ToLocalTime().ToString("g");
        }
    }
}
