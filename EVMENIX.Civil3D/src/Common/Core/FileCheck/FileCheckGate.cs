using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Core.FileCheck
{
    /// <summary>
    /// The three gated entry points (findings 3b-p3 lock #55): the three
    /// <c>ApplyWizard</c> commands only.
    /// </summary>
    public enum GatedCommand
    {
        TwoDim,
        ThreeDim,
        Grading
    }

    /// <summary>
    /// FileCheck's drawing-level gate: evaluates the persisted file-check summary
    /// against the current drawing state through <see cref="FileCheckGateCore"/>.
    /// </summary>
    public static class FileCheckGate
    {
        /// <summary>
        /// Reads the persisted <see cref="FileCheckResultSummary"/>, the current
        /// handseed, and the pending payload, then delegates to
        /// <see cref="FileCheckGateCore.Decide"/> — never throws (findings 3b-p3).
        /// </summary>
        /// <param name="doc">The active Civil 3D document.</param>
        /// <param name="command">Which of the three gated commands is being evaluated — <see cref="GatedCommand.Grading"/> has no pending layers.</param>
        public static FileCheckGateDecision Evaluate(Document doc, GatedCommand command)
        {
            try
            {
                // With no document the state cannot be read, so the gate returns Indeterminate,
                // which is not Allowed.
                if (doc == null)
                    return FileCheckGateCore.Indeterminate();

                var fileOps = new GradingFeatureLineFilesOperations(doc);
                FileCheckResultSummary record = fileOps.ReadFileCheckMetadata();
                // Handseed grows as new objects get handles, so a change suggests new objects;
                // edits to existing objects leave it the same.
                string currentHandseed = doc.Database?.Handseed.ToString();
                IReadOnlyCollection<string> pendingLayers = ResolvePendingLayers(doc, command);

                return FileCheckGateCore.Decide(record, currentHandseed, pendingLayers);
            }
            catch (Exception ex)
            {
                // Any failure, including an unreadable record, is logged and returns
                // Indeterminate, so errors block rather than allow.
                GradingFeatureLinesLogger.Debug(
                    $"\nFileCheckGate.Evaluate failed — failing closed: {ex.Message}");
                return FileCheckGateCore.Indeterminate();
            }
        }

        private static IReadOnlyCollection<string> ResolvePendingLayers(
            Document doc, GatedCommand command)
        {
            // Grading has no pending wizard payload, so layer coverage is never checked for it.
            if (command == GatedCommand.Grading)
                return Array.Empty<string>();

            LayerConfiguration payload = WizardStateService.GetPendingWizard2DPayload(doc);
            if (payload?.Layers == null)
                return Array.Empty<string>();

            // Flattens every payload entry's layer names, skipping null lists and blank names and
            // removing case-insensitive duplicates.
            return payload.Layers.Values
                .SelectMany(v => v ?? new List<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
