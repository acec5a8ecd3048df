using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Core;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using EVMENIX.Civil3D.Common.Wrappers;

namespace Commands.Production
{
    /// <summary>
    /// Process-wide state shared between the ribbon commands, the web screens and the export:
    /// the palette titles per drawing, the command each drawing's form belongs to, whether the
    /// panel was closed, the settings screen in use, the 2D work and 2D review handed from one
    /// step to the next, and the entities the grading export created per export name.
    /// </summary>
    public static class GradingStateManager
    {
        private static readonly ConcurrentDictionary<string, string> _formParameters =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _blockLotLock = new object();
        private static string? _currentBlockLotId;

        /// <summary>
        /// Title of the palette tab the last command opened. Used when no title is stored for the
        /// current drawing in <see cref="FormTitlesByFile"/>.
        /// </summary>
        public static string FormTitle { get; set; } = string.Empty;

        /// <summary>
        /// Palette title per drawing file key (see WindowFocusHelper.GetC3DFileName). The latest
        /// command for a drawing overwrites the earlier entry.
        /// </summary>
        public static Dictionary<string, string> FormTitlesByFile { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True once the user closed the whole palette; each command clears it before it builds
        /// its screen.
        /// </summary>
        public static bool EntirePanelClosed { get; set; }

        /// <summary>
        /// The settings screen (grading or geometry) opened last; both commands share this slot.
        /// </summary>
        public static GlobalSettings? GradingConstraints { get; set; }

        /// <summary>
        /// The 2D work of the last direct (wizard-driven) 2D run, kept for the review that follows.
        /// </summary>
        public static GradingFeatureLines2DWork? GradingFeatureLines2DWorkInstance { get; set; }

        /// <summary>
        /// The 2D review hosted inside the wizard; the wizard forwards review messages to it.
        /// </summary>
        public static GradingFeatureLinesReviewViewModel? Wizard2DReviewViewModel { get; set; }

        /// <summary>
        /// Combined temporary surface per drawing name, created by the 3D checks and removed by
        /// the curb export.
        /// </summary>
        public static Dictionary<string, ObjectId> CombinedTempSurfaceIds { get; } =
            new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Feature lines the export updates; null until the first export run fills it.
        /// </summary>
        public static List<ObjectId>? FeatureLineIds { get; set; }

        /// <summary>Curb feature lines created per export name.</summary>
        public static Dictionary<string, List<ObjectId>> CurbsFeatureline { get; } = new Dictionary<string, List<ObjectId>>();

        /// <summary>Setback feature lines created per export name.</summary>
        public static Dictionary<string, List<ObjectId>> SetbackFeatureline { get; } = new Dictionary<string, List<ObjectId>>();

        /// <summary>Swale feature lines created per export name.</summary>
        public static Dictionary<string, List<ObjectId>> SwalesFeatureline { get; } = new Dictionary<string, List<ObjectId>>();

        /// <summary>Setback labels created per export name.</summary>
        public static Dictionary<string, List<ObjectId>> SetbackLabels { get; } = new Dictionary<string, List<ObjectId>>();

        /// <summary>Wall labels (block references) created per export name.</summary>
        public static Dictionary<string, List<ObjectId>> WallLabels { get; } = new Dictionary<string, List<ObjectId>>();

        /// <summary>Drainage points created per export name.</summary>
        public static Dictionary<string, List<ObjectId>> DrainagePoints { get; } = new Dictionary<string, List<ObjectId>>();

        /// <summary>
        /// Surface elevation label points per feature line, for the current export run only.
        /// </summary>
        public static Dictionary<ObjectId, HashSet<Point2dWrapper>> SurfaceElevationLabelPoints { get; } =
            new Dictionary<ObjectId, HashSet<Point2dWrapper>>();

        /// <summary>
        /// Stores the command parameter (for example "2DLINEWORK ") of the form the drawing shows,
        /// so a detached form can run its command again. Kept without the trailing space.
        /// </summary>
        public static void SetFormParameter(Document doc, string parameter)
        {
            if (doc == null)
            {
                return;
            }

            _formParameters[DocumentKey(doc)] = parameter?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// The command parameter stored for the drawing, without the trailing space; empty when
        /// none was stored.
        /// </summary>
        public static string GetFormParameter(Document doc)
        {
            if (doc == null)
            {
                return string.Empty;
            }

            return _formParameters.TryGetValue(DocumentKey(doc), out var parameter) ? parameter : string.Empty;
        }

        /// <summary>
        /// Records the lot set the export works on. Returns true when it differs from the one
        /// recorded before (the first run for this lot set), false when it is the same.
        /// </summary>
        public static bool SetBlockLotId(string blockLotId)
        {
            lock (_blockLotLock)
            {
                bool isFirstRun = !string.Equals(_currentBlockLotId, blockLotId, StringComparison.Ordinal);
                _currentBlockLotId = blockLotId;
                return isFirstRun;
            }
        }

        /// <summary>
        /// Drops erased or invalid ids from each group, and groups left empty, so a later export
        /// does not act on entities the user deleted.
        /// </summary>
        public static void PruneErasedFeatureLineGroups(Dictionary<string, List<ObjectId>> groups)
        {
            if (groups == null)
            {
                return;
            }

            foreach (var key in groups.Keys.ToList())
            {
                var ids = groups[key];
                if (ids == null)
                {
                    groups.Remove(key);
                    continue;
                }

                ids.RemoveAll(id => id.IsNull || !id.IsValid || id.IsErased);
                if (ids.Count == 0)
                {
                    groups.Remove(key);
                }
            }
        }

        private static string DocumentKey(Document doc)
        {
            return doc.Name ?? string.Empty;
        }
    }
}
