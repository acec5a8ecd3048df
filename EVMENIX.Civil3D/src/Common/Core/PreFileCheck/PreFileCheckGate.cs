using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Static entry point that touches the live document; all decision rules live in
    /// PreFileCheckGateCore so they can be exercised without AutoCAD.
    /// </summary>
    public static class PreFileCheckGate
    {

        /// <summary>
        /// Evaluates whether a gated wizard is allowed to run against the given document.
        /// Reads the document's pre-file-check record and resolves the wizard's pending Layer
        /// Configuration (2D only) before delegating to <see cref="PreFileCheckGateCore.Decide"/>.
        /// Never throws: any failure while reading state resolves to <see cref="PreFileCheckGateStatus.Indeterminate"/>
        /// (fail-closed) so a broken gate never lets an unchecked drawing through by accident.
        /// </summary>
        public static PreFileCheckGateDecision Evaluate(Autodesk.AutoCAD.ApplicationServices.Document doc, GatedCommand command)
        {
            try
            {
                // A missing document cannot be checked, so it is treated like unreadable state
                // rather than as never-run.
                if (doc == null)
                {
                    return PreFileCheckGateCore.Indeterminate();
                }

                // The record is read under the drawing's project id, unset in a new session until
                // resolved from the drawing.
                Services.PersistentFileIdService.GetOrCreatePersistentFileId(doc);
                var record = new GradingFeatureLineFilesOperations(doc).ReadPreFileCheckMetadata();
                // The handseed is the next handle the database will hand out, so it moves forward
                // when objects are added; comparing it with the value saved at check time is how
                // staleness is detected. A null Database yields a null string, which Decide treats
                // as not comparable.
                var currentHandseed = doc.Database?.Handseed.ToString();
                // Grading returns an empty set here, which skips the coverage step in Decide
                // entirely.
                var pendingLayers = ResolvePendingLayers(doc, command);

                return PreFileCheckGateCore.Decide(record, currentHandseed, pendingLayers);
            }
            catch (Exception ex)
            {
                // Every failure is reported only at debug level and turned into Indeterminate,
                // which IsAllowed treats as not allowed.
                EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug($"\nPreFileCheckGate.Evaluate failed — failing closed: {ex.Message}");
                return PreFileCheckGateCore.Indeterminate();
            }
        }

        /// <summary>
        /// Resolves the selected-layer set the gate enforces coverage against. For grading the
        /// coverage check does not apply (returns empty). For 2D, the wizard's pending Layer
        /// Configuration is flattened from its <c>JsonName → selected layer names</c> tree to a
        /// distinct, non-blank list.
        /// </summary>
        private static IReadOnlyCollection<string> ResolvePendingLayers(Autodesk.AutoCAD.ApplicationServices.Document doc, GatedCommand command)
        {
            if (command == GatedCommand.Grading)
            {
                return System.Array.Empty<string>();
            }

            // Only the 2D wizard has a pending layer configuration; 3D still goes through this
            // lookup because only Grading is excluded above.
            var payload = EVMENIX.Civil3D.Common.Services.WizardStateService.GetPendingWizard2DPayload(doc);
            var layers = payload?.Layers;
            if (layers == null)
            {
                return System.Array.Empty<string>();
            }

            // Null name lists are treated as empty, and blank names are dropped. Duplicates are
            // removed ignoring case, so "CURB" and "curb" count as one layer, matching the
            // case-insensitive lookup in Decide.
            return layers.Values
                .SelectMany(names => names ?? new System.Collections.Generic.List<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Result of evaluating the pre-file-check gate for a gated command (2D/3D/grading).
    /// </summary>
    public sealed class PreFileCheckGateDecision
    {
        /// <summary>
        /// Only Allowed permits the command; every other status, Indeterminate included, blocks it.
        /// </summary>
        public PreFileCheckGateStatus Status { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        /// <summary>Total hard defects recorded by the last pre file check (0 when passed).</summary>
        public int HardDefectCount { get; set; }

        /// <summary>
        /// Never null by default; Decide replaces a null map on the record with an empty one as
        /// well.
        /// </summary>
        public Dictionary<string, int> HardDefectsByRule { get; set; } = new Dictionary<string, int>();

        /// <summary>UTC timestamp of the recorded check, when available.</summary>
        public DateTime? RanAtUtc { get; set; }

        /// <summary>Convenience: the command may proceed.</summary>
        public bool IsAllowed => Status == PreFileCheckGateStatus.Allowed;
    }

}
