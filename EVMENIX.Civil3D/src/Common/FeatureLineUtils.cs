/*
 * Creates Civil 3D feature lines for lot-line edges inside the caller's top transaction and
 * records each outcome on the edge's attribute results. It also works out the plan bulge of every
 * span of a feature line. CreateFeatureLine picks a name and looks it up in the shared static
 * FeatureLinesByName list. A match goes to HandleExistingFeatureLine, which reuses the cached id
 * and point snapshot; otherwise CreateNewFeatureLine builds a base curve, calls
 * FeatureLine.Create, moves the result to the site, names it and links it to the edge. Style
 * helpers make sure the grading style exists, stamp it on lot-line feature lines and put it last
 * in the site-creation style priority. ResolveSpanBulges classifies spans between PI points, then
 * falls back to curve, exploded and densified geometry for spans it could not resolve.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Autodesk.Civil.ApplicationServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common
{
    public static class FeatureLineUtils
    {
        /// <summary>
        /// Read only by HandleGeneralException, which takes its Editor to report errors; Cleanup
        /// sets it back to null.
        /// </summary>
        public static Document Document;
        /// <summary>
        /// Shared singleton logger used by every method here for operation and error entries.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Each entry holds a feature line name, its object id and a point snapshot.
        /// CreateFeatureLine matches Item1 ordinally and takes the first hit, so a later entry with
        /// the same name is never used. Cleanup sets the list to null.
        /// </summary>
        public static List<(string, ObjectId, Point3d[])> FeatureLinesByName = new List<(string, ObjectId, Point3d[])>();
        // Prefix of the generated feature line names ("DRT-LL-{guid}").
        private const string GeneratedFeatureLinePrefix = "DRT-LL-";
        /// <summary>
        /// Plan-distance tolerance, in drawing units, passed to every PI mapping, span
        /// classification, on-circle check and point comparison in the bulge code.
        /// </summary>
        private const double SpanPlanTolerance = 0.0001;

        /// <summary>
        /// Guid format "N" gives 32 hex digits with no hyphens, so every call yields a fresh name
        /// that cannot match an existing cache entry.
        /// </summary>
        private static string NewGeneratedFeatureLineName()
            => GeneratedFeatureLinePrefix + Guid.NewGuid().ToString("N");

        // Queue the graphics flush around the native Civil 3D feature-line create call.
        private static void SyncGraphicsPipelineAroundCivilFeatureLineCreate()
        {
            // CreateNewFeatureLine calls this pair twice: just before FeatureLine.Create and again
            // after the optional MoveToSite.
            DocumentManager.QueueGraphicsFlush();
            DocumentManager.QueueForGraphicsFlushAllowWhileUndoRecording();
        }

        /// <summary>
        /// lotLine is passed by ref because the existing-line path and the site manager can swap it
        /// for a wrapper rebuilt by BuildCurveFromNodes. Success and failure are written to
        /// lotLine.Attributes.FeatureLineResult and SiteResult rather than thrown; AutoCAD and
        /// general exceptions are caught at the end.
        /// </summary>
        public static void CreateFeatureLine(
            ref EdgeWrapperBase lotLine,
            Site site,
            SiteManager siteManager,
            bool includeSite = false)
        {
            // lotLine itself is dereferenced here, so a null edge fails before any result is
            // recorded; a null site only logs a null SiteId.
            _logger.LogOperation("CreateFeatureLine", "Starting feature line creation",
                new Dictionary<string, object> { ["EdgeId"] = lotLine.ObjectId.Handle.Value, ["SiteId"] = site?.ObjectId.Handle.Value });

            // Use the current document transaction; no new transaction is created here.
            var activeTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            // Without an enclosing transaction nothing is created. Attributes and
            // FeatureLineResult are assumed non-null on this path.
            if (activeTransaction == null)
            {
                lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.FeatureLineResult.Error = "Feature line creation failed (no transaction)";
                return;
            }

            LabelManager labelManager = new LabelManager(DocumentManager.ActiveDocument.Database, DocumentManager.ActiveDocument.Editor);
            // layerManager is handed down to create the valid feature-line layer and to move the
            // new feature line onto it.
            LayerManager layerManager = new LayerManager(DocumentManager.ActiveDocument.Database, DocumentManager.ActiveDocument.Editor);

            // Reuse the name recorded in a prior result; otherwise generate a new unique name.
            string existingValue = lotLine.Attributes?.FeatureLineResult?.Value as string;
            // A prior result counts as resumable only when its Value is a non-empty string other
            // than the text of ActionResultType.None. For example, Value "DRT-LL-…" is reused as
            // the name, while null, "" or "None" gets a new generated name.
            bool hasResumableResult = !string.IsNullOrEmpty(existingValue)
                && !string.Equals(existingValue, ActionResultType.None.ToString(), StringComparison.Ordinal);
            string uniqueName = hasResumableResult ? existingValue : NewGeneratedFeatureLineName();

            // FeatureLinesByName keeps only the name, the object id and the last known point snapshot.
            (string, ObjectId, Point3d[]) featureLineByName = FeatureLinesByName?
                .FirstOrDefault(entry => string.Equals(uniqueName, entry.Item1, StringComparison.Ordinal))
                ?? default((string, ObjectId, Point3d[]));
            // default of the value tuple has a null Item1, so a null name means no entry matched,
            // and that includes the case where FeatureLinesByName is null.
            bool existingEntryFound = featureLineByName.Item1 != null;

            try
            {
                // Only a reused name can match here, because a freshly generated GUID name is new
                // by construction.
                if (existingEntryFound)
                {
                    _logger.LogOperation("ExistingFeatureLine", "Processing existing feature line",
                        new Dictionary<string, object> { ["FeatureLineName"] = uniqueName, ["MatchedFeatureLineName"] = featureLineByName.Item1 });
                    // Passes the cached id and snapshot; the handler may still fall back to
                    // creating a new line under a different generated name.
                    HandleExistingFeatureLine(activeTransaction, ref lotLine, featureLineByName.Item2, featureLineByName.Item3, layerManager, site);
                }
                else
                {
                    _logger.LogOperation("NewFeatureLine", "Creating new feature line", new Dictionary<string, object> { ["Name"] = uniqueName });
                    // The new line is given uniqueName, which is the reused name or the new GUID
                    // name picked above.
                    CreateNewFeatureLine(ref lotLine, uniqueName, layerManager, site);
                }

                // Add to site if specified
                if (includeSite)
                {
                    // Site handling runs only when the caller asks for it with includeSite;
                    // otherwise SiteResult is left unchanged.
                    if (site != null)
                    {
                        // Starts true so that any failure to confirm the current site still leads
                        // to an add attempt below.
                        bool shouldAddToSite = true;

                        // Check if the feature line is already in the correct site
                        if (siteManager != null && lotLine.FeatureLineReference != null)
                        {
                            // IsValid is checked before asking the site manager, so a stale
                            // reference skips the membership test and goes straight to the add.
                            if (lotLine.FeatureLineReference.ObjectId.IsValid)
                            {
                                try
                                {
                                    // CreateNewFeatureLine has already tried
                                    // FeatureLine.MoveToSite for new lines, so this check can find
                                    // the line already in place.
                                    if (siteManager.IsFeatureLineInSite(lotLine.FeatureLineReference.ObjectId, site))
                                    {
                                        _logger.LogOperation("FeatureLineAlreadyInSite", "Feature line is already in the correct site",
                                            new Dictionary<string, object>
                                            {
                                                ["FeatureLineId"] = lotLine.FeatureLineReference.ObjectId.Handle.Value,
                                                ["SiteId"] = site.ObjectId.Handle.Value,
                                                ["SiteName"] = site.Name
                                            });
                                        // Marks SiteResult valid with the site's name and handle,
                                        // the same outcome a successful add would record.
                                        shouldAddToSite = false; // Already there, no need to add

                                        // Update the result to indicate it's already in the correct site
                                        lotLine.Attributes.SiteResult.ActionResultType = ActionResultType.Valid;
                                        lotLine.Attributes.SiteResult.Value = site.Name;
                                        lotLine.Attributes.SiteResult.HandleId = site.ObjectId.Handle.ToString();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The error is only logged; shouldAddToSite stays true, so the
                                    // add below is still attempted.
                                    _logger.LogError("CheckFeatureLineSite", "Error checking feature line site assignment", ex);
                                    // Continue with normal processing if we can't determine current site
                                }
                            }
                        }

                        // Add feature line to site only if it's not already there
                        if (shouldAddToSite && siteManager != null && lotLine.FeatureLineReference != null)
                        {
                            _logger.LogOperation("AddToSite", "Adding feature line to site");
                            // Also takes lotLine by ref, so the wrapper the caller gets back may
                            // be replaced by the site manager.
                            siteManager.AddFeatureLineToSite(ref lotLine, site);
                        }
                    }
                    else
                    {
                        // A null site overwrites SiteResult with a new invalid result instead of
                        // editing the existing one.
                        _logger.LogOperation("NoSiteAvailable", "No site available for feature line creation");
                        lotLine.Attributes.SiteResult = new OperationResult(ProcessType.Site)
                        {
                            ActionResultType = ActionResultType.Invalid,
                            Error = "No site available for feature line processing"
                        };
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception eAcad)
            {
                // AutoCAD runtime errors are routed to the highlighting handler unless they carry
                // one of the two ignored error statuses.
                HandleAutoCADException(eAcad, ref lotLine, lotLine.FeatureLineReference);
            }
            catch (System.Exception ex)
            {
                // HandleGeneralException acts only on Autodesk.AutoCAD.Runtime.Exception
                // instances; for any other exception type it does nothing, and FeatureLineResult
                // keeps whatever earlier code set.
                HandleGeneralException(ex, ref lotLine, lotLine?.FeatureLineReference);
            }
        }

        /// <summary>
        /// Reuses a cached feature line when its id still opens and its snapshot has at least two
        /// points. Every other case creates a new line under a new generated name, not the cached
        /// one.
        /// </summary>
        private static void HandleExistingFeatureLine(
            Transaction transaction,
            ref EdgeWrapperBase lotLine,
            ObjectId existingFeatureLineId,
            Point3d[] existingFeatureLinePoints,
            LayerManager layerManager,
            Site site)
        {
            // A null, invalid or erased id cannot be reopened, so a replacement is created first.
            if (existingFeatureLineId.IsNull || !existingFeatureLineId.IsValid || existingFeatureLineId.IsErased)
            {
                // Create new if reference is invalid/erased
                CreateNewFeatureLine(ref lotLine, NewGeneratedFeatureLineName(), layerManager, site);
                // If we have the snapshot from the cache (it persists after erase), update edge nodes
                if (existingFeatureLinePoints != null && existingFeatureLinePoints.Length >= 2)
                {
                    // The snapshot stays in the cache after the original line is erased, so the
                    // edge's nodes can still follow its last known shape; with three or more nodes
                    // BuildCurveFromNodes then rebuilds the wrapper.
                    lotLine.AddNodesToEdgeFromFeatureLinePoints(existingFeatureLinePoints);
                    lotLine = BuildCurveFromNodes(transaction, lotLine);
                }
                // Returns here so the reuse steps below never run against an erased id.
                return;
            }

            // If we have a snapshot, use it to update edge nodes before processing
            if (existingFeatureLinePoints == null || existingFeatureLinePoints.Length < 2)
            {
                // Snapshot incomplete: create new
                CreateNewFeatureLine(ref lotLine, NewGeneratedFeatureLineName(), layerManager, site);
                // With fewer than two snapshot points there is no shape to apply to the edge, so a
                // new line is created from the edge's own geometry.
                return;
            }

            // Returns null both when opening throws and when the object is not a FeatureLine; both
            // cases fall back to creation.
            var existingFeatureLine = GetFeatureLineForWrite(transaction, existingFeatureLineId);
            if (existingFeatureLine == null)
            {
                CreateNewFeatureLine(ref lotLine, NewGeneratedFeatureLineName(), layerManager, site);
                return;
            }

            // Order matters: nodes come from the snapshot first, then the feature line is linked,
            // so FeatureLineObjectId is already set when BuildCurveFromNodes chooses its
            // feature-line wrapper variant.
            lotLine.AddNodesToEdgeFromFeatureLinePoints(existingFeatureLinePoints);
            AssignFeatureLineToLotLine(transaction, ref lotLine, existingFeatureLine, layerManager);
            lotLine = BuildCurveFromNodes(transaction, lotLine);
        }

        // Reads all feature line points and records crash breadcrumbs around the native call.
        internal static Point3d[] SnapshotFeatureLinePoints(FeatureLine featureLine,
            string caller = "feature-line-collection")
        {
            // The handle stays null until the line is known to be non-null and not erased; the
            // breadcrumb carries that null until it is replaced.
            var handle = default(string);
            bool startLogged = false;
            // One dictionary is mutated and passed to every breadcrumb call, so later keys such as
            // pointCount, exceptionType or failureReason are added to the same instance.
            var breadcrumb = new Dictionary<string, object>
            {
                ["attemptId"] = Guid.NewGuid().ToString("N"),
                ["featureLineHandle"] = handle,
                ["pointType"] = FeatureLinePointType.AllPoints.ToString(),
                ["caller"] = caller
            };

            // Even when there is no line, a start and a failed breadcrumb are both written, so
            // every attempt pairs a start with an outcome.
            if (featureLine == null)
            {
                breadcrumb["failureReason"] = "feature-line-null";
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-start",
                    breadcrumb);
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-failed",
                    breadcrumb);
                return null;
            }

            try
            {
                // A disposed object is turned into an exception so the catch block records its
                // type and HResult; startLogged is still false there, so the start breadcrumb is
                // written too.
                if (featureLine.IsDisposed) throw new ObjectDisposedException(nameof(featureLine));
                if (featureLine.IsErased)
                {
                    breadcrumb["failureReason"] = "feature-line-erased";
                    Civil3dE2EEventSink.RecordCrashBreadcrumb(
                        "feature-line-get-points-start",
                        breadcrumb);
                    Civil3dE2EEventSink.RecordCrashBreadcrumb(
                        "feature-line-get-points-failed",
                        breadcrumb);
                    return null;
                }
                // A failure to read the handle is ignored and the breadcrumb keeps a null handle.
                try { handle = featureLine.ObjectId.Handle.ToString(); } catch { }
                breadcrumb["featureLineHandle"] = handle;

                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-start",
                    breadcrumb);
                // Marks the start breadcrumb as written, so the catch block does not write it a
                // second time.
                startLogged = true;

                // The collection is disposed once its points have been copied into a plain array,
                // so callers get an array that does not depend on it.
                using (var collection = featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    var result = collection.Cast<Point3d>().ToArray();
                    breadcrumb["pointCount"] = result.Length;
                    Civil3dE2EEventSink.RecordCrashBreadcrumb(
                        "feature-line-get-points-complete",
                        breadcrumb);
                    return result;
                }
            }
            catch (Exception ex)
            {
                breadcrumb["exceptionType"] = ex.GetType().FullName;
                breadcrumb["hresult"] = ex.HResult;

                // Covers exceptions thrown before the start breadcrumb, so every failed record is
                // preceded by a start record.
                if (!startLogged)
                {
                    Civil3dE2EEventSink.RecordCrashBreadcrumb(
                        "feature-line-get-points-start",
                        breadcrumb);
                }

                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "feature-line-get-points-failed",
                    breadcrumb);
                return null;
            }
        }

        /// <summary>
        /// Tries the base curves in this order: a trimmed polyline for partially removed edges, the
        /// edge's own curve for ordinary geometry, a cloned block definition curve, and finally a
        /// straight chord. When it returns true, baseCurveId is set; temporaryBaseToErase is
        /// non-null only when a temporary entity was appended, and the caller erases it.
        /// </summary>
        private static bool TryGetHostSpaceBaseCurveForFeatureLine(Transaction tr, EdgeWrapperBase lotLine,
            LayerManager layerManager, out ObjectId baseCurveId, out Entity temporaryBaseToErase)
        {
            baseCurveId = ObjectId.Null;
            temporaryBaseToErase = null;

            // A partially removed lot line contributes only its surviving path through a temporary
            // host-space curve built from the trimmed geometry.
            if (lotLine.HasTrimmedGeometry && TryAppendTrimmedFeatureLineBase(
                    tr,
                    lotLine,
                    layerManager,
                    out baseCurveId,
                    out temporaryBaseToErase))
            {
                // If the trimmed base cannot be built, control falls through to the untrimmed
                // options, so the feature line then spans the whole edge.
                return true;
            }

            // Geometry that does not come from a block insert already lives in a host space, so
            // its own id is used and nothing temporary is created.
            if (!lotLine.IsGeometryFromBlockInsert)
            {
                // A null or invalid id makes the whole call fail, with no temporary entity left
                // behind.
                if (!lotLine.ObjectId.IsValid || lotLine.ObjectId.IsNull) return false;
                baseCurveId = lotLine.ObjectId;
                return true;
            }

            // The layer must exist before either temporary entity below is moved onto it.
            layerManager.EnsureLayerExists(
                tr,
                LayerManager.ValidFeatureLineLayerName,
                LayerManager.ValidFeatureLineLayerColor,
                LineWeight.ByLineWeightDefault);

            var db = DocumentManager.ActiveDocument.Database;
            // Opened for write because both the clone and the chord line are appended to the
            // current space.
            var currentSpaceBtr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            // Block/XREF definition curves are cloned into the current space and transformed to
            // world coordinates before being used as a feature line base. Only when the definition
            // curve is unavailable is a straight chord between the transformed endpoints used.
            try
            {
                // If the id does not open as a Curve, the pattern test is false and the code drops
                // to the chord fallback.
                if (tr.GetObject(lotLine.ObjectId, OpenMode.ForRead) is Curve originalDefinitionCurve)
                {
                    // The clone keeps the definition's shape, arcs included, while TransformBy
                    // moves it from block definition coordinates into world coordinates.
                    var tempCurve = (Curve)originalDefinitionCurve.Clone();
                    tempCurve.SetPropertiesFrom(originalDefinitionCurve);
                    tempCurve.TransformBy(lotLine.BlockDefinitionToWorld);
                    currentSpaceBtr.AppendEntity(tempCurve);
                    tr.AddNewlyCreatedDBObject(tempCurve, true);
                    // The layer is set after the entity is in the database, overriding the layer
                    // copied by SetPropertiesFrom.
                    tempCurve.Layer = LayerManager.ValidFeatureLineLayerName;

                    temporaryBaseToErase = tempCurve;
                    baseCurveId = tempCurve.ObjectId;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only logged; the chord fallback below still runs.
                _logger.LogError("FeatureLineUtils.TryGetHostSpaceBaseCurveForFeatureLine.CloneFailed",
                    "Could not clone block/xref definition curve for feature line base", ex);
            }

            try
            {
                // The chord needs both end nodes' original positions; without them there is no
                // base and no feature line.
                if (lotLine.StartNode?.OriginalPosition == null || lotLine.EndNode?.OriginalPosition == null) return false;
                var p1 = lotLine.StartNode.OriginalPosition.GetAutocadPoint3d();
                var p2 = lotLine.EndNode.OriginalPosition.GetAutocadPoint3d();
                Line tempLine = null;
                bool appended = false;
                try
                {
                    // The chord is a straight line between the two original endpoints, so any
                    // curvature of the edge is lost in this fallback.
                    tempLine = new Line(p1, p2);
                    tempLine.SetDatabaseDefaults();
                    tempLine.Layer = LayerManager.ValidFeatureLineLayerName;
                    currentSpaceBtr.AppendEntity(tempLine);
                    tr.AddNewlyCreatedDBObject(tempLine, true);
                    appended = true;
                    temporaryBaseToErase = tempLine;
                    baseCurveId = tempLine.ObjectId;
                    return true;
                }
                finally
                {
                    // Dispose the line if it never reached the database.
                    if (tempLine != null && !appended) tempLine.Dispose();
                }
            }
            catch (Exception exFallback)
            {
                _logger.LogError("FeatureLineUtils.TryGetHostSpaceBaseCurveForFeatureLine.FallbackLine",
                    "Chord-line fallback for block/xref feature line base failed", exFallback);
                // Failure here leaves both out values as set; the caller sees false and marks the
                // feature line result invalid.
                return false;
            }
        }

        /// <summary>
        /// Builds a polyline from the edge's trimmed geometry relative to its original curve and
        /// appends it to the current space as a temporary base. It returns false, with both out
        /// values cleared, whenever any step fails.
        /// </summary>
        private static bool TryAppendTrimmedFeatureLineBase(
            Transaction tr,
            EdgeWrapperBase lotLine,
            LayerManager layerManager,
            out ObjectId baseCurveId,
            out Entity temporaryBaseToErase)
        {
            baseCurveId = ObjectId.Null;
            temporaryBaseToErase = null;
            Polyline trimmedBase = null;

            try
            {
                if (!lotLine.ObjectId.IsValid || lotLine.ObjectId.IsNull)
                {
                    // Without a valid source id there is no original curve to trim against.
                    return false;
                }

                if (tr.GetObject(lotLine.ObjectId, OpenMode.ForRead) is not Curve originalCurve)
                {
                    return false;
                }

                // Fewer than two vertices cannot define a base, so the caller falls back to the
                // untrimmed paths.
                trimmedBase = lotLine.CreateTrimmedGeometryPolyline(originalCurve);
                if (trimmedBase == null ||
                    trimmedBase.NumberOfVertices < 2)
                {
                    return false;
                }

                layerManager.EnsureLayerExists(
                    tr,
                    LayerManager.ValidFeatureLineLayerName,
                    LayerManager.ValidFeatureLineLayerColor,
                    LineWeight.ByLineWeightDefault);

                // Copies the original curve's properties first, then the layer is overridden after
                // the append, so only the layer differs from the source.
                trimmedBase.SetPropertiesFrom(originalCurve);

                var db = DocumentManager.ActiveDocument.Database;
                var currentSpaceBtr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                currentSpaceBtr.AppendEntity(trimmedBase);
                tr.AddNewlyCreatedDBObject(trimmedBase, true);
                trimmedBase.Layer = LayerManager.ValidFeatureLineLayerName;

                temporaryBaseToErase = trimmedBase;
                baseCurveId = trimmedBase.ObjectId;
                // After the append the database owns the polyline; clearing the local stops the
                // finally block from disposing it.
                trimmedBase = null;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "FeatureLineUtils.TryAppendTrimmedFeatureLineBase",
                    "Could not build a temporary base curve for a trimmed lot line; the feature line would span geometry that was removed from the run",
                    ex,
                    new Dictionary<string, object> { ["EdgeId"] = lotLine.HandleId });
                return false;
            }
            finally
            {
                // Disposes the polyline only on paths where it never reached the database.
                trimmedBase?.Dispose();
            }
        }

        /// <summary>
        /// Creates one feature line from a host-space base curve in the caller's top transaction,
        /// names it and links it to the edge. Every failure writes an Invalid FeatureLineResult,
        /// and any temporary base curve is erased in the finally block whatever the outcome.
        /// </summary>
        private static void CreateNewFeatureLine(ref EdgeWrapperBase lotLine, string featureLineName, LayerManager layerManager, Site site)
        {
            // Use the current top transaction - do NOT create a new transaction here.
            var activeTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            // Same guard as in CreateFeatureLine, needed because HandleExistingFeatureLine also
            // calls this method.
            if (activeTransaction == null)
            {
                lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.FeatureLineResult.Error = "Feature line creation failed (no transaction)";
                return;
            }

            // A false result leaves no temporary entity, so returning here needs no cleanup.
            if (!TryGetHostSpaceBaseCurveForFeatureLine(activeTransaction, lotLine, layerManager, out var baseCurveId,
                    out var temporaryBaseToErase))
            {
                lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.FeatureLineResult.Error = "Feature line creation failed";
                return;
            }

            // Captured before the try so the finally block erases the temporary base even after
            // the early returns inside.
            bool eraseTemporaryHostBase = temporaryBaseToErase != null;
            try
            {
                // Opens for read with erased objects excluded and the locked-layer override on, so
                // a base on a locked layer still opens.
                var baseAutocadCurve = activeTransaction.GetObject(baseCurveId, OpenMode.ForRead, false, true);

                if (baseAutocadCurve is Curve curve)
                {
                    // Queue the graphics flush before the native create call and again after it.
                    SyncGraphicsPipelineAroundCivilFeatureLineCreate();
                    // Created with an empty name; the intended name is set afterwards on the
                    // persisted object.
                    var featureLineObjectId =
                        FeatureLine.Create(String.Empty, baseCurveId);

                    // A null id means the native call produced nothing; the temporary base is
                    // still erased by the finally block.
                    if (featureLineObjectId == ObjectId.Null)
                    {
                        lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                        lotLine.Attributes.FeatureLineResult.Error = "Feature line creation failed";
                        return;
                    }

                    // Move the feature line into the target site; a failure is logged and the
                    // feature line is kept.
                    if (site != null)
                    {
                        // An invalid site id skips the move without recording anything.
                        var siteId = site.ObjectId;
                        if (siteId.IsValid)
                        {
                            try
                            {
                                // Only the four exception types below are logged and tolerated;
                                // any other exception propagates to CreateFeatureLine's handlers,
                                // which do not update FeatureLineResult.
                                FeatureLine.MoveToSite(featureLineObjectId, siteId);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception exMove)
                            {
                                _logger.LogError("CreateNewFeatureLine.MoveToSite",
                                    "Feature line was created but could not be moved to the target site", exMove);
                            }
                            catch (Autodesk.Civil.CivilException exMove)
                            {
                                _logger.LogError("CreateNewFeatureLine.MoveToSite",
                                    "Feature line was created but could not be moved to the target site", exMove);
                            }
                            catch (InvalidOperationException exMove)
                            {
                                _logger.LogError("CreateNewFeatureLine.MoveToSite",
                                    "Feature line was created but could not be moved to the target site", exMove);
                            }
                            catch (ArgumentException exMove)
                            {
                                _logger.LogError("CreateNewFeatureLine.MoveToSite",
                                    "Feature line was created but could not be moved to the target site", exMove);
                            }
                        }
                    }

                    // Second graphics flush, after the create call and the site move.
                    SyncGraphicsPipelineAroundCivilFeatureLineCreate();

                    // Keep the temporary AutoCAD curve alive until the native FeatureLine.Create and
                    // graphics refresh calls have completed.
                    GC.KeepAlive(curve);
                    // Both references point to the same base object; keeping them reachable keeps
                    // the managed wrapper alive through the native calls above.
                    GC.KeepAlive(baseAutocadCurve);

                    FeatureLine newFeatureLine = null;
                    // Opened for write because Name, Description and the layer are changed on it
                    // next.
                    newFeatureLine = activeTransaction.GetObject(featureLineObjectId, OpenMode.ForWrite) as FeatureLine;
                    if (newFeatureLine == null)
                    {
                        lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                        lotLine.Attributes.FeatureLineResult.Error = "Feature line creation failed (unexpected object type)";
                        return;
                    }

                    // Name is applied to the persisted feature line after creation.
                    if (!string.IsNullOrEmpty(featureLineName))
                    {
                        // A naming failure is logged and the feature line is kept with its default
                        // name, so a later lookup by this name cannot find it.
                        try { newFeatureLine.Name = featureLineName; }
                        catch (Autodesk.AutoCAD.Runtime.Exception exSetName) { _logger.LogError("CreateNewFeatureLine.SetName",
                            "Feature line was created; setting display name failed", exSetName); }
                        catch (InvalidOperationException exSetName) { _logger.LogError("CreateNewFeatureLine.SetName",
                            "Feature line was created; setting display name failed", exSetName); }
                    }

                    // Sets the edge's FeatureLineObjectId and FeatureLineReference and moves the
                    // line onto the valid feature-line layer.
                    AssignFeatureLineToLotLine(activeTransaction, ref lotLine, newFeatureLine, layerManager);
                }
                else
                {
                    // Reached when the base id opens as something other than a Curve.
                    lotLine.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                    lotLine.Attributes.FeatureLineResult.Error = "Feature line creation failed: lot line is not a curve or could not be opened";
                }
            }
            finally
            {
                // The temporary base is erased only if it exists and is not already erased; the
                // feature line created from it is kept.
                if (eraseTemporaryHostBase && temporaryBaseToErase?.IsErased == false)
                {
                    try
                    {
                        // The erase happens inside the caller's transaction, so it is undone along
                        // with everything else if that transaction aborts.
                        temporaryBaseToErase.Erase();
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // Ignore: the temporary base may already be gone.
                    }
                }
            }
        }


        /// <summary>
        /// KeywordNotFound and AlreadyInDb are ignored silently; every other status is passed to
        /// the highlighting handler with the active document's editor.
        /// </summary>
        private static void HandleAutoCADException(Autodesk.AutoCAD.Runtime.Exception ex, ref EdgeWrapperBase lotLine, FeatureLine existingFeatureLine)
        {
            if (ex.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.KeywordNotFound &&
                ex.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.AlreadyInDb)
            {
                HighlightErrorHandler.HandleException(ex, DocumentManager.ActiveDocument.Editor, lotLine);
            }
        }

        /// <summary>
        /// Applies the same two ignored statuses, but it reports through the static Document
        /// field's editor instead of the active document's.
        /// </summary>
        private static void HandleGeneralException(System.Exception ex, ref EdgeWrapperBase lotLine, FeatureLine existingFeatureLine)
        {
            if (ex is Autodesk.AutoCAD.Runtime.Exception autocadEx)
            {
                if (autocadEx.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.KeywordNotFound &&
                    autocadEx.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.AlreadyInDb)
                {
                    HighlightErrorHandler.HandleException(ex, Document.Editor, lotLine);
                }
            }
        }

        /// <summary>
        /// Gives the feature line a fixed description, stores both its id and its object on the
        /// edge, and moves it to the valid feature-line layer with that layer's colour.
        /// </summary>
        private static void AssignFeatureLineToLotLine(Transaction transaction, ref EdgeWrapperBase lotLine, FeatureLine featureLine, LayerManager layerManager)
        {
            featureLine.Description = "Lot Line grading feature line";
            lotLine.FeatureLineObjectId = featureLine.ObjectId;
            lotLine.FeatureLineReference = featureLine;

            layerManager.AddCurveToLayer(transaction, lotLine.FeatureLineReference.ObjectId, LayerManager.ValidFeatureLineLayerName, LayerManager.ValidFeatureLineLayerColor);
        }

        /// <summary>
        /// Replaces an edge with three or more nodes by a new poly wrapper whose polyline passes
        /// through every node's original position. The new wrapper keeps the split info,
        /// attributes, JSON layer name and, when present, the feature line link. It takes its
        /// sub-segments from exploding that polyline.
        /// </summary>
        public static EdgeWrapperBase BuildCurveFromNodes(Transaction tr, EdgeWrapperBase baseEdgeWrapper)
        {
            // The source curve is opened for write and passed as the property source for the new
            // polyline and to the exploder.
            var lotLine = tr.GetObject(baseEdgeWrapper.ObjectId, OpenMode.ForWrite) as Curve;
            var pts = baseEdgeWrapper.Nodes.Select(nw => nw.OriginalPosition).ToList();
            // Two nodes already describe a straight edge, so for example a start and end node
            // alone return the same wrapper unchanged.
            if (pts.Count < 3) return baseEdgeWrapper; // nothing to do

            // Copy properties from original lot line
            using (var pl = PolyEdgeWrapperUtils.CreatePolylineFromPoints(pts, lotLine))
            {
                // The feature-line variant is chosen only when FeatureLineObjectId has a value, so
                // callers link the feature line before calling this method.
                EdgeWrapperBase wrapper =
                    baseEdgeWrapper.FeatureLineObjectId.HasValue
                        ? PolyEdgeWrapperUtils.CreatePolyEdgeWrapperFromFeatureline(pl,
                            baseEdgeWrapper.FeatureLineObjectId.Value,
                            baseEdgeWrapper.FeatureLineReference, baseEdgeWrapper.SplitInfo,
                            baseEdgeWrapper.ObjectId, baseEdgeWrapper.Attributes,
                            baseEdgeWrapper.JsonLayerName)
                        : PolyEdgeWrapperUtils.CreatePolyEdgeWrapper(pl,
                            baseEdgeWrapper.SplitInfo, baseEdgeWrapper.ObjectId, baseEdgeWrapper.Attributes,
                            baseEdgeWrapper.JsonLayerName);
                // Start and end are taken from the first and last entries of the node list, not
                // from the new polyline's vertices.
                wrapper.StartNode = baseEdgeWrapper.Nodes.First();
                wrapper.EndNode = baseEdgeWrapper.Nodes.Last();

                ((IPolySubEdgeContainer)wrapper).AddSubSegments(Exploder.ExplodePolyline(pl, lotLine, baseEdgeWrapper, "BuildCurveFromNodes"));

                // Final Curve
                return wrapper;
            }
        }

        /// <summary>
        /// Any exception while opening, and any object that is not a FeatureLine, both give null;
        /// callers check for null instead of catching.
        /// </summary>
        public static FeatureLine GetFeatureLineForWrite(Transaction tr, ObjectId id)
        {
            try { return tr.GetObject(id, OpenMode.ForWrite) as FeatureLine; }
            catch { return null; }
        }

        /// <summary>
        /// Same contract as the write variant, but it opens for read.
        /// </summary>
        public static FeatureLine GetFeatureLineForRead(Transaction tr, ObjectId id)
        {
            try { return tr.GetObject(id, OpenMode.ForRead) as FeatureLine; }
            catch { return null; }
        }

        public static void Cleanup()
        {
            // After Cleanup the list is null; CreateFeatureLine's lookup tolerates that, so every
            // edge is then treated as new.
            if (FeatureLinesByName != null)
            {
                // The cache holds only names, ids and point snapshots; nothing is disposed or erased.
                FeatureLinesByName.Clear();
                FeatureLinesByName = null;
            }
            Document = null;
        }

        /// <summary>
        /// Ensures the graded feature-line style inside its own transaction context. Complete is
        /// reached only if EnsureFeatureLineStyle returns without throwing.
        /// </summary>
        public static void CreateFeatureLineStyle()
        {
            using (var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CreateFeatureLineStyle"))
            {
                // EnsureFeatureLineStyle works in the document's top transaction, read right after
                // the context is started.
                var tr = DocumentManager.ActiveDocument.TransactionManager.TopTransaction;
                EnsureFeatureLineStyle(
                    CivilApplication.ActiveDocument,
                    tr,
                    LayerManager.GRADED_FEATURELINES_STYLE_NAME,
                    "The style used for the graded feature lines.");
                tx.Complete();
            }
        }

        // Adds the named feature line style if it is missing; an erased style of that name is restored.
        private static void EnsureFeatureLineStyle(CivilDocument civilDoc, Transaction tr, string styleName,
            string description)
        {
            // Adds the named style if it is missing; an existing, non-erased style is left exactly
            // as it is.
            var styles = civilDoc.Styles.FeatureLineStyles;

            if (styles.Contains(styleName))
            {
                var existingId = styles[styleName];
                if (existingId.IsErased)
                {
                    // Opening with openErased true and calling Erase(false) restores the erased
                    // style instead of adding a duplicate name.
                    tr.GetObject(existingId, OpenMode.ForWrite, true).Erase(false);
                    _logger.LogOperation("EnsureFeatureLineStyle.Unerased", $"Restored the erased feature line style '{styleName}'");
                }
                else
                {
                    GradingFeatureLinesLogger.Debug($"A Feature Line style named '{styleName}' already exists.");
                }

                return;
            }

            // New styles get the given description and a visible display model coloured pure red,
            // RGB 255, 0, 0.
            var featureLineStyleId = styles.Add(styleName);
            var featureLineStyle = (FeatureLineStyle)tr.GetObject(featureLineStyleId, OpenMode.ForWrite);
            featureLineStyle.Description = description;

            var displayProperties = featureLineStyle.GetFeatureLineDisplayStyleModel();
            displayProperties.Color = Color.FromRgb(255, 0, 0);
            displayProperties.Visible = true;

            GradingFeatureLinesLogger.Debug($"Created new Feature Line style: {styleName}");
        }

        /// <summary>
        /// Sets the graded style name on every lot-line feature line in one transaction. Entries
        /// that are not edge wrappers, and ids that are null, invalid or erased, are skipped.
        /// </summary>
        public static void StampLotLineFeatureLineStyle(BlockLotElements blockLotElements)
        {
            var edgeWrappers = blockLotElements.LotLines?.Item1;
            // A null tuple, a null list or an empty list returns before any transaction is
            // started.
            if (edgeWrappers == null || edgeWrappers.Count == 0) return;

            string lotLineStyleName = LayerManager.GRADED_FEATURELINES_STYLE_NAME;
            int stamped = 0, failed = 0;

            using (var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "StampLotLineFeatureLineStyle"))
            {
                var tr = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                foreach (var wrapper in edgeWrappers.OfType<EdgeWrapperBase>())
                {
                    var featureLineId = wrapper?.FeatureLineObjectId;
                    if (featureLineId == null || !featureLineId.Value.IsValid || featureLineId.Value.IsErased)
                        continue;

                    try
                    {
                        // An id that opens as something other than a FeatureLine is skipped
                        // without counting as a failure.
                        if (tr.GetObject(featureLineId.Value, OpenMode.ForWrite) is not FeatureLine featureLine)
                            continue;
                        featureLine.StyleName = lotLineStyleName;
                        stamped++;
                    }
                    catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception || ex is System.ArgumentException)
                    {
                        failed++;
                    }
                }

                // Completing after the loop keeps the successful stamps even when some lines
                // failed.
                tx.Complete();
            }

            _logger.LogOperation("StampLotLineFeatureLineStyle.Done",
                $"Applied the lot-line feature line style ahead of style priority ordering",
                new Dictionary<string, object> { ["Stamped"] = stamped, ["Failed"] = failed, ["Style"] = lotLineStyleName });
        }

        /// <summary>
        /// Rebuilds the site-creation feature-line style priority so the graded style comes last
        /// and erased ids are dropped. For example, an existing order A, graded, B, erased C
        /// becomes A, B, graded. It returns early when the style does not exist, and logs AutoCAD
        /// and Civil exceptions instead of throwing them.
        /// </summary>
        public static void ApplyFeatureLineStylePriority()
        {
            try
            {
                var civilDoc = CivilApplication.ActiveDocument;
                var featureLineStyles = civilDoc.Styles.FeatureLineStyles;
                if (!featureLineStyles.Contains(LayerManager.GRADED_FEATURELINES_STYLE_NAME))
                {
                    _logger.LogOperation("ApplyFeatureLineStylePriority.Skipped", "The grading feature line style is missing; priority not applied.");
                    return;
                }

                var lotLineStyleId = featureLineStyles[LayerManager.GRADED_FEATURELINES_STYLE_NAME];
                var settings = civilDoc.Settings.GetSettings<SettingsCmdCreateSite>();
                var stylePriority = settings.FeatureLine.FeatureLineStyle;

                var reordered = new ObjectIdCollection();
                var existing = stylePriority.Value;
                if (existing != null)
                {
                    foreach (ObjectId id in existing)
                    {
                        // Leaving out the graded id here keeps it from appearing twice once it is
                        // appended below.
                        if (id == lotLineStyleId || id.IsErased) continue;
                        reordered.Add(id);
                    }
                }
                reordered.Add(lotLineStyleId);

                // The whole reordered collection is assigned back to the setting's Value.
                stylePriority.Value = reordered;

                _logger.LogOperation("ApplyFeatureLineStylePriority.Applied", "Site feature line style priority ordered: existing styles first, grading feature line style last", new Dictionary<string, object>
                {
                    ["LotLineStyle"] = LayerManager.GRADED_FEATURELINES_STYLE_NAME,
                    ["TotalStylesInPriority"] = reordered.Count
                });
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError("ApplyFeatureLineStylePriority.Failed", "Could not order the site feature line style priority", ex);
            }
            catch (Autodesk.Civil.CivilException ex)
            {
                _logger.LogError("ApplyFeatureLineStylePriority.Failed", "Could not order the site feature line style priority", ex);
            }
        }

        // Works out the plan bulge of each span between PI points. Spans that cannot be classified
        // from the feature line points are resolved from the curve geometry, and otherwise stay
        // marked as needing the native bulge.
        internal static SpanBulgeCensus ResolveSpanBulges(FeatureLine featureLine, Point3dCollection piPoints, int segmentCount)
        {
            // A negative segmentCount is treated as zero, so every per-span array is empty; index
            // i of each array is the span from PI i to PI i+1.
            int size = segmentCount < 0 ? 0 : segmentCount;
            var census = new SpanBulgeCensus
            {
                Bulges = new double[size],
                NeedsNative = new bool[size],
                CenterX = new double[size],
                CenterY = new double[size],
                CounterClockwise = new bool[size],
                Fitted = new bool[size]
            };

            var totalWatch = Stopwatch.StartNew();
            try
            {
                // Missing inputs, zero spans or fewer than two PIs leave every span needing the
                // native bulge; for example, segmentCount 0 returns with empty arrays and
                // BareCount 0.
                if (featureLine == null || piPoints == null || segmentCount <= 0 || piPoints.Count < 2)
                {
                    MarkAllNative(census, segmentCount);
                    return census;
                }

                Point3dCollection allPoints;
                var getPointsWatch = Stopwatch.StartNew();
                try
                {
                    // AllPoints includes the points lying between PIs, which the span
                    // classification needs; only AutoCAD runtime exceptions are caught here.
                    allPoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    MarkAllNative(census, segmentCount);
                    return census;
                }
                finally
                {
                    getPointsWatch.Stop();
                    // The timing is recorded in finally, so it is set even when GetPoints throws.
                    census.GetPointsMs = getPointsWatch.ElapsedMilliseconds;
                }

                if (allPoints == null || allPoints.Count < 2)
                {
                    MarkAllNative(census, segmentCount);
                    return census;
                }

                census.AllPointCount = allPoints.Count;
                // Elevations are dropped; all bulge math runs on X and Y only.
                var allPlan = ToPlan(allPoints);
                var piPlan = ToPlan(piPoints);
                census.AllPlan = allPlan;

                // Every PI must be found in the all-points plan within tolerance; otherwise no
                // span can be bounded and all of them fall back to native.
                if (!FeatureLineBulgeMath.MapPiToAll(allPlan, piPlan, SpanPlanTolerance, out int[] piIndexInAll))
                {
                    MarkAllNative(census, segmentCount);
                    return census;
                }

                census.Mapped = true;
                census.PiIndexInAll = piIndexInAll;

                for (int segment = 0; segment < segmentCount; segment++)
                {
                    // When fewer PI indices were mapped than segmentCount + 1, the remaining spans
                    // have no end index. For example, segmentCount 3 with three mapped indices
                    // marks span 2 native and bare.
                    if (segment + 1 >= piIndexInAll.Length)
                    {
                        census.NeedsNative[segment] = true;
                        census.BareCount++;
                        continue;
                    }

                    int startIndex = piIndexInAll[segment];
                    int endIndex = piIndexInAll[segment + 1];
                    // ClassifySpan also returns midIndex, the intermediate point used as the third
                    // point of an arc fit.
                    var kind = FeatureLineBulgeMath.ClassifySpan(allPlan, startIndex, endIndex, SpanPlanTolerance, out int midIndex);

                    if (kind == FeatureLineBulgeMath.SpanKind.Straight)
                    {
                        census.Bulges[segment] = 0d;
                        census.StraightCount++;
                    }
                    else if (kind == FeatureLineBulgeMath.SpanKind.Bare)
                    {
                        census.NeedsNative[segment] = true;
                        census.BareCount++;
                    }
                    else if (!FeatureLineBulgeMath.TryFitSpanBulge(allPlan[startIndex], allPlan[midIndex], allPlan[endIndex],
                                 out double bulge, out double centerX, out double centerY, out double radius)
                             || !FeatureLineBulgeMath.ValidateOnCircle(allPlan, startIndex, endIndex, centerX, centerY, radius, SpanPlanTolerance))
                    {
                        census.NeedsNative[segment] = true;
                        census.RefitCount++;
                    }
                    else
                    {
                        census.Bulges[segment] = bulge;
                        census.CenterX[segment] = centerX;
                        census.CenterY[segment] = centerY;
                        // The bulge sign gives the direction: positive is counter-clockwise,
                        // negative is clockwise.
                        census.CounterClockwise[segment] = bulge > 0d;
                        census.Fitted[segment] = true;
                        census.FittedCount++;
                    }
                }

                // The geometry fallback runs only when some span was counted bare; it then updates
                // every span still flagged NeedsNative, refit spans included.
                if (census.BareCount > 0)
                {
                    FillBaresFromGeometry(featureLine, piPlan, census);
                }

                return census;
            }
            finally
            {
                totalWatch.Stop();
                // TotalMs is set on every return path, including the early MarkAllNative returns.
                census.TotalMs = totalWatch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Tries curve-derived pieces first, then pieces from exploding the feature line. When
        /// explode yields no pieces but a densified 3D polyline, it uses that instead. PieceSource
        /// records which source was used: gecurve, explode, explode-dense or none.
        /// </summary>
        private static void FillBaresFromGeometry(FeatureLine featureLine, FeatureLineBulgeMath.PlanPoint[] piPlan, SpanBulgeCensus census)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                FeatureLineBulgeMath.PlanPoint[] densePlan = null;
                var pieces = ExtractPiecesFromGeCurve(census, featureLine);
                if (pieces.Count > 0)
                {
                    census.PieceSource = "gecurve";
                }
                else
                {
                    pieces = ExtractPiecesFromExplode(census, featureLine, out densePlan);
                    census.PieceSource = pieces.Count > 0 ? "explode" : densePlan != null ? "explode-dense" : "none";
                }

                census.GeCurvePieces = pieces.Count;
                if (pieces.Count == 0)
                {
                    if (densePlan != null)
                    {
                        // The dense path is used only when no discrete pieces were found at all.
                        ResolveBaresFromDensePlan(densePlan, piPlan, census);
                    }
                    return;
                }

                // Pieces are matched to PIs in one forward pass: each piece's start is searched
                // from the PI after the last match, so pieces must come in PI order. A piece whose
                // start matches no later PI is skipped, and the cursor stays where it was.
                int searchStart = 0;
                foreach (var piece in pieces)
                {
                    int segment = -1;
                    for (int pi = searchStart; pi < piPlan.Length; pi++)
                    {
                        if (FeatureLineBulgeMath.PlanClose(piPlan[pi], piece.Start, SpanPlanTolerance))
                        {
                            segment = pi;
                            break;
                        }
                    }

                    if (segment < 0) continue;

                    searchStart = segment + 1;
                    // Spans already resolved from the feature line points are never overwritten;
                    // only NeedsNative spans take a value from a piece.
                    if (segment >= census.NeedsNative.Length || !census.NeedsNative[segment]) continue;

                    // A span takes its kind from the single piece that starts at its PI; a
                    // straight piece sets the bulge to 0.
                    if (!piece.IsArc)
                    {
                        census.Bulges[segment] = 0d;
                        census.NeedsNative[segment] = false;
                        census.BareCount--;
                        census.GeCurveResolved++;
                    }
                    else if (FeatureLineBulgeMath.TryFitSpanBulge(piece.Start, piece.Mid, piece.End,
                                 out double bulge, out double centerX, out double centerY, out _))
                    {
                        census.Bulges[segment] = bulge;
                        census.CenterX[segment] = centerX;
                        census.CenterY[segment] = centerY;
                        census.CounterClockwise[segment] = bulge > 0d;
                        census.Fitted[segment] = true;
                        census.NeedsNative[segment] = false;
                        census.BareCount--;
                        census.GeCurveResolved++;
                    }
                }
            }
            finally
            {
                watch.Stop();
                // GeCurveMs covers the whole fallback, including the explode and dense paths.
                census.GeCurveMs = watch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Drops Z from all three points; straight pieces pass their start as the mid point.
        /// </summary>
        private static SpanPiece MakePiece(Point3d start, Point3d mid, Point3d end, bool isArc)
        {
            return new SpanPiece
            {
                Start = new FeatureLineBulgeMath.PlanPoint(start.X, start.Y),
                Mid = new FeatureLineBulgeMath.PlanPoint(mid.X, mid.Y),
                End = new FeatureLineBulgeMath.PlanPoint(end.X, end.Y),
                IsArc = isArc
            };
        }

        /// <summary>
        /// Splits the feature line's geometry curve into pieces. Circular arcs keep a midpoint
        /// taken at the middle of their parameter range; every other curve type becomes a straight
        /// piece from start to end. Each early exit records its reason in GeCurveBail and returns
        /// an empty list.
        /// </summary>
        private static List<SpanPiece> ExtractPiecesFromGeCurve(SpanBulgeCensus census, FeatureLine featureLine)
        {
            var pieces = new List<SpanPiece>();
            Curve3d geCurve = null;
            Curve3d[] curves = null;
            try
            {
                try
                {
                    geCurve = featureLine.GetGeCurve();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    census.GeCurveBail = "gecurve-threw:" + ex.ErrorStatus.ToString();
                    return pieces;
                }

                if (geCurve == null)
                {
                    census.GeCurveBail = "gecurve-null";
                    return pieces;
                }

                if (geCurve is CompositeCurve3d composite)
                {
                    try
                    {
                        curves = composite.GetCurves();
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        census.GeCurveBail = "getcurves-threw:" + ex.ErrorStatus.ToString();
                        return pieces;
                    }
                }
                else
                {
                    // A curve that is not composite is treated as the single piece of the line.
                    curves = new[] { geCurve };
                }

                if (curves == null || curves.Length == 0)
                {
                    census.GeCurveBail = "gecurve-empty";
                    return pieces;
                }

                foreach (var curve in curves)
                {
                    if (curve == null) continue;

                    // Any non-arc sub-curve, of whatever type, is treated as a straight run
                    // between its endpoints.
                    if (!(curve is CircularArc3d))
                    {
                        pieces.Add(MakePiece(curve.StartPoint, curve.StartPoint, curve.EndPoint, false));
                        continue;
                    }

                    try
                    {
                        var interval = curve.GetInterval();
                        // For a circular arc the middle of the parameter interval is the arc's
                        // midpoint, which gives a third point for the bulge fit.
                        var mid = curve.EvaluatePoint((interval.LowerBound + interval.UpperBound) * 0.5);
                        pieces.Add(MakePiece(curve.StartPoint, mid, curve.EndPoint, true));
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // Skip an arc that cannot be evaluated.
                    }
                }

                // The reason is recorded only when every sub-curve was null or failed to evaluate.
                if (pieces.Count == 0)
                {
                    census.GeCurveBail = "gecurve-no-usable-pieces";
                }

                return pieces;
            }
            finally
            {
                if (curves != null)
                {
                    foreach (var curve in curves)
                    {
                        // When curves is the one-element array wrapping geCurve, the reference
                        // check stops it from being disposed twice.
                        if (curve != null && !ReferenceEquals(curve, geCurve) && !curve.IsDisposed)
                        {
                            curve.Dispose();
                        }
                    }
                }

                if (geCurve != null && !geCurve.IsDisposed)
                {
                    geCurve.Dispose();
                }
            }
        }

        /// <summary>
        /// Explodes the feature line into temporary entities. Arcs, lines and lightweight polylines
        /// become pieces; the first readable Polyline3d becomes a dense plan point list instead.
        /// Other entity types are only named in the bail reason. All exploded entities are disposed
        /// on exit.
        /// </summary>
        private static List<SpanPiece> ExtractPiecesFromExplode(SpanBulgeCensus census, FeatureLine featureLine,
            out FeatureLineBulgeMath.PlanPoint[] densePlan)
        {
            densePlan = null;
            var pieces = new List<SpanPiece>();
            var unhandledTypes = new HashSet<string>();
            var exploded = new DBObjectCollection();
            try
            {
                try
                {
                    featureLine.Explode(exploded);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // Combine appends to any reason already recorded by the curve extraction, so
                    // both failures stay visible.
                    census.GeCurveBail = Combine(census.GeCurveBail, "explode-threw:" + ex.ErrorStatus.ToString());
                    return pieces;
                }

                foreach (DBObject item in exploded)
                {
                    if (item is Arc arc)
                    {
                        try
                        {
                            // The arc's midpoint comes from the average of its start and end
                            // parameters.
                            var mid = arc.GetPointAtParameter((arc.StartParam + arc.EndParam) * 0.5);
                            pieces.Add(MakePiece(arc.StartPoint, mid, arc.EndPoint, true));
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // Skip an arc that cannot be evaluated.
                        }
                        continue;
                    }

                    if (item is Line line)
                    {
                        pieces.Add(MakePiece(line.StartPoint, line.StartPoint, line.EndPoint, false));
                    }
                    else if (item is Polyline polyline)
                    {
                        AddPolylinePieces(polyline, pieces);
                    }
                    else if (item != null)
                    {
                        if (item is Polyline3d polyline3d)
                        {
                            // Only the first Polyline3d that can be read supplies the dense plan;
                            // later ones are ignored.
                            if (densePlan == null)
                            {
                                densePlan = ExtractDensePlanFromPolyline3d(polyline3d);
                            }
                            if (densePlan == null)
                            {
                                unhandledTypes.Add("Polyline3d(unreadable)");
                            }
                        }
                        else
                        {
                            unhandledTypes.Add(item.GetType().Name);
                        }
                    }
                }

                // A bail reason is written only when neither pieces nor a dense plan came out of
                // the explode.
                if (pieces.Count == 0 && densePlan == null)
                {
                    census.GeCurveBail = Combine(census.GeCurveBail,
                        unhandledTypes.Count > 0
                            ? "explode-unhandled:" + string.Join("+", unhandledTypes.ToArray())
                            : "explode-empty");
                }

                return pieces;
            }
            finally
            {
                // The exploded entities were never added to the database, so this method owns them
                // and disposes each one.
                foreach (DBObject item in exploded)
                {
                    if (item != null && !item.IsDisposed)
                    {
                        item.Dispose();
                    }
                }
                exploded.Dispose();
            }
        }

        /// <summary>
        /// Adds one piece per polyline segment. A closed polyline has as many segments as vertices,
        /// with the last one wrapping to vertex 0 through the modulo. For example, 4 vertices give
        /// 3 segments when open and 4 when closed.
        /// </summary>
        private static void AddPolylinePieces(Polyline poly, List<SpanPiece> result)
        {
            int vertexCount = poly.NumberOfVertices;
            if (vertexCount < 2) return;

            int segmentCount = poly.Closed ? vertexCount : vertexCount - 1;
            for (int segment = 0; segment < segmentCount; segment++)
            {
                // A bulge of 1e-10 or less in absolute value is treated as straight, so no arc
                // segment is requested for it.
                if (Math.Abs(poly.GetBulgeAt(segment)) <= 1e-10)
                {
                    var start = poly.GetPoint3dAt(segment);
                    var end = poly.GetPoint3dAt((segment + 1) % vertexCount);
                    result.Add(MakePiece(start, start, end, false));
                    continue;
                }

                try
                {
                    // The arc segment is a geometry object disposed by the using block once its
                    // midpoint has been read.
                    using (var arcSegment = poly.GetArcSegmentAt(segment))
                    {
                        var interval = arcSegment.GetInterval();
                        var mid = arcSegment.EvaluatePoint((interval.LowerBound + interval.UpperBound) * 0.5);
                        result.Add(MakePiece(arcSegment.StartPoint, mid, arcSegment.EndPoint, true));
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Skip an arc segment that cannot be evaluated.
                }
            }
        }

        /// <summary>
        /// Explodes a 3D polyline and chains its segments into plan points: the first curve's
        /// start, then each curve's end. For example, 3 segments give 4 points. It assumes the
        /// segments come in order and returns null on explode failure or with fewer than two
        /// points.
        /// </summary>
        private static FeatureLineBulgeMath.PlanPoint[] ExtractDensePlanFromPolyline3d(Polyline3d poly3d)
        {
            var exploded = new DBObjectCollection();
            try
            {
                try
                {
                    poly3d.Explode(exploded);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    return null;
                }

                var plan = new List<FeatureLineBulgeMath.PlanPoint>(exploded.Count + 1);
                foreach (DBObject item in exploded)
                {
                    if (!(item is Curve curve)) continue;

                    if (plan.Count == 0)
                    {
                        var start = curve.StartPoint;
                        plan.Add(new FeatureLineBulgeMath.PlanPoint(start.X, start.Y));
                    }

                    var end = curve.EndPoint;
                    plan.Add(new FeatureLineBulgeMath.PlanPoint(end.X, end.Y));
                }

                return plan.Count >= 2 ? plan.ToArray() : null;
            }
            finally
            {
                foreach (DBObject item in exploded)
                {
                    if (item != null && !item.IsDisposed)
                    {
                        item.Dispose();
                    }
                }
                exploded.Dispose();
            }
        }

        private static void ResolveBaresFromDensePlan(FeatureLineBulgeMath.PlanPoint[] dense, FeatureLineBulgeMath.PlanPoint[] piPlan, SpanBulgeCensus census)
        {
            // The dense list must have more points than the feature line's own point list; for
            // example, 12 dense points against AllPointCount 12 bails with
            // "dense-not-tessellated:12<=12".
            census.DenseCount = dense.Length;
            if (dense.Length <= census.AllPointCount)
            {
                census.GeCurveBail = Combine(census.GeCurveBail,
                    "dense-not-tessellated:" + dense.Length.ToString() + "<=" + census.AllPointCount.ToString());
                return;
            }

            // PIs are mapped into the dense plan with the same tolerance as the first pass.
            if (!FeatureLineBulgeMath.MapPiToAll(dense, piPlan, SpanPlanTolerance, out int[] piIndexInDense))
            {
                census.GeCurveBail = Combine(census.GeCurveBail, "dense-unmapped");
                return;
            }

            // Spans already fitted as arcs must also read as arcs in the dense plan.
            int controls = 0;
            for (int segment = 0; segment < census.NeedsNative.Length; segment++)
            {
                // Only spans already fitted from the feature line points and no longer native act
                // as controls.
                if (!census.Fitted[segment] || census.NeedsNative[segment] || segment + 1 >= piIndexInDense.Length) continue;

                var kind = FeatureLineBulgeMath.ClassifySpan(dense, piIndexInDense[segment], piIndexInDense[segment + 1], SpanPlanTolerance, out _);
                // A single control that reads straight or bare in the dense plan rejects the whole
                // dense plan, and no span is changed.
                if (kind == FeatureLineBulgeMath.SpanKind.Straight || kind == FeatureLineBulgeMath.SpanKind.Bare)
                {
                    census.GeCurveBail = Combine(census.GeCurveBail, "dense-arc-control-failed:seg" + segment.ToString());
                    return;
                }
                controls++;
            }

            // Without at least one arc span to confirm the dense plan, it is not used.
            if (controls == 0)
            {
                census.GeCurveBail = Combine(census.GeCurveBail, "dense-no-arc-control");
                return;
            }

            census.DenseControls = controls;

            for (int segment = 0; segment < census.NeedsNative.Length; segment++)
            {
                if (!census.NeedsNative[segment] || segment + 1 >= piIndexInDense.Length) continue;

                int startIndex = piIndexInDense[segment];
                int endIndex = piIndexInDense[segment + 1];
                var kind = FeatureLineBulgeMath.ClassifySpan(dense, startIndex, endIndex, SpanPlanTolerance, out int midIndex);
                // In the dense plan a span read as straight or bare is resolved with bulge 0.
                if (kind == FeatureLineBulgeMath.SpanKind.Straight || kind == FeatureLineBulgeMath.SpanKind.Bare)
                {
                    census.Bulges[segment] = 0d;
                    census.NeedsNative[segment] = false;
                    census.BareCount--;
                    census.DenseStraight++;
                }
                else if (FeatureLineBulgeMath.TryFitSpanBulge(dense[startIndex], dense[midIndex], dense[endIndex],
                             out double bulge, out double centerX, out double centerY, out double radius)
                         && FeatureLineBulgeMath.ValidateOnCircle(dense, startIndex, endIndex, centerX, centerY, radius, SpanPlanTolerance))
                {
                    census.Bulges[segment] = bulge;
                    census.CenterX[segment] = centerX;
                    census.CenterY[segment] = centerY;
                    census.CounterClockwise[segment] = bulge > 0d;
                    census.Fitted[segment] = true;
                    census.NeedsNative[segment] = false;
                    census.BareCount--;
                    census.DenseArc++;
                }
            }
        }

        /// <summary>
        /// Joins reasons with "|"; for example, null and "a" give "a", and "a" and "b" give "a|b".
        /// </summary>
        private static string Combine(string existing, string addition)
            => string.IsNullOrEmpty(existing) ? addition : existing + "|" + addition;

        /// <summary>
        /// Flags every span native and overwrites BareCount with segmentCount, or 0 when it is
        /// negative, discarding any earlier counts.
        /// </summary>
        private static void MarkAllNative(SpanBulgeCensus census, int segmentCount)
        {
            for (int i = 0; i < census.NeedsNative.Length; i++)
            {
                census.NeedsNative[i] = true;
            }
            census.BareCount = segmentCount > 0 ? segmentCount : 0;
        }

        /// <summary>
        /// Projects each point to plan by keeping X and Y, in the same order as the collection.
        /// </summary>
        private static FeatureLineBulgeMath.PlanPoint[] ToPlan(Point3dCollection points)
        {
            var plan = new FeatureLineBulgeMath.PlanPoint[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                plan[i] = new FeatureLineBulgeMath.PlanPoint(points[i].X, points[i].Y);
            }
            return plan;
        }

        // Per-span bulge results and counters for one feature line.
        internal sealed class SpanBulgeCensus
        {
            /// <summary>
            /// Per span: 0 for straight, the fitted bulge for arcs, and left at 0 while NeedsNative
            /// is true.
            /// </summary>
            public double[] Bulges;
            /// <summary>
            /// True for spans whose bulge must still come from the native feature line; BareCount
            /// drops by one each time a fallback clears an entry.
            /// </summary>
            public bool[] NeedsNative;
            /// <summary>
            /// For each PI, its index in AllPlan; set only when Mapped is true.
            /// </summary>
            public int[] PiIndexInAll;
            public FeatureLineBulgeMath.PlanPoint[] AllPlan;
            public double[] CenterX;
            public double[] CenterY;
            public bool[] CounterClockwise;
            public bool[] Fitted;
            /// <summary>
            /// True once every PI has been located in the all-points plan.
            /// </summary>
            public bool Mapped;
            public int AllPointCount;
            public int StraightCount;
            public int FittedCount;
            /// <summary>
            /// Counts spans still unresolved; the trailing unmapped spans count here, while refit
            /// spans are counted only in RefitCount.
            /// </summary>
            public int BareCount;
            /// <summary>
            /// Arc candidates whose fit or on-circle check failed in the first pass.
            /// </summary>
            public int RefitCount;
            public long GetPointsMs;
            public long TotalMs;
            public int GeCurvePieces;
            public int GeCurveResolved;
            public long GeCurveMs;
            /// <summary>
            /// Which geometry source resolved native spans: gecurve, explode, explode-dense or
            /// none.
            /// </summary>
            public string PieceSource;
            /// <summary>
            /// "|"-joined reasons why the geometry fallbacks stopped; null when none was recorded.
            /// </summary>
            public string GeCurveBail;
            public int DenseCount;
            public int DenseStraight;
            public int DenseArc;
            /// <summary>
            /// Number of previously fitted arc spans that were confirmed as arcs in the dense plan.
            /// </summary>
            public int DenseControls;

            /// <summary>
            /// Builds a one-line diagnostic string. The dense part is left out when DenseCount is 0
            /// and the bail part when GeCurveBail is null; sum adds the straight, fitted and bare
            /// counters.
            /// </summary>
            public string Describe(int segmentCount)
            {
                return $"getpts={GetPointsMs}ms all={AllPointCount} mapped={Mapped} seg={segmentCount}"
                    + $" straight={StraightCount} fitted={FittedCount} bare={BareCount} refit={RefitCount}"
                    + $" gecurve={GeCurveMs}ms/{GeCurvePieces}pieces/{GeCurveResolved}resolved src={PieceSource ?? "n/a"}"
                    + (DenseCount == 0 ? "" : $" dense={DenseCount}/straight={DenseStraight}/arc={DenseArc}/ctl={DenseControls}")
                    + (GeCurveBail == null ? "" : " bail=" + GeCurveBail)
                    + $" sum={StraightCount + FittedCount + BareCount}";
            }
        }

        // One piece of a feature-line span: a straight run or a circular arc with its midpoint.
        private struct SpanPiece
        {
            /// <summary>
            /// Plan points of the piece; for straight pieces Mid equals Start, and only arcs carry
            /// a true midpoint.
            /// </summary>
            public FeatureLineBulgeMath.PlanPoint Start, Mid, End;
            /// <summary>
            /// Tells FillBaresFromGeometry whether to set bulge 0 or fit an arc through Start, Mid
            /// and End.
            /// </summary>
            public bool IsArc;
        }
    }
}
