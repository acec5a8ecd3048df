using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// One pre file check run over the whole drawing: collects the chosen processable layers,
    /// splits everything against everything, builds the validity graph, runs the rules, records
    /// the verdict in the drawing's JSON (the input of <see cref="PreFileCheckGate"/>) and hands
    /// the report to the wizard. A run only reads the drawing.
    /// </summary>
    public sealed class PreFileCheckWork
    {
        /// <summary>
        /// Progress task name of the run, the same name the command sends when it starts the run.
        /// </summary>
        public const string ProgressTaskName = "PreFileCheckCommand";

        private const string GraphStage = "pre-file-check";
        private const string GraphLineWorkType = "PreFileCheck";

        /// <summary>
        /// The rules in evaluation order; defects are listed in this order. The closed-boundary
        /// rule stands once per boundary layer, so each layer is reported on its own. The overlap
        /// rule goes before the road spine rule, whose own graph clears the overlap records of the
        /// centre lines when it is disposed.
        /// </summary>
        private static readonly IPreFileCheckRule[] Rules =
        {
            new OverlapRule(),
            new RoadSpineRule(),
            new ClosedBoundaryRule(LayerManager.LIMIT_OF_GRADE_JSON_NAME),
            new ClosedBoundaryRule(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME)
        };

        /// <summary>
        /// The last run's full result and graph per drawing (by document name), which the
        /// dismissal of a defect re-judges; only the summary is persisted.
        /// </summary>
        private static readonly Dictionary<string, (PreFileCheckResult Result, GraphVisualizationData Graph)> LastRuns =
            new Dictionary<string, (PreFileCheckResult, GraphVisualizationData)>(StringComparer.OrdinalIgnoreCase);
        private static readonly object LastRunsLock = new object();

        private readonly Document _document;
        private readonly List<SettingModel> _settings;
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private readonly IProgressReportingService _progress = new ProgressReportingService();
        private readonly GradingFeatureLineFilesOperations _fileOperations;

        /// <summary>Null until the wizard's layer choice is applied.</summary>
        private Dictionary<string, List<LayerModel>> _selectedLayers;

        public PreFileCheckWork(Document document, List<SettingModel> settings)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _settings = settings ?? new List<SettingModel>();
            _fileOperations = new GradingFeatureLineFilesOperations(document);
        }

        /// <summary>
        /// Takes the layer choice the wizard saved: each JSON layer name with the drawing layers
        /// picked for it. Blank names are dropped and a role left empty is not checked.
        /// </summary>
        public void ApplyWizardPayload(LayerConfiguration layerConfig)
        {
            if (layerConfig?.Layers == null)
            {
                return;
            }

            // The JSON names are registered first, so later name lookups see the wizard's names.
            LayerManager.RegisterLayerJsonNames(layerConfig.Layers);
            var selected = new Dictionary<string, List<LayerModel>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in layerConfig.Layers)
            {
                var names = (entry.Value ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (string.IsNullOrWhiteSpace(entry.Key) || names.Count == 0)
                {
                    continue;
                }

                selected[entry.Key] = names.Select(name => new LayerModel(entry.Key, name)).ToList();
            }

            _selectedLayers = selected;
        }

        /// <summary>
        /// Runs the whole check. Failures are logged and reported to the wizard as status
        /// "error"; nothing is recorded then, so the gate keeps its previous state.
        /// </summary>
        public void Run()
        {
            ProgressCancellationHelper.ResetToken();
            try
            {
                _progress.SendProgress(ProgressTaskName, 0, new Dictionary<string, object> { ["status"] = "Started" });

                var selectedLayers = _selectedLayers ?? SelectLayersFromSettings();
                var checkedLayers = selectedLayers.Values
                    .SelectMany(layers => layers)
                    .Select(layer => string.IsNullOrWhiteSpace(layer?.Value) ? layer?.Name : layer.Value)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                _logger.LogOperation(
                    "PreFileCheckWork.Run.Start",
                    "Starting pre file check",
                    new Dictionary<string, object>
                    {
                        ["DocumentName"] = _document.Name,
                        ["SelectedRoles"] = selectedLayers.Count,
                        ["CheckedLayers"] = string.Join(", ", checkedLayers)
                    });

                var elements = CollectElements(selectedLayers);
                if (IsCancelled())
                {
                    return;
                }

                CheckCollected(elements, checkedLayers);
            }
            catch (Exception ex)
            {
                _logger.LogError("PreFileCheckWork.Run", "Pre file check failed", ex);
                GradingFeatureLinesLogger.Debug($"\nPre file check failed: {ex.Message}\n");
                _progress.SendProgress(ProgressTaskName, 100, new Dictionary<string, object>
                {
                    ["status"] = "error",
                    ["message"] = "The pre file check could not be completed. Please retry."
                });
            }
        }

        /// <summary>
        /// The run from the collected line work on: records the overlaps, splits, builds the
        /// graph, runs the rules, records the verdict under the drawing's project id and hands
        /// the report to the wizard.
        /// </summary>
        internal void CheckCollected(BlockLotElements elements, List<string> checkedLayers)
        {
            GraphWrapper graph = null;
            try
            {
                // The drawing's project id is stored in the drawing; made here, before the handseed
                // is read, so the first record of a drawing does not find it changed at once.
                PersistentFileIdService.GetOrCreatePersistentFileId(_document);
                var previousRecord = _fileOperations.ReadPreFileCheckMetadata();

                // Overlaps are recorded before the split, so the split leaves overlapping pairs
                // uncut and the overlap rule finds them on the edges.
                _progress.SendProgress(ProgressTaskName, 62, new Dictionary<string, object> { ["status"] = "Overlaps" });
                DetectOverlaps(elements);
                if (IsCancelled())
                {
                    return;
                }

                _progress.SendProgress(ProgressTaskName, 65, new Dictionary<string, object> { ["status"] = "Splitting" });
                var subEdges = PreFileCheckSplitPipeline.BuildSubEdges(elements);
                if (IsCancelled())
                {
                    return;
                }

                _progress.SendProgress(ProgressTaskName, 80, new Dictionary<string, object> { ["status"] = "Checking" });
                graph = new GraphWrapper();
                graph.BuildGraph(subEdges.OfType<EdgeWrapperBase>().ToList(), () => { }, _ => { }, false);

                List<PreFileCheckDefect> defects;
                List<NodeWrapper> openEnds;
                string contentHash;
                using (var context = TransactionContext.StartReadOnlyTransaction(_document, "PreFileCheckWork.Run"))
                {
                    var transaction = _document.Database.TransactionManager.TopTransaction;
                    // The radius only narrows the curves tested against each end; it also sizes
                    // the grid cells, so it stays at the issue length rather than the match
                    // tolerance.
                    openEnds = PreFileCheckOpenEnds.Detect(graph, elements, transaction, DocumentManager.MaxIssueLengthToFlag);
                    var ruleContext = new PreFileCheckContext
                    {
                        Graph = graph,
                        SubEdges = subEdges,
                        Elements = elements,
                        OpenEndNodes = openEnds,
                        Tolerance = DocumentManager.CurveProjectionEqualPointTolerance
                    };
                    defects = RunRules(ruleContext);
                    contentHash = ComputeContentHash(elements, transaction);
                }

                // Earlier dismissals carry over to the same defects found again.
                var dismissedKeys = new HashSet<string>(previousRecord?.DismissedKeys ?? new List<string>(), StringComparer.Ordinal);
                foreach (var defect in defects)
                {
                    if (string.IsNullOrEmpty(defect.Key))
                    {
                        defect.Key = PreFileCheckDefectKeys.ForDefect(defect);
                    }

                    defect.Dismissed = dismissedKeys.Contains(defect.Key);
                }

                var result = new PreFileCheckResult
                {
                    Defects = defects,
                    Passed = PreFileCheckResult.ComputePassed(defects),
                    ContentHash = contentHash,
                    RanAtUtc = DateTime.UtcNow
                };
                var summary = BuildSummary(result, _document.Database.Handseed.ToString(), checkedLayers, dismissedKeys);
                if (!_fileOperations.WritePreFileCheckMetadata(summary))
                {
                    _logger.LogWarning("PreFileCheck.Diag | Run: the result could not be recorded in the drawing's JSON");
                }

                var graphData = BuildGraphData(graph, elements, openEnds, defects);
                lock (LastRunsLock)
                {
                    LastRuns[_document.Name ?? string.Empty] = (result, graphData);
                }

                _logger.LogOperation(
                    "PreFileCheckWork.Run.Complete",
                    "Pre file check complete",
                    new Dictionary<string, object>
                    {
                        ["Passed"] = result.Passed,
                        ["Defects"] = defects.Count,
                        ["HardDefects"] = summary.HardDefectCount,
                        ["OpenEnds"] = openEnds.Count
                    });

                TryInjectReport(result, graphData);
                _progress.SendProgress(ProgressTaskName, 100, new Dictionary<string, object>
                {
                    ["status"] = "Done",
                    ["passed"] = result.Passed,
                    ["hardDefectCount"] = summary.HardDefectCount,
                    ["defectCount"] = defects.Count
                });
            }
            finally
            {
                graph?.Dispose();
            }
        }

        /// <summary>
        /// The last run's result and graph for <paramref name="document"/>, when this session ran
        /// the check on it.
        /// </summary>
        internal static bool TryGetLastRun(Document document, out PreFileCheckResult result, out GraphVisualizationData graph)
        {
            result = null;
            graph = null;
            if (document == null)
            {
                return false;
            }

            lock (LastRunsLock)
            {
                if (!LastRuns.TryGetValue(document.Name ?? string.Empty, out var run))
                {
                    return false;
                }

                (result, graph) = run;
                return result != null;
            }
        }

        /// <summary>
        /// The persisted form of a result: the verdict, the hard defects that are not dismissed
        /// (in total and per rule), the layers checked, the dismissed keys and the handseed the
        /// drawing had when it was checked.
        /// </summary>
        internal static PreFileCheckResultSummary BuildSummary(
            PreFileCheckResult result,
            string handseedAtCheck,
            IEnumerable<string> checkedLayers,
            IEnumerable<string> dismissedKeys)
        {
            var active = (result?.Defects ?? new List<PreFileCheckDefect>())
                .Where(d => d != null && d.Severity == PreFileCheckSeverity.Hard && !d.Dismissed)
                .ToList();
            var dismissed = new HashSet<string>(dismissedKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
            foreach (var defect in result?.Defects ?? new List<PreFileCheckDefect>())
            {
                if (defect != null && defect.Dismissed && !string.IsNullOrEmpty(defect.Key))
                {
                    dismissed.Add(defect.Key);
                }
            }

            return new PreFileCheckResultSummary
            {
                Passed = PreFileCheckResult.ComputePassed(result?.Defects),
                ContentHash = result?.ContentHash,
                RanAtUtc = result?.RanAtUtc ?? DateTime.UtcNow,
                HardDefectCount = active.Count,
                HardDefectsByRule = active
                    .GroupBy(d => d.RuleId ?? string.Empty, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal),
                CheckedLayers = (checkedLayers ?? Array.Empty<string>()).ToList(),
                DismissedKeys = dismissed.OrderBy(k => k, StringComparer.Ordinal).ToList(),
                HandseedAtCheck = handseedAtCheck
            };
        }

        /// <summary>
        /// Without a wizard choice, every drawing layer whose name matches a layer setting's
        /// pattern is checked under that setting's JSON layer name.
        /// </summary>
        private Dictionary<string, List<LayerModel>> SelectLayersFromSettings()
        {
            var selected = new Dictionary<string, List<LayerModel>>(StringComparer.OrdinalIgnoreCase);
            var vocabulary = new HashSet<string>(PreFileCheckLayerVocabulary.All.Select(v => v.JsonName), StringComparer.OrdinalIgnoreCase);
            List<string> drawingLayers;
            using (var context = TransactionContext.StartReadOnlyTransaction(_document, "PreFileCheckWork.SelectLayersFromSettings"))
            {
                drawingLayers = EVMENIX.Civil3D.Common.Processors.CurveProcessor.GetActiveLayersNames();
            }

            foreach (var setting in _settings.Where(s => s != null && vocabulary.Contains(s.Name ?? string.Empty)))
            {
                if (string.IsNullOrWhiteSpace(setting.Value))
                {
                    continue;
                }

                var matches = drawingLayers
                    .Where(layer => !string.IsNullOrWhiteSpace(layer) && Regex.IsMatch(layer, setting.Value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (matches.Count > 0)
                {
                    selected[setting.Name] = matches.Select(layer => new LayerModel(setting.Name, layer)).ToList();
                }
            }

            return selected;
        }

        /// <summary>
        /// Wraps the geometry of the selected layers. Nothing collected still gives (empty)
        /// elements, so the rules that require a layer report it missing.
        /// </summary>
        private BlockLotElements CollectElements(Dictionary<string, List<LayerModel>> selectedLayers)
        {
            BlockLotElements elements = null;
            if (selectedLayers.Count > 0)
            {
                var layerTableModel = new LayerTableModel { AllSelectedLayers = selectedLayers };
                var initialization = new BlockLotElementsInitializationService(_document.Editor, _document, _progress);
                (elements, _, _, _) = initialization.InitializeBlockLotElementsWithAttributes(
                    new Dictionary<string, List<LayerModel>>(selectedLayers, StringComparer.OrdinalIgnoreCase),
                    new List<SimplifiedEdgeAttributes>(),
                    false,
                    new SiteManager(),
                    layerTableModel);
            }

            return elements ?? new BlockLotElements(
                new Dictionary<string, List<GeometryWrapperBase>>(),
                new List<Dictionary<string, List<string>>>());
        }

        /// <summary>
        /// Tests every collected curve against every other one and records each coincident span
        /// on both curves of the pair.
        /// </summary>
        private void DetectOverlaps(BlockLotElements elements)
        {
            var edges = PreFileCheckCollectedEdges.All(elements).OfType<EdgeWrapperBase>().ToList();
            using var context = TransactionContext.StartReadOnlyTransaction(_document, "PreFileCheckWork.DetectOverlaps");
            for (int i = 0; i < edges.Count; i++)
            {
                if (ProgressCancellationHelper.IsCancellationRequested())
                {
                    return;
                }

                for (int j = i + 1; j < edges.Count; j++)
                {
                    var overlap = global::Utils.CurveUtils.OverlapDetector.CheckForOverlappingSegments(
                        edges[i], edges[j], DocumentManager.GlobalEqualPointTolerance);
                    // The detector records what it finds on cached polylines itself; a span found
                    // from the drawing's curves is recorded here.
                    if (overlap != null && !edges[i].HasOverlapWith(edges[j]))
                    {
                        edges[i].AddOverlapSegment(overlap);
                        edges[j].AddOverlapSegment(overlap);
                    }
                }
            }
        }

        private List<PreFileCheckDefect> RunRules(PreFileCheckContext context)
        {
            var defects = new List<PreFileCheckDefect>();
            foreach (var rule in Rules)
            {
                var found = rule.Detect(context)?.Where(d => d != null).ToList() ?? new List<PreFileCheckDefect>();
                _logger.LogWarning($"PreFileCheck.Diag | Rule {rule.RuleId} defects={found.Count}");
                defects.AddRange(found);
            }

            return defects;
        }

        /// <summary>
        /// Fingerprint of the content checked: handle, layer and plan extents of every collected
        /// curve, sorted, SHA-256 as lowercase hex. Never empty, so the gate can tell a run that
        /// finished from one that never ran.
        /// </summary>
        private static string ComputeContentHash(BlockLotElements elements, Transaction transaction)
        {
            var parts = new List<string>();
            foreach (var geometry in PreFileCheckCollectedEdges.All(elements))
            {
                if (geometry == null || transaction.GetObject(geometry.ObjectId, OpenMode.ForRead) is not Curve curve)
                {
                    continue;
                }

                var extents = curve.GeometricExtents;
                parts.Add(string.Join("|",
                    geometry.ObjectId.Handle.ToString(),
                    curve.Layer ?? string.Empty,
                    extents.MinPoint.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    extents.MinPoint.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    extents.MaxPoint.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    extents.MaxPoint.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            }

            parts.Sort(StringComparer.Ordinal);
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts)));
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// The graph view of the report: the graph with its open ends marked, the defects as
        /// issues, and the surrounding layers as context. A failure here leaves the report
        /// without a graph.
        /// </summary>
        private GraphVisualizationData BuildGraphData(
            GraphWrapper graph,
            BlockLotElements elements,
            IReadOnlyList<NodeWrapper> openEnds,
            IReadOnlyList<PreFileCheckDefect> defects)
        {
            try
            {
                var data = GraphVisualizationSnapshotService.BuildSnapshot(graph, GraphStage, GraphLineWorkType, Array.Empty<string>());
                GraphVisualizationSnapshotService.AlignNakedFlagsToOpenEnds(data, openEnds);
                GraphVisualizationSnapshotService.EnrichWithPreFileCheckIssues(data, defects);
                GraphVisualizationSnapshotService.AppendContextLayerEdges(data, elements);
                return data;
            }
            catch (Exception ex)
            {
                _logger.LogError("PreFileCheckWork.BuildGraphData", "Failed to build the pre file check graph", ex);
                return null;
            }
        }

        /// <summary>
        /// The wizard page lives in a WebView2; where there is none (or no WPF runtime at all) the
        /// recorded result stands without the page report.
        /// </summary>
        private void TryInjectReport(PreFileCheckResult result, GraphVisualizationData graphData)
        {
            try
            {
                if (!PreFileCheckReportInjector.InjectReport(result, graphData))
                {
                    _logger.LogWarning("PreFileCheck.Diag | Run: no wizard page to receive the report");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("PreFileCheckWork.TryInjectReport", "The pre file check report could not be handed to the wizard", ex);
            }
        }

        private bool IsCancelled()
        {
            if (!ProgressCancellationHelper.IsCancellationRequested())
            {
                return false;
            }

            ProgressCancellationHelper.HandleCancellation(_document);
            return true;
        }
    }
}
