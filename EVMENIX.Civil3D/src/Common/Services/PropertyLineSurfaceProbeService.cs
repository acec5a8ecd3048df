/*
 * Diagnoses why a curve fails to pick up elevations from a TIN surface by running the same curve
 * through five probe stages and writing every result into one text report sent to the debug
 * logger. Run opens the curve and surface in a single transaction and collects plan XY sample
 * points. It queries the surface directly at those points, builds an edge wrapper and makes sure
 * it has a Civil feature line, then assigns elevations through the Civil API and through the
 * populator. Last, it samples the wrapper back at the same points. The shared point list and the
 * shared wrapper are what make the phases comparable, so their order matters.
 */
#nullable disable

using System;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.FeatureLine;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Runs phased diagnostics to separate TIN surface errors from feature line / PiPoints packaging errors.
    /// </summary>
    public static class PropertyLineSurfaceProbeService
    {
        /// <summary>
        /// Passed as the layer argument to every edge wrapper this class builds, so all probe
        /// wrappers carry the same layer name.
        /// </summary>
        private const string ProbeJsonLayer = "property_line_surface_probe";

        /// <summary>
        /// Returns true only when all five phases ran through to the end, whatever they reported.
        /// It returns false on a null document or editor, a missing transaction, an entity that
        /// cannot be opened, a surface that is not a TIN, no sample points, no wrapper, no feature
        /// line, or a handled exception.
        /// </summary>
        public static bool Run(Document doc, ObjectId curveId, ObjectId surfaceId, Editor editor)
        {
            if (doc == null || editor == null)
            {
                return false;
            }

            StringBuilder report = new StringBuilder();
            report.AppendLine("\n=== Property Line Surface Probe ===");

            // Complete is called before every return inside this block and after each handled
            // exception, so all handled exits finish the context the same way.
            using (TransactionContext context = TransactionContext.StartTransaction(doc, "Run"))
            {
                // The transaction is read back from the document rather than from the context,
                // which relies on StartTransaction having opened one; a null here means it did
                // not.
                Transaction tr = doc.TransactionManager.TopTransaction;
                if (tr == null)
                {
                    GradingFeatureLinesLogger.Debug("\n[PROBE] Failed to start transaction.\n");
                    context.Complete();
                    return false;
                }

                try
                {
                    // Both objects are opened with 'as' casts before any check, so a wrong object
                    // type gives null and a clean false return instead of a cast exception.
                    var entity = tr.GetObject(curveId, OpenMode.ForRead) as Entity;
                    var tin = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                    if (entity == null)
                    {
                        GradingFeatureLinesLogger.Debug("\n[PROBE] Selected curve entity could not be opened.\n");
                        context.Complete();
                        return false;
                    }

                    if (tin == null)
                    {
                        GradingFeatureLinesLogger.Debug("\n[PROBE] Selected object is not a TIN surface.\n");
                        context.Complete();
                        return false;
                    }

                    // Built once and shared by phases 3 and 4, so both act on the same surface
                    // object.
                    var surfaceWrapper = new SurfaceWrapper(tin);
                    AppendCurveSummary(report, entity, tr);
                    AppendSurfaceSummary(report, tin);

                    // The same point list feeds phase 1 and phase 5, so P{i} in both sections
                    // refers to the same XY and the two results can be compared line by line.
                    var planPoints = CollectPlanSamplePoints(entity, tr);
                    if (planPoints.Count == 0)
                    {
                        report.AppendLine("No sample points extracted from curve.");
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        context.Complete();
                        return false;
                    }

                    // Phase 1 only reports; even if every point fails, the run goes on so the
                    // later phases can still be compared with it.
                    RunSurfaceOnlyPhase(report, tin, planPoints);

                    // For a FeatureLine source the wrapper comes back with the feature line
                    // already registered; other curve types still need one created in phase 2.
                    EdgeWrapperBase edgeWrapper = CreateProbeEdgeWrapper(entity, tr);
                    if (edgeWrapper == null)
                    {
                        report.AppendLine("Could not build edge wrapper for entity type: " + entity.GetType().Name);
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        context.Complete();
                        return false;
                    }

                    if (!(entity is FeatureLine))
                    {
                        // Passed by ref because feature line creation takes the wrapper by ref and
                        // the probe continues with whatever wrapper it leaves behind.
                        RunCreateFeatureLinePhase(report, ref edgeWrapper, tr);
                    }
                    else
                    {
                        report.AppendLine("\n--- Phase 2: Create Civil Feature Line ---");
                        report.AppendLine("  Skipped (source is already a FeatureLine).");
                        // Sets the id and reference on the wrapper directly, so the null check
                        // below passes for feature line sources without any creation step.
                        RegisterExistingFeatureLine(edgeWrapper, (FeatureLine)entity);
                    }

                    // The id is nullable and stays null when phase 2 failed or threw, which is
                    // what stops the run before phases 3 to 5.
                    if (edgeWrapper.FeatureLineObjectId == null)
                    {
                        report.AppendLine("\n[PROBE] Stopped: no grading feature line available for elevation tests.");
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        context.Complete();
                        return false;
                    }

                    // Phases 3 and 4 both write elevations onto the same feature line, so phase 4
                    // starts from the Zs phase 3 left behind, and phase 5 samples after both.
                    RunCivilAssignPhase(report, edgeWrapper, surfaceWrapper, tr);
                    RunPopulatorPhase(report, edgeWrapper, surfaceWrapper, tr);
                    RunSamplerPhase(report, edgeWrapper, planPoints, tr);

                    report.AppendLine("\n=== Probe complete ===");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                    context.Complete();
                    return true;
                }
                catch (AcException ex)
                {
                    // Each handled exception type appends the same fatal line and logs the partial
                    // report, so the phases that already ran stay visible; control then reaches
                    // Complete and returns false.
                    report.AppendLine($"\n[PROBE] Fatal: {ex.GetType().Name}: {ex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (COMException ex)
                {
                    report.AppendLine($"\n[PROBE] Fatal: {ex.GetType().Name}: {ex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (InvalidOperationException ex)
                {
                    report.AppendLine($"\n[PROBE] Fatal: {ex.GetType().Name}: {ex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (ArgumentException ex)
                {
                    report.AppendLine($"\n[PROBE] Fatal: {ex.GetType().Name}: {ex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Exceptions that ExceptionHelper.IsCriticalException flags are not caught
                    // here; they leave the using block without Complete being called.
                    report.AppendLine($"\n[PROBE] Fatal: {ex.GetType().Name}: {ex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }

                context.Complete();
            }

            return false;
        }

        /// <summary>
        /// Writes the identity of the source entity. Lightweight polylines add vertex count and
        /// closure details, and feature lines add their point count.
        /// </summary>
        private static void AppendCurveSummary(StringBuilder report, Entity ent, Transaction tr)
        {
            report.AppendLine("\n--- Curve ---");
            report.AppendLine($"  Type: {ent.GetType().Name}");
            report.AppendLine($"  Handle: {ent.ObjectId.Handle}");
            report.AppendLine($"  Layer: {ent.Layer}");

            if (ent is Polyline lw)
            {
                // The ring-wrapper decision from CurveProcessor is printed beside the raw Closed
                // flag so the two can be compared when a closed outline behaves unexpectedly.
                report.AppendLine($"  Vertices: {lw.NumberOfVertices}, Closed flag: {lw.Closed}, Ring wrapper: {CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(lw)}");
            }
            else if (ent is FeatureLine fl)
            {
                var pts = fl.GetPoints(FeatureLinePointType.AllPoints);
                // A null point collection is reported as 0 points rather than throwing.
                report.AppendLine($"  Feature line points: {pts?.Count ?? 0}");
            }
        }

        private static void AppendSurfaceSummary(StringBuilder report, TinSurface tin)
        {
            report.AppendLine("\n--- Surface ---");
            report.AppendLine($"  Name: {tin.Name ?? "(unnamed)"}");
            report.AppendLine($"  Handle: {tin.ObjectId.Handle}");

            // Reading the triangle count is guarded so that unavailable triangle data only
            // annotates the report and does not abort the probe.
            try
            {
                report.AppendLine($"  Triangles: {tin.Triangles.Count}");
            }
            catch (AcException ex)
            {
                report.AppendLine($"  Triangles: (unavailable: {ex.Message})");
            }
            catch (COMException ex)
            {
                report.AppendLine($"  Triangles: (unavailable: {ex.Message})");
            }
            catch (InvalidOperationException ex)
            {
                report.AppendLine($"  Triangles: (unavailable: {ex.Message})");
            }
        }

        /// <summary>
        /// Reduces the entity to plan XY points with Z dropped. FeatureLine and Polyline are tested
        /// before the general Curve case because both are curves themselves. A Polyline3d falls
        /// through to the Curve branch, and an entity that is not a curve yields an empty list,
        /// which stops Run.
        /// </summary>
        private static System.Collections.Generic.List<Point2dWrapper> CollectPlanSamplePoints(Entity ent, Transaction tr)
        {
            var result = new System.Collections.Generic.List<Point2dWrapper>();

            if (ent is FeatureLine fl)
            {
                Point3dCollection pts = fl.GetPoints(FeatureLinePointType.AllPoints);
                if (pts != null)
                {
                    foreach (Point3d p in pts)
                    {
                        result.Add(new Point2dWrapper(p.X, p.Y));
                    }
                }

                return result;
            }

            if (ent is Polyline lw)
            {
                // Only vertices are taken, so arc segments of a lightweight polyline are not
                // sampled between vertices, and a closed polyline does not repeat its first
                // vertex.
                for (int i = 0; i < lw.NumberOfVertices; i++)
                {
                    Point3d p = lw.GetPoint3dAt(i);
                    result.Add(new Point2dWrapper(p.X, p.Y));
                }

                return result;
            }

            if (ent is Curve curve)
            {
                // Start and end go in first and interior points are appended after them, so this
                // list is not ordered along the curve; for a closed curve the first two points
                // coincide.
                result.Add(new Point2dWrapper(curve.StartPoint.X, curve.StartPoint.Y));
                result.Add(new Point2dWrapper(curve.EndPoint.X, curve.EndPoint.Y));

                // If length or point lookup throws, the endpoints already added are kept and the
                // curve is still probed at those two points.
                try
                {
                    double length = curve.GetDistanceAtParameter(curve.EndParam);
                    if (length > 0)
                    {
                        // Roughly one step per 10 units, clamped to 2..20. For length 55, steps =
                        // 5, giving interior points at 11, 22, 33 and 44. For length 15, steps =
                        // 2, giving one point at 7.5. For length 500, steps = 20, giving 19
                        // interior points.
                        int steps = Math.Min(20, Math.Max(2, (int)(length / 10.0)));
                        for (int i = 1; i < steps; i++)
                        {
                            double dist = length * i / steps;
                            Point3d p = curve.GetPointAtDist(dist);
                            result.Add(new Point2dWrapper(p.X, p.Y));
                        }
                    }
                }
                catch (AcException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Baseline phase that touches only the TIN, with no wrapper or feature line, so any
        /// failure here cannot come from feature line packaging.
        /// </summary>
        private static void RunSurfaceOnlyPhase(
            StringBuilder report,
            TinSurface tin,
            System.Collections.Generic.List<Point2dWrapper> planPoints)
        {
            report.AppendLine("\n--- Phase 1: Surface only (TinSurface.FindElevationAtXY) ---");

            int ok = 0;
            int fail = 0;

            for (int i = 0; i < planPoints.Count; i++)
            {
                Point2dWrapper p = planPoints[i];
                string line;
                try
                {
                    double z = tin.FindElevationAtXY(p.X, p.Y);
                    // A NaN elevation counts as a failure exactly like a thrown exception.
                    if (double.IsNaN(z))
                    {
                        fail++;
                        line = $"  P{i}: FAIL (NaN)";
                    }
                    else
                    {
                        ok++;
                        line = $"  P{i}: OK Z={z:F4} at ({p.X:F2},{p.Y:F2})";
                    }
                }
                catch (AcException ex)
                {
                    fail++;
                    line = $"  P{i}: FAIL {ex.Message} at ({p.X:F2},{p.Y:F2})";
                }
                catch (COMException ex)
                {
                    fail++;
                    line = $"  P{i}: FAIL {ex.Message} at ({p.X:F2},{p.Y:F2})";
                }
                catch (InvalidOperationException ex)
                {
                    fail++;
                    line = $"  P{i}: FAIL {ex.Message} at ({p.X:F2},{p.Y:F2})";
                }
                catch (ArgumentException ex)
                {
                    fail++;
                    line = $"  P{i}: FAIL {ex.Message} at ({p.X:F2},{p.Y:F2})";
                }

                report.AppendLine(line);
            }

            report.AppendLine($"  Summary: {ok}/{planPoints.Count} OK, {fail} failed.");

            // All points failing points to the surface itself, and some failing points to coverage
            // gaps. When every point succeeds, no verdict line is written.
            if (fail > 0 && ok == 0)
            {
                report.AppendLine("  >> Likely a SURFACE problem (points outside TIN, wrong surface, or empty surface).");
            }
            else if (fail > 0)
            {
                report.AppendLine("  >> Mixed results: check vertices outside surface boundary or holes in TIN.");
            }
        }

        /// <summary>
        /// Builds the wrapper that the later phases share. Polyline and Polyline3d are matched
        /// before Curve so they go through CurveProcessor instead of the generic PolyEdgeWrapper.
        /// Returns null for entities that are not curves.
        /// </summary>
        private static EdgeWrapperBase CreateProbeEdgeWrapper(Entity ent, Transaction tr)
        {
            if (ent is FeatureLine fl)
            {
                var wrapper = new FeatureLineWrapper(fl, ProbeJsonLayer, 0);
                RegisterExistingFeatureLine(wrapper, fl);
                return wrapper;
            }

            if (ent is Polyline lw)
            {
                var processor = new CurveProcessor();
                // The feature dictionary is required by ProcessPolyline but is discarded after the
                // call; only the wrapper is kept.
                var features = new System.Collections.Generic.Dictionary<
                    string,
                    System.Collections.Generic.List<global::EVMENIX.Civil3D.Common.Wrappers.GeometryWrapperBase>>();
                processor.ProcessPolyline(lw, out EdgeWrapperBase wrapper, features, true, ProbeJsonLayer);
                return wrapper;
            }

            if (ent is Polyline3d pl3d)
            {
                var processor = new CurveProcessor();
                var features = new System.Collections.Generic.Dictionary<
                    string,
                    System.Collections.Generic.List<global::EVMENIX.Civil3D.Common.Wrappers.GeometryWrapperBase>>();
                processor.ProcessPolyline3dStandalone(pl3d, out EdgeWrapperBase wrapper, features, true, ProbeJsonLayer);
                return wrapper;
            }

            if (ent is Curve curve)
            {
                return new PolyEdgeWrapper(curve, true, ProbeJsonLayer);
            }

            return null;
        }

        /// <summary>
        /// Sets both the id and the live object, because later code reads the id while other
        /// wrapper code may use the reference.
        /// </summary>
        private static void RegisterExistingFeatureLine(EdgeWrapperBase edgeWrapper, FeatureLine featureLine)
        {
            edgeWrapper.FeatureLineObjectId = featureLine.ObjectId;
            edgeWrapper.FeatureLineReference = featureLine;
        }

        /// <summary>
        /// Creates a Civil feature line for a non-feature-line source. On success it copies the new
        /// line's nodes back into the wrapper so that phases 3 to 5 see nodes that match the
        /// drawing object.
        /// </summary>
        private static void RunCreateFeatureLinePhase(
            StringBuilder report,
            ref EdgeWrapperBase edgeWrapper,
            Transaction tr)
        {
            report.AppendLine("\n--- Phase 2: Create Civil Feature Line (FeatureLineUtils) ---");

            var siteManager = new SiteManager();
            Site site = null;
            // Uses the first site name when any exist; with none, site stays null and false is
            // passed as the last argument.
            if (siteManager.SiteNames != null && siteManager.SiteNames.Count > 0)
            {
                site = siteManager.GetSite(siteManager.SiteNames[0]);
            }

            try
            {
                FeatureLineUtils.CreateFeatureLine(ref edgeWrapper, site, siteManager, site != null);
            }
            catch (AcException ex)
            {
                // An exception returns early with the wrapper id still null, so Run stops after
                // this phase.
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            catch (COMException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            catch (InvalidOperationException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            catch (ArgumentException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                return;
            }

            if (edgeWrapper.FeatureLineObjectId != null)
            {
                report.AppendLine($"  OK — feature line handle {edgeWrapper.FeatureLineObjectId.Value.Handle}");

                // The 'as' cast tolerates an id that does not open as a FeatureLine; in that case
                // the wrapper nodes are simply not refreshed.
                var created = tr.GetObject(edgeWrapper.FeatureLineObjectId.Value, OpenMode.ForRead) as FeatureLine;
                if (created != null)
                {
                    edgeWrapper.AddNodesToEdgeFromExistingFeatureLine(created);
                }

                return;
            }

            // Creation returned without an exception but gave no id, so the stored operation
            // result is the only explanation; the null-conditionals keep a missing result from
            // throwing.
            var opResult = edgeWrapper.Attributes?.FeatureLineResult;
            report.AppendLine($"  FAIL — {opResult?.ActionResultType}: {opResult?.Error ?? opResult?.Value}");
            report.AppendLine("  >> Likely FEATURE LINE CREATION (geometry/site), not surface sampling.");
        }

        /// <summary>
        /// Assigns elevations with the Civil API alone, bypassing the populator. Run only calls
        /// this after confirming the id has a value, so .Value is safe to read here.
        /// </summary>
        private static void RunCivilAssignPhase(
            StringBuilder report,
            EdgeWrapperBase edgeWrapper,
            SurfaceWrapper surfaceWrapper,
            Transaction tr)
        {
            report.AppendLine("\n--- Phase 3: Civil API only (AssignElevationsFromSurface) ---");

            var featureLine = tr.GetObject(edgeWrapper.FeatureLineObjectId.Value, OpenMode.ForWrite) as FeatureLine;
            if (featureLine == null)
            {
                report.AppendLine("  FAIL — could not open feature line for write.");
                return;
            }

            try
            {
                SurfaceUtils.AssignFeatureLineAtElevation(surfaceWrapper.ObjectId, featureLine, false);
                // The Z summary is written only when assignment returns, so a failure shows the
                // exception line instead of stale Zs.
                SummarizeFeatureLineZs(report, featureLine, "  ");
            }
            catch (COMException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (AcException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (InvalidOperationException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (ArgumentException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
        }

        /// <summary>
        /// Runs the production populator on the same wrapper and feature line that phase 3 already
        /// elevated, then reports both its stored result and the feature line's resulting Zs.
        /// </summary>
        private static void RunPopulatorPhase(
            StringBuilder report,
            EdgeWrapperBase edgeWrapper,
            SurfaceWrapper surfaceWrapper,
            Transaction tr)
        {
            report.AppendLine("\n--- Phase 4: Production algorithm (PiPointsPopulator.AssignElevationFromSurface) ---");

            try
            {
                PiPointsPopulator.AssignElevationFromSurface(edgeWrapper, surfaceWrapper, true, true, null);

                var result = edgeWrapper.Attributes?.ElevationResult;
                report.AppendLine($"  ElevationResult: {result?.ActionResultType} — {result?.Error ?? result?.Value}");

                if (edgeWrapper.FeatureLineObjectId != null)
                {
                    var fl = tr.GetObject(edgeWrapper.FeatureLineObjectId.Value, OpenMode.ForRead) as FeatureLine;
                    if (fl != null)
                    {
                        SummarizeFeatureLineZs(report, fl, "  After populator: ");
                    }
                }

                // An Invalid result without an exception means the populator rejected the
                // elevations, which is why the hint points back to phases 1 and 3.
                if (result != null && result.ActionResultType == global::EVMENIX.Civil3D.Common.Types.ActionResultType.Invalid)
                {
                    report.AppendLine("  >> Populator marked invalid — compare with Phase 1/3 to see if surface had Z but algorithm rejected.");
                }
            }
            catch (AcException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (COMException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (InvalidOperationException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (ArgumentException ex)
            {
                report.AppendLine($"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
        }

        /// <summary>
        /// Samples the wrapper at the phase 1 points after both elevation passes, so a point that
        /// passed phase 1 but fails here isolates the sampler or wrapper geometry.
        /// </summary>
        private static void RunSamplerPhase(
            StringBuilder report,
            EdgeWrapperBase edgeWrapper,
            System.Collections.Generic.List<Point2dWrapper> planPoints,
            Transaction tr)
        {
            report.AppendLine("\n--- Phase 5: Sync sampler (PropertyLineElevationSampler) ---");

            int ok = 0;
            int fail = 0;

            for (int i = 0; i < planPoints.Count; i++)
            {
                Point2dWrapper p = planPoints[i];
                if (PropertyLineElevationSampler.TrySampleElevationAtXY(edgeWrapper, p, tr, out double z))
                {
                    ok++;
                    report.AppendLine($"  P{i}: OK Z={z:F4}");
                }
                else
                {
                    fail++;
                    report.AppendLine($"  P{i}: FAIL at ({p.X:F2},{p.Y:F2})");
                }
            }

            report.AppendLine($"  Summary: {ok}/{planPoints.Count} OK, {fail} failed.");

            // Unlike phase 1, a partial failure is tested first here; every point failing falls to
            // the second branch, and all points passing writes no verdict.
            if (fail > 0 && ok > 0)
            {
                report.AppendLine("  >> Sampler/geometry offset — FL may not pass within plan tolerance at some vertices.");
            }
            else if (fail > 0)
            {
                report.AppendLine("  >> Sampler failed everywhere — check FL nodes vs plan points (algorithm/wrapper).");
            }
        }

        /// <summary>
        /// Reports point count, Z range and how many points still have Z within 1e-6 of zero, which
        /// shows elevations that were never assigned. For Zs 0, 12.5 and 13 it prints range
        /// [0.0000, 13.0000] and near-zero Z: 1.
        /// </summary>
        private static void SummarizeFeatureLineZs(StringBuilder report, FeatureLine featureLine, string prefix)
        {
            var pts = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            // Returning early on an empty set keeps the MaxValue and MinValue seeds from being
            // printed as a range.
            if (pts == null || pts.Count == 0)
            {
                report.AppendLine(prefix + "No feature line points.");
                return;
            }

            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            int near = 0;
            foreach (Point3d pt in pts)
            {
                if (pt.Z < minZ) minZ = pt.Z;
                if (pt.Z > maxZ) maxZ = pt.Z;
                if (Math.Abs(pt.Z) <= 1e-6) near++;
            }

            report.AppendLine($"{prefix}FL points: {pts.Count}, Z range [{minZ:F4}, {maxZ:F4}], near-zero Z: {near}");
        }
    }
}
