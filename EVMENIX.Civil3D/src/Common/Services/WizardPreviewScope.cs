using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Decides which of the selected layers the wizard's geometry preview wraps, by wizard mode
    /// (the wizard the page belongs to: 2D checks, 3D checks or pre file check).
    /// </summary>
    public static class WizardPreviewScope
    {
        /// <summary>Mode of the 2D checks wizard.</summary>
        public const string Mode2D = "2D";

        /// <summary>Mode of the 3D checks wizard.</summary>
        public const string Mode3D = "3D";

        /// <summary>Mode of the pre file check wizard.</summary>
        public const string ModePreFileCheck = "PRE_FILE_CHECK";

        /// <summary>
        /// Brings the spellings of one mode to one name ("2d", "2d-checks", "2D" → "2D"; the same
        /// for 3D and the pre file check), matching the line-work types of the wizard paths. A
        /// missing mode stays null; an unknown one is kept trimmed and upper-cased.
        /// </summary>
        public static string? Normalize(string? wizardMode)
        {
            if (string.IsNullOrWhiteSpace(wizardMode))
            {
                return null;
            }

            var compact = new string(wizardMode.Trim()
                .Where(c => c != '-' && c != '_' && c != ' ')
                .ToArray())
                .ToUpperInvariant();

            if (compact.StartsWith("PREFILECHECK", StringComparison.Ordinal))
            {
                return ModePreFileCheck;
            }

            if (compact.StartsWith("3D", StringComparison.Ordinal) || compact == "LINEWORK3D")
            {
                return Mode3D;
            }

            if (compact.StartsWith("2D", StringComparison.Ordinal) || compact == "LINEWORK2D")
            {
                return Mode2D;
            }

            return wizardMode.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The part of the selection the preview wraps: roles without layers and the internal
        /// invalid-flag layers (which the work always adds) are left out, and in the pre file
        /// check mode only the roles that check knows are kept. The lists are copied, so the work's
        /// own selection is never changed.
        /// </summary>
        public static Dictionary<string, List<LayerModel>> FilterSelection(
            Dictionary<string, List<LayerModel>> selectedLayers,
            string? wizardMode)
        {
            var result = new Dictionary<string, List<LayerModel>>(StringComparer.OrdinalIgnoreCase);
            if (selectedLayers == null)
            {
                return result;
            }

            HashSet<string>? allowedRoles = null;
            if (string.Equals(Normalize(wizardMode), ModePreFileCheck, StringComparison.Ordinal))
            {
                allowedRoles = new HashSet<string>(
                    PreFileCheckLayerVocabulary.All.Select(v => v.JsonName),
                    StringComparer.OrdinalIgnoreCase);
            }

            foreach (var entry in selectedLayers)
            {
                if (string.IsNullOrEmpty(entry.Key) || IsInternalInvalidLayerRole(entry.Key))
                {
                    continue;
                }

                if (allowedRoles != null && !allowedRoles.Contains(entry.Key))
                {
                    continue;
                }

                var layers = entry.Value?
                    .Where(layer => layer != null && !string.IsNullOrEmpty(layer.Value))
                    .ToList();
                if (layers == null || layers.Count == 0)
                {
                    continue;
                }

                result[entry.Key] = layers;
            }

            return result;
        }

        private static bool IsInternalInvalidLayerRole(string role)
        {
            return string.Equals(role, LayerManager.InvalidFeatureLineLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, LayerManager.InvalidExtendLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, LayerManager.InvalidSplitLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, LayerManager.InvalidAdjacentLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, LayerManager.InvalidOverlapLayerName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
