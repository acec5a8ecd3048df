/*
 * Records the elevation of every vertex on the limit-of-grade boundary edges at named phases of a
 * run, and logs whether any vertex's Z changed, appeared or disappeared between phases. BeginRun
 * must come first: it stores the tracked edge ids and the baseline snapshot in static state
 * guarded by one lock. Each later checkpoint is compared with the previous checkpoint and, when
 * different, with the baseline. Vertices are matched by a key of edge handle plus rounded plan
 * position, and Z is read from feature line points, 3D polyline vertices or curve end points. A
 * separate entry point logs how each boundary feature line's style ranks in the create-site style
 * priority list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Proves or disproves whether a command changed where the limit of grade is.
    ///
    /// <para>The limit of grade is an INPUT to grading. A run must never adjust its
    /// elevations.</para>
    ///
    /// <para>This snapshots every vertex of a tracked set of boundary edges at each phase
    /// and reports exactly which vertices changed, by how much, and whether the boundary
    /// survived the run unchanged.</para>
    ///
    /// <para>The elevations are read from the boundary's own FeatureLine/curve.</para>
    /// </summary>
    public static class BoundaryElevationAudit
    {
        /// <summary>
        /// Guards _baseline, _previous and _trackedEdgeIds, which are static and so shared by every
        /// caller; values are copied out under the lock and the capturing and comparing happen
        /// outside it.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// One capture of the tracked edges at a named phase; Compare matches two of these key by
        /// key.
        /// </summary>
        public sealed class Snapshot
        {
            public string Phase { get; set; }
            /// <summary>
            /// Number of ids that passed the validity filter in CaptureFromIds, whether or not each
            /// one yielded vertices.
            /// </summary>
            public int EdgeCount { get; set; }
            /// <summary>
            /// Count of distinct keys, so two points on one edge that round to the same plan
            /// position count once.
            /// </summary>
            public int VertexCount { get; set; }

            /// <summary>"handle|x|y" to Z. Keyed by the boundary's own geometry so the
            /// comparison survives any index shifting between the phases.</summary>
            public Dictionary<string, double> ZByKey { get; set; }
        }

        // Vertices take part in the comparison by PLAN POSITION, rounded to this many
        // decimal places.
        private const double PlanMatchDecimals = 4d;

        /// <summary>Shared comparison epsilon for tests and alert callers.</summary>
        public const double DefaultElevationTolerance = 0.000001;

        /// <summary>
        /// Set only by BeginRun; null until then, and Compare returns without logging when either
        /// side is null.
        /// </summary>
        private static Snapshot _baseline;
        /// <summary>
        /// Advanced to each non-null checkpoint so the next checkpoint reports only what changed
        /// since this one.
        /// </summary>
        private static Snapshot _previous;

        // The boundary edges being watched.
        private static List<ObjectId> _trackedEdgeIds = new List<ObjectId>();

        /// <summary>Snapshots the boundary and makes it the baseline every later
        /// checkpoint is compared against.</summary>
        public static Snapshot BeginRun(BlockLotElements blockLotElements, string phase)
        {
            // Ids are collected once here, and Checkpoint(phase) reuses this list, so edges
            // created after this call are not watched by that overload.
            var edgeIds = TrackedIds(blockLotElements);
            // May be null when there is no active document, no valid id or the read fails; it is
            // stored anyway, and comparisons against it then log nothing.
            var snapshot = CaptureFromIds(edgeIds, phase);
            lock (Gate)
            {
                // All three fields are set under one lock so a concurrent checkpoint never sees a
                // new baseline with the old id list.
                _baseline = snapshot;
                // Previous and baseline are the same reference here, which lets RecordCheckpoint
                // skip the duplicate baseline comparison on the first checkpoint.
                _previous = snapshot;
                _trackedEdgeIds = edgeIds;
            }
            return snapshot;
        }

        /// <summary>Compares against both the baseline and the previous checkpoint.</summary>
        public static Snapshot Checkpoint(BlockLotElements blockLotElements, string phase)
        {
            // Ids are collected afresh from the wrapper rather than taken from the run, and
            // _trackedEdgeIds is left as it is; edges that differ from BeginRun's set show up as
            // added or removed vertices.
            var snapshot = Capture(blockLotElements, phase);
            RecordCheckpoint(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Re-snapshot when the boundary wrapper is not at hand (mid-generation
        /// checkpoints). This reuses the ObjectIds collected when the run began.
        /// </summary>
        public static Snapshot Checkpoint(string phase)
        {
            List<ObjectId> edgeIds;
            lock (Gate)
            {
                // A copy is taken so the capture can run without holding the lock and is not
                // disturbed by a concurrent BeginRun.
                edgeIds = _trackedEdgeIds.ToList();
            }
            // No run was begun, or BeginRun found no edges: nothing is captured and _previous
            // stays as it was.
            if (edgeIds.Count == 0)
            {
                return null;
            }

            var snapshot = CaptureFromIds(edgeIds, phase);
            RecordCheckpoint(snapshot);
            return snapshot;
        }

        /// <summary>Snapshot without touching shared state (used by tests).</summary>
        public static Snapshot Capture(BlockLotElements blockLotElements, string phase)
        {
            // RecordCheckpoint is not called, so neither the baseline nor the previous snapshot
            // moves.
            return CaptureFromIds(TrackedIds(blockLotElements), phase);
        }

        /// <summary>
        /// Vertices are matched only by their handle-and-plan-position key, so a vertex whose plan
        /// position moves counts as one removed plus one added, not as changed. Example with the
        /// default tolerance 0.000001: before 10.0, after 10.0000005 gives a delta of 0.0000005 and
        /// is ignored; after 10.01 gives 0.01 and is counted.
        /// </summary>
        public static void Compare(Snapshot before, Snapshot after,
                                   double tolerance = DefaultElevationTolerance)
        {
            // A null side comes from a failed or empty capture, and nothing is logged for it.
            if (before == null || after == null) { return; }

            var changed = new List<string>();
            int added = 0;
            int removed = 0;
            double maxDelta = 0;

            foreach (var kvp in before.ZByKey)
            {
                if (!after.ZByKey.TryGetValue(kvp.Key, out double z))
                {
                    // The key is gone from the later snapshot, typically because the vertex moved
                    // in plan or its edge was not captured.
                    removed++;
                    continue;
                }

                double delta = Math.Abs(z - kvp.Value);
                if (delta <= tolerance)
                {
                    continue;
                }

                // Only deltas above tolerance reach this point, so MaxDelta stays 0 when every
                // vertex is within tolerance.
                if (delta > maxDelta) { maxDelta = delta; }
                // The cap bounds the list, so ChangedVertices in the log reports at most 50
                // however many vertices exceeded the tolerance.
                if (changed.Count < 50) // cap the logged changes
                {
                    // The R format prints each double so it parses back to the same value, keeping
                    // deltas near the tolerance readable.
                    changed.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0} before={1:R} after={2:R} delta={3:R}", kvp.Key, kvp.Value, z, delta));
                }
            }

            // This pass only counts keys new in the later snapshot; their Z values take no part in
            // the result.
            foreach (var key in after.ZByKey.Keys)
            {
                if (!before.ZByKey.ContainsKey(key)) { added++; }
            }

            // Any changed, added or removed vertex marks the boundary as altered.
            bool unchanged = changed.Count == 0 && added == 0 && removed == 0;

            var data = new Dictionary<string, object>
            {
                { "From", before.Phase },
                { "To", after.Phase },
                { "VerticesBefore", before.VertexCount },
                { "VerticesAfter", after.VertexCount },
                { "ChangedVertices", changed.Count },
                { "AddedVertices", added },
                { "RemovedVertices", removed },
                { "MaxDelta", maxDelta },
                { "Tolerance", tolerance },
                { "BoundaryUnchanged", unchanged }
            };

            if (unchanged)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "BoundaryElevationAudit.Unchanged",
                    $"Limit-of-grade elevations identical from '{before.Phase}' to '{after.Phase}'",
                    data);
                return;
            }

            // Per-change entries Change0, Change1 and so on are only written on the altered path,
            // in the order the earlier snapshot's dictionary enumerates.
            for (int i = 0; i < changed.Count; i++)
            {
                data["Change" + i.ToString(CultureInfo.InvariantCulture)] = changed[i];
            }

            GradingFeatureLinesLogger.Instance.LogOperation(
                "BoundaryElevationAudit.ALTERED",
                $"Limit-of-grade elevations CHANGED between '{before.Phase}' and '{after.Phase}' - " +
                "the boundary is an input and must not be written to",
                data);
        }

        /// <summary>
        /// Logs which entry of the create-site FeatureLineStyle priority list each
        /// boundary feature line resolves to.
        /// </summary>
        public static void LogStyleRanks(BlockLotElements blockLotElements)
        {
            // Both a document and the wrapper are required; otherwise nothing is logged.
            Autodesk.AutoCAD.ApplicationServices.Document document = DocumentManager.ActiveDocument;
            if (document == null || blockLotElements == null) { return; }

            try
            {
                Autodesk.Civil.ApplicationServices.CivilDocument civilDoc =
                    Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

                // Saved-settings order of the create-site feature line styles.
                var settings = civilDoc.Settings.GetSettings<
                    Autodesk.Civil.Settings.SettingsCmdCreateSite>();
                // The order of this collection defines the ranks that Describe reports.
                ObjectIdCollection priority = settings.FeatureLine.FeatureLineStyle.Value;

                var rankById = new Dictionary<ObjectId, int>();
                var orderLabels = new List<string>();
                var data = new Dictionary<string, object>();

                using (var ext = TransactionContext.StartTransaction(document, "LogStyleRanks"))
                {
                    // Styles and feature lines are opened read-only through the database's top
                    // transaction while the context is open.
                    Transaction tr = document.Database.TransactionManager.TopTransaction;

                    if (priority != null)
                    {
                        int rank = 0;
                        foreach (ObjectId id in priority)
                        {
                            // Skipped ids take no rank, so ranks stay 1-based and contiguous; for
                            // example, a list of A, an erased entry, and C gives A rank 1 and C
                            // rank 2.
                            if (!id.IsValid || id.IsErased) { continue; }
                            rank++;
                            rankById[id] = rank;
                            var style = tr.GetObject(id, OpenMode.ForRead)
                                as Autodesk.Civil.DatabaseServices.Styles.StyleBase;
                            // The style's name is used when the object is a StyleBase; otherwise
                            // the entry is labelled by its handle.
                            orderLabels.Add(rank.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + ":" + (style?.Name ?? id.Handle.ToString()));
                        }
                    }
                    // An empty string is logged when the list is null or holds no valid ids.
                    data["CreateSiteDefault"] = string.Join(" > ", orderLabels);

                    var styleCollection = civilDoc.Styles.FeatureLineStyles;
                    string lotLineStyleName = LayerManager.GRADED_FEATURELINES_STYLE_NAME;
                    // Contains is checked first so the indexer is only used for a style that
                    // exists.
                    if (styleCollection.Contains(lotLineStyleName))
                    {
                        data["LotLineStyle"] = lotLineStyleName + ":" + Describe(
                            rankById, styleCollection[lotLineStyleName]);
                    }

                    // Every boundary profile is reported here, unlike TrackedIds, which watches
                    // only the limit-of-grade edges.
                    foreach (BoundaryLayer3DProfile profile in BoundaryLayer3DProfiles.All)
                    {
                        var edges = profile.GetEdges.Invoke(blockLotElements)?
                            .OfType<EdgeWrapperBase>()
                            .Where(e => e != null && e.ObjectId.IsValid && !e.ObjectId.IsErased)
                            .ToList();
                        if (edges == null || edges.Count == 0) { continue; }

                        var parts = new List<string>();
                        foreach (EdgeWrapperBase edge in edges)
                        {
                            // The edge's linked feature line is preferred when it is set, valid
                            // and not erased; otherwise the edge's own object is examined.
                            ObjectId flId = edge.FeatureLineObjectId.HasValue
                                            && edge.FeatureLineObjectId.Value.IsValid
                                            && !edge.FeatureLineObjectId.Value.IsErased
                                                ? edge.FeatureLineObjectId.Value
                                                : edge.ObjectId;

                            var fl = tr.GetObject(flId, OpenMode.ForRead)
                                     as Autodesk.Civil.DatabaseServices.FeatureLine;
                            if (fl == null)
                            {
                                // Reported by the edge's handle, because the object examined is
                                // not a feature line.
                                parts.Add(edge.ObjectId.Handle + ":not-a-feature-line");
                                continue;
                            }
                            parts.Add(flId.Handle + ":" + fl.StyleName + ":"
                                      + Describe(rankById, fl.StyleId));
                        }
                        // One entry per profile under its JSON layer name; profiles without valid
                        // edges get no entry.
                        data[profile.JsonLayerName] = string.Join("; ", parts);
                    }

                    ext.Complete();
                }

                // Reached only when every read succeeded, so a failure produces the error log
                // below instead of partial data.
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "BoundaryElevationAudit.StyleRanks",
                    "Boundary feature line styles ranked against the create-site default "
                    + "priority list", data);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Failures of the three caught exception types are logged and swallowed; any other
                // exception type propagates to the caller.
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.StyleRanksFailed",
                    "Could not rank the boundary feature line styles", ex: ex);
            }
            catch (Autodesk.Civil.CivilException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.StyleRanksFailed",
                    "Could not rank the boundary feature line styles", ex: ex);
            }
            catch (InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.StyleRanksFailed",
                    "Could not rank the boundary feature line styles", ex: ex);
            }
        }

        /// <summary>
        /// Returns the rank assigned in LogStyleRanks, or NOT IN LIST; for example, with X at rank
        /// 1 and Y at rank 2, Y gives "rank 2".
        /// </summary>
        private static string Describe(Dictionary<ObjectId, int> rankById, ObjectId styleId)
        {
            int rank;
            return rankById.TryGetValue(styleId, out rank)
                ? "rank " + rank.ToString(CultureInfo.InvariantCulture)
                : "NOT IN LIST";
        }

        /// <summary>
        /// Returns an empty list, never null, so callers can test Count directly.
        /// </summary>
        private static List<ObjectId> TrackedIds(BlockLotElements blockLotElements)
        {
            if (blockLotElements == null) { return new List<ObjectId>(); }

            // Only the limit-of-grade edges are tracked, not every boundary profile.
            var edges = BoundaryLayer3DProfile.LimitOfGrade.GetEdges.Invoke(blockLotElements);
            // Items that are not EdgeWrapperBase, or whose ids are invalid or erased, are dropped,
            // and a null edge result becomes an empty list.
            return edges?
                   .OfType<EdgeWrapperBase>()
                   .Where(e => e != null && e.ObjectId.IsValid && !e.ObjectId.IsErased)
                   .Select(e => e.ObjectId)
                   .ToList()
               ?? new List<ObjectId>();
        }

        private static void RecordCheckpoint(Snapshot snapshot)
        {
            // A failed capture is ignored, so _previous keeps the last good snapshot and the next
            // checkpoint compares against it.
            if (snapshot == null) { return; }

            Snapshot baseline;
            Snapshot previous;

            lock (Gate)
            {
                baseline = _baseline;
                previous = _previous;
                // _previous is advanced before comparing, so the next checkpoint is measured from
                // this one regardless of what this comparison reports.
                _previous = snapshot;
            }

            // Compare runs outside the lock because it only reads the two snapshots and writes
            // logs.
            Compare(previous, snapshot);

            // Re-check against the baseline when it is a different reference. When it is
            // the same reference (the begin-run snapshot still being the latest checkpoint),
            // the comparison above already covered it - reporting the same change twice
            // would only double the noise.
            if (!ReferenceEquals(previous, baseline))
            {
                Compare(baseline, snapshot);
            }
        }

        /// <summary>
        /// Ids belonging to a database other than the active document's are dropped, as are invalid
        /// or erased ids.
        /// </summary>
        private static Snapshot CaptureFromIds(List<ObjectId> edgeIds, string phase)
        {
            var document = DocumentManager.ActiveDocument;
            if (document == null || edgeIds == null) { return null; }

            var distinctIds = edgeIds
                .Where(id => id.IsValid && !id.IsErased
                             && id.Database == document.Database)
                .ToList();
            // Null rather than an empty snapshot, so Compare skips it instead of reporting every
            // vertex as removed.
            if (distinctIds.Count == 0) { return null; }

            var zByKey = new Dictionary<string, double>();

            try
            {
                using (TransactionContext ext = TransactionContext.StartTransaction(document, "CaptureFromIds"))
                {
                    Autodesk.AutoCAD.DatabaseServices.Transaction tr =
                        document.Database.TransactionManager.TopTransaction;

                    foreach (ObjectId entityId in distinctIds)
                    {
                        // The handle is the first part of every key, so the same plan point on two
                        // different edges gives two separate entries.
                        CollectVertices(tr, entityId, entityId.Handle.ToString(), zByKey);
                    }

                    ext.Complete();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Vertices read before the failure are discarded; the null result is ignored by
                // RecordCheckpoint and Compare.
                GradingFeatureLinesLogger.Instance.LogError("BoundaryElevationAudit.CaptureFailed",
                    "Could not snapshot limit-of-grade elevations at phase '" + phase + "'", ex: ex);
                return null;
            }
            catch (InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError("BoundaryElevationAudit.CaptureFailed",
                    "Could not snapshot limit-of-grade elevations at phase '" + phase + "'", ex: ex);
                return null;
            }

            var snapshot = new Snapshot
            {
                Phase = phase,
                EdgeCount = distinctIds.Count,
                VertexCount = zByKey.Count,
                ZByKey = zByKey
            };

            // Logged for each successful capture, including the ones made through Capture, which
            // does not touch the shared state.
            GradingFeatureLinesLogger.Instance.LogOperation("BoundaryElevationAudit.Captured",
                "Limit-of-grade elevation snapshot taken at '" + phase + "'",
                new Dictionary<string, object>
                {
                    { "Phase", phase },
                    { "Edges", snapshot.EdgeCount },
                    { "Vertices", snapshot.VertexCount }
                });

            return snapshot;
        }

        private static void CollectVertices(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                                            ObjectId entityId,
                                            string handle,
                                            Dictionary<string, double> zByKey)
        {
            // Opened read-only so capturing cannot itself write to the boundary.
            Autodesk.AutoCAD.DatabaseServices.DBObject dbObject = tr.GetObject(entityId, OpenMode.ForRead);

            // FeatureLine first: read the feature line's own points, not one of its
            // derived curves.
            if (dbObject is FeatureLine featureLine)
            {
                // All points, PI and elevation points alike, so the key set covers every
                // vertex whose elevation the feature line holds.
                using (var points = featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    // Each point from GetPoints is keyed by its own X and Y and stores its Z.
                    for (int i = 0; i < points.Count; i++)
                    {
                        Add(zByKey, handle, points[i].X, points[i].Y, points[i].Z);
                    }
                }
                return;
            }

            // An object that is neither a feature line nor a curve contributes no vertices.
            if (!(dbObject is Curve curve)) { return; }

            if (curve is Polyline3d polyline3d)
            {
                // Enumerating a 3D polyline yields vertex ids, and each one is opened to read its
                // position.
                foreach (ObjectId vertexId in polyline3d)
                {
                    var vertex = tr.GetObject(vertexId, OpenMode.ForRead)
                                 as PolylineVertex3d;
                    if (vertex != null)
                    {
                        Add(zByKey, handle, vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                    }
                }
                return;
            }

            // Any other curve: only its end points.
            Add(zByKey, handle, curve.StartPoint.X, curve.StartPoint.Y, curve.StartPoint.Z);
            // For a closed curve the end point equals the start point, so both produce the same
            // key and count as one vertex.
            Add(zByKey, handle, curve.EndPoint.X, curve.EndPoint.Y, curve.EndPoint.Z);
        }

        private static void Add(Dictionary<string, double> zByKey, string handle,
                                double x, double y, double z)
        {
            // X and Y are rounded to four decimals and printed with four places; for example,
            // handle H with x 100.123456 and y -5 gives the key "H|100.1235|-5.0000".
            string key = string.Format(CultureInfo.InvariantCulture,
                "{0}|{1}|{2}", handle,
                Math.Round(x, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(y, 4).ToString("F4", CultureInfo.InvariantCulture));

            // The indexer overwrites, so when two points on one edge share a key the last Z read
            // is the one kept.
            zByKey[key] = z;
        }
    }
}
