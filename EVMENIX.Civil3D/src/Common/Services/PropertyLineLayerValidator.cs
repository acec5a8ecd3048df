/*
 * Checks whether drawing entities on a configured boundary layer can serve as property-line
 * boundaries and reports the outcome as a PropertyLineLayerValidationResult that carries a
 * message, a failure code and an optional remediation hint. ValidateEntity picks rules from the
 * JSON layer name: closed-feature-line layers use ValidateClosedFeatureLine, and other layers
 * route 3D polylines, feature lines and 2D polylines to their own checks. Relaxed layers turn most
 * problems into valid-with-warning results. ValidateLayerForDropdownSelection runs ValidateEntity
 * over every model-space boundary curve on one layer, picks one representative result by a fixed
 * priority and stamps layer-wide counts and per-entity diagnostics onto it. AutoCAD,
 * InvalidOperation and Argument exceptions become InspectionUnavailable results rather than
 * escaping.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Validates that picked entities on a configured property line layer are usable
    /// for the Property Lines plugin.
    /// </summary>
    public static class PropertyLineLayerValidator
    {
        /// <summary>
        /// Any coordinate whose absolute value is at or below one millionth counts as zero
        /// elevation, so a vertex at Z = 0.0000005 is treated as flat and one at Z = 0.00001 as
        /// elevated.
        /// </summary>
        public const double ElevationZeroTolerance = 0.000001;

        /// <summary>
        /// Relaxed layers are matched against the pond top of bank and limit of exclusion JSON
        /// names, ignoring case with ordinal comparison. On these layers, open rings, zero
        /// elevations, 2D polylines and failed inspections come back valid with a warning instead
        /// of invalid.
        /// </summary>
        public static bool UsesRelaxedBoundaryRules(string jsonLayerName)
        {
            return string.Equals(
                jsonLayerName,
                LayerManager.POND_TOP_OF_BANK_JSON_NAME,
                StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    jsonLayerName,
                    LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a layer must hold a closed Civil feature line is decided by the 3D boundary
        /// profiles DTO. When true, ValidateEntity skips every type-based check and uses
        /// ValidateClosedFeatureLine.
        /// </summary>
        public static bool RequiresClosedFeatureLine(string jsonLayerName)
        {
            return Dtos.BoundaryLayer3DProfiles.RequiresClosedFeatureLine(jsonLayerName);
        }

        /// <summary>
        /// The layer name is discarded, so every layer uses the same rule: one or more boundary
        /// curves passes and zero fails.
        /// </summary>
        public static bool HasValidBoundaryCurveCount(string jsonLayerName, int boundaryCurveCount)
        {
            _ = jsonLayerName;
            return boundaryCurveCount >= 1;
        }

        /// <summary>
        /// A null gap means no endpoints were measured and is never treated as closed. A gap
        /// exactly equal to the document's ring tolerance still counts as closed.
        /// </summary>
        public static bool HasClosedEndpointGap(double? endpointGap) =>
            endpointGap.HasValue && endpointGap.Value <= DocumentManager.ClosedRingEqualPointTolerance;

        /// <summary>
        /// Only EdgeWrapperBase items are inspected and all other wrappers are skipped. A null
        /// sequence, an empty one, or edges whose nodes are all flat give false.
        /// </summary>
        public static bool HasElevatedNodes(IEnumerable<GeometryWrapperBase> propertyLines)
        {
            if (propertyLines == null)
            {
                return false;
            }

            // The first qualifying edge ends the scan, so the order of edges only affects how much
            // work is done, never the answer.
            foreach (var edge in propertyLines.OfType<EdgeWrapperBase>())
            {
                // An edge linked to a non-null feature line id counts as elevated without its
                // nodes being checked. An edge whose id is absent (null Nullable) compares as
                // not-false and falls through to the node checks.
                if (edge.FeatureLineObjectId?.IsNull == false)
                {
                    return true;
                }

                if (edge.Nodes == null)
                {
                    continue;
                }

                foreach (var node in edge.Nodes.Where(node => node != null))
                {
                    // Both the current elevation and the Z of the original position are checked,
                    // so a node that was flattened but originally sat above zero still counts as
                    // elevated.
                    if (Math.Abs(node.Elevation) > ElevationZeroTolerance)
                    {
                        return true;
                    }

                    if (node.OriginalPosition != null && Math.Abs(node.OriginalPosition.Z) > ElevationZeroTolerance)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Validates one picked entity, typically from a user selection, by opening it read-only in
        /// its own transaction and passing it to ValidateEntity with the same layer and site
        /// arguments.
        /// </summary>
        public static PropertyLineLayerValidationResult ValidateSelectedEntity(
            Document doc,
            ObjectId objectId,
            string? jsonLayerName = null,
            string? wizardSiteName = null)
        {
            if (doc is null)
            {
                return Invalid("No active document.");
            }

            // Erased or invalid ids are rejected before a transaction is started, since opening
            // them would fail.
            if (!objectId.IsValid || objectId.IsErased)
            {
                return Invalid("Selected entity is not valid.");
            }

            // The transaction is disposed by the using declaration on every path. It is committed
            // only after a successful validation, and exception paths leave it to be disposed
            // without a commit.
            try
            {
                using var tr = doc.TransactionManager.StartTransaction();
                var ent = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                if (ent is null)
                {
                    return Invalid("Selected object is not a drawing entity.");
                }

                var result = ValidateEntity(ent, tr, jsonLayerName, wizardSiteName);
                tr.Commit();
                return result;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Exceptions are turned into InspectionUnavailable, so on relaxed layers a crash
                // while inspecting still yields a valid result with a ValidationUnavailable
                // warning.
                return InspectionUnavailable(
                    jsonLayerName,
                    "Failed to validate selected entity: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return InspectionUnavailable(
                    jsonLayerName,
                    "Failed to validate selected entity: " + ex.Message);
            }
            catch (ArgumentException ex)
            {
                return InspectionUnavailable(
                    jsonLayerName,
                    "Failed to validate selected entity: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans only model space for entities on the named layer, compared without regard to case,
        /// and validates each boundary curve. It then returns one result chosen by priority: the
        /// first failure on closed-feature-line layers, otherwise a warning, then a fully valid
        /// result, then a remediable failure, then a generic message. The chosen result is a
        /// per-entity result object that is mutated with layer totals.
        /// </summary>
        public static PropertyLineLayerValidationResult ValidateLayerForDropdownSelection(
            Document doc,
            string layerName,
            string? jsonLayerName = null,
            string? wizardSiteName = null)
        {
            if (doc is null)
            {
                return Invalid("No active document.");
            }

            if (string.IsNullOrWhiteSpace(layerName))
            {
                return Invalid("Layer name is required.");
            }

            try
            {
                using var tr = doc.TransactionManager.StartTransaction();
                // Only the model space block table record is walked, so boundaries inside block
                // definitions, block references or paper space layouts are not found.
                var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                var btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                bool foundCurve = false;
                int boundaryEntityCount = 0;
                int totalVertexCount = 0;
                int maxVerticesPerEntity = 0;
                var boundaryEntityHandles = new List<string>();
                var ignoredGradingHandles = new List<string>();
                var entityDiagnostics = new List<BoundaryEntityDiagnostic>();
                // These slots hold candidate results by category: a remediable failure, the first
                // fully valid entity, the preferred warning-only entity, and the first failure of
                // any kind (assigned with ??=).
                PropertyLineLayerValidationResult? preferred2D = null;
                PropertyLineLayerValidationResult? preferredClosedWithElevation = null;
                PropertyLineLayerValidationResult? preferredClosedUnresolved = null;
                PropertyLineLayerValidationResult? lastFailure = null;
                bool featureLineRequired = RequiresClosedFeatureLine(jsonLayerName);

                // Entities are visited in model-space iteration order, which decides which result
                // each ??= slot keeps and which one later PreferRemediable comparisons replace.
                foreach (ObjectId id in btr)
                {
                    if (!id.IsValid || id.IsErased)
                    {
                        continue;
                    }

                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is null)
                    {
                        continue;
                    }

                    if (!string.Equals(ent.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Civil grading objects on the layer are not treated as boundaries. Their
                    // handles are kept so ApplyIgnoredGradingWarning can point at them, and a
                    // warning diagnostic is recorded for each one.
                    if (IsCivilGradingResult(ent))
                    {
                        ignoredGradingHandles.Add(ent.Handle.ToString());
                        entityDiagnostics.Add(new BoundaryEntityDiagnostic
                        {
                            Handle = ent.Handle.ToString(),
                            EntityType = ent.GetType().Name,
                            Status = "warning",
                            FailureCode = "IgnoredCivilGradingObject"
                        });
                        continue;
                    }

                    // Only Curve entities and feature lines count toward the boundary total. Text,
                    // hatches and other non-curve entities on the layer are ignored silently.
                    if (!IsBoundaryCurveEntity(ent))
                    {
                        continue;
                    }

                    foundCurve = true;
                    boundaryEntityCount++;
                    boundaryEntityHandles.Add(ent.Handle.ToString());
                    // Each entity is validated independently with the same layer and site
                    // arguments. The per-entity result is both summarized into a diagnostic and
                    // considered as a candidate for the layer result.
                    var entityResult = ValidateEntity(ent, tr, jsonLayerName, wizardSiteName);
                    // Feature line vertex counts come from the point snapshot taken during
                    // validation, which is 0 when inspection was unavailable. Other entities are
                    // counted directly from their vertices.
                    int vertexCount = ent is FeatureLine entityFeatureLine
                        ? entityResult.TotalVertexCount
                        : GetBoundaryVertexCount(ent, tr);
                    totalVertexCount += vertexCount;
                    maxVerticesPerEntity = Math.Max(maxVerticesPerEntity, vertexCount);
                    // The diagnostic copies the result's status and fields now, so later changes
                    // to the chosen result through ApplyLayerMetrics or ApplyIgnoredGradingWarning
                    // do not change the diagnostics already recorded.
                    entityDiagnostics.Add(CreateEntityDiagnostic(ent, entityResult));

                    if (entityResult.IsValid)
                    {
                        if (!entityResult.IsWarningOnly)
                        {
                            // Only the first fully valid entity is kept. Later fully valid
                            // entities add to the metrics but never replace it.
                            preferredClosedWithElevation ??= entityResult;
                        }
                        else if (
                            preferredClosedUnresolved is null ||
                            PreferRemediable(entityResult, preferredClosedUnresolved))
                        {
                            // With PreferRemediable, a WrongEntityType warning sticks once chosen,
                            // and otherwise the latest warning wins. For warnings with codes
                            // ZeroElevation, then WrongEntityType, then OpenBoundary, the kept
                            // result is the WrongEntityType one.
                            preferredClosedUnresolved = entityResult;
                        }

                        continue;
                    }

                    // Despite the name, this keeps the first failing entity because of ??=.
                    lastFailure ??= entityResult;
                    // Only failures marked remediable compete for this slot, using the same
                    // WrongEntityType-first rule as warnings.
                    if (entityResult.CanRemediate &&
                        (preferred2D is null || PreferRemediable(entityResult, preferred2D)))
                    {
                        preferred2D = entityResult;
                    }
                }

                // With zero boundary curves, the handle list is empty but the diagnostics still
                // include any ignored grading objects found on the layer.
                if (!HasValidBoundaryCurveCount(jsonLayerName, boundaryEntityCount))
                {
                    var invalidCount = Invalid(
                        $"Layer '{layerName}' contains no boundaries.",
                        failureCode: "InvalidBoundaryEntityCount");
                    invalidCount.EntityHandles = boundaryEntityHandles
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    ApplyLayerMetrics(invalidCount, boundaryEntityCount, totalVertexCount, maxVerticesPerEntity, entityDiagnostics);
                    return invalidCount;
                }

                // On closed-feature-line layers, one failing entity fails the whole layer even
                // when other entities on it are valid.
                if (featureLineRequired && lastFailure is not null)
                {
                    ApplyLayerMetrics(
                        lastFailure,
                        boundaryEntityCount,
                        totalVertexCount,
                        maxVerticesPerEntity,
                        entityDiagnostics);
                    return lastFailure;
                }

                // On other layers a warning outranks a fully valid entity, so a layer with one
                // good boundary and one open polyline reports the warning.
                if (!featureLineRequired && preferredClosedUnresolved is not null)
                {
                    ApplyLayerMetrics(preferredClosedUnresolved, boundaryEntityCount, totalVertexCount, maxVerticesPerEntity, entityDiagnostics);
                    return preferredClosedUnresolved;
                }

                if (preferredClosedWithElevation is not null)
                {
                    ApplyLayerMetrics(preferredClosedWithElevation, boundaryEntityCount, totalVertexCount, maxVerticesPerEntity, entityDiagnostics);
                    // Only this path reports ignored grading. It turns the fully valid result into
                    // a warning and replaces its handles with the grading handles.
                    ApplyIgnoredGradingWarning(preferredClosedWithElevation, ignoredGradingHandles);
                    return preferredClosedWithElevation;
                }

                if (preferredClosedUnresolved is not null)
                {
                    ApplyLayerMetrics(preferredClosedUnresolved, boundaryEntityCount, totalVertexCount, maxVerticesPerEntity, entityDiagnostics);
                    return preferredClosedUnresolved;
                }

                // A remediable failure is reported only when no entity was valid or warning-only,
                // so a WrongEntityType 2D polyline here still offers the surface remediation.
                if (preferred2D is not null)
                {
                    ApplyLayerMetrics(preferred2D, boundaryEntityCount, totalVertexCount, maxVerticesPerEntity, entityDiagnostics);
                    return preferred2D;
                }

                if (!foundCurve)
                {
                    return Invalid(
                        $"Layer '{layerName}' contains no boundary curves.",
                        failureCode: "InvalidBoundaryEntityCount");
                }

                if (featureLineRequired)
                {
                    return lastFailure
                        ?? Invalid(
                            $"Layer '{layerName}' has no closed Civil feature line.",
                            failureCode: "OpenBoundaryFeatureLine");
                }

                // Reached when every failure on a non-closed-feature-line layer was
                // non-remediable. The specific entity failure is replaced by a layer-level
                // message, and unlike earlier branches no layer metrics are attached.
                if (UsesRelaxedBoundaryRules(jsonLayerName))
                {
                    return ValidWithWarning(
                        $"Layer '{layerName}' has no usable pond top of bank geometry. You can create a feature line from a surface during 3D line work.",
                        canRemediate: true,
                        failureCode: "ZeroElevationPolyline3d",
                        remediationAction: "CreateFeatureLineFromSurface");
                }

                return Invalid(
                    $"Layer '{layerName}' has no 3D polyline or Civil feature line with non-zero elevations.",
                    canRemediate: true,
                    failureCode: "ZeroElevationPolyline3d",
                    remediationAction: "CreateFeatureLineFromSurface");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Exceptions thrown anywhere in the scan discard any partial metrics and return
                // InspectionUnavailable, which is a warning on relaxed layers and a failure
                // otherwise.
                return InspectionUnavailable(
                    jsonLayerName,
                    $"Failed to validate layer '{layerName}': {ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                return InspectionUnavailable(
                    jsonLayerName,
                    $"Failed to validate layer '{layerName}': {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                return InspectionUnavailable(
                    jsonLayerName,
                    $"Failed to validate layer '{layerName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Overwrites the chosen per-entity result's counts with layer totals. After this,
        /// TotalVertexCount is the sum across all boundary curves rather than that entity's own
        /// count.
        /// </summary>
        private static void ApplyLayerMetrics(
            PropertyLineLayerValidationResult result,
            int boundaryEntityCount,
            int totalVertexCount,
            int maxVerticesPerEntity,
            List<BoundaryEntityDiagnostic> entityDiagnostics)
        {
            result.BoundaryEntityCount = boundaryEntityCount;
            result.TotalVertexCount = totalVertexCount;
            result.MaxVerticesPerEntity = maxVerticesPerEntity;
            // A null diagnostics list is replaced with an empty one, so callers never see null
            // here.
            result.EntityDiagnostics = entityDiagnostics ?? [];
        }

        /// <summary>
        /// The status maps to "error" when the result is invalid, "warning" when it is valid but
        /// warning-only, and "valid" otherwise. Closure, elevation and endpoint fields are copied
        /// as they stood on the per-entity result.
        /// </summary>
        private static BoundaryEntityDiagnostic CreateEntityDiagnostic(
            Entity ent,
            PropertyLineLayerValidationResult result) =>
            new()
            {
                Handle = ent.Handle.ToString(),
                EntityType = ent.GetType().Name,
                Status = !result.IsValid ? "error" : result.IsWarningOnly ? "warning" : "valid",
                FailureCode = result.FailureCode,
                NativeClosed = result.NativeClosed,
                HasElevations = result.HasElevations,
                StartPoint = result.StartPoint,
                EndPoint = result.EndPoint,
                EndpointGap = result.EndpointGap
            };

        /// <summary>
        /// Grading objects are recognised either by their .NET type or by the runtime class name
        /// "AeccDbFace", compared exactly and with case sensitivity. The null-conditional calls
        /// make a missing RX class simply fail the name match.
        /// </summary>
        private static bool IsCivilGradingResult(Entity ent) =>
            ent is Grading
            || string.Equals(ent?.GetRXClass()?.Name, "AeccDbFace", StringComparison.Ordinal);

        /// <summary>
        /// Any Curve qualifies, including lines, arcs and circles, and these then fail or warn in
        /// ValidateEntity because they are not polylines or feature lines.
        /// </summary>
        private static bool IsBoundaryCurveEntity(Entity ent) =>
            ent is Curve || ent is FeatureLine;

        /// <summary>
        /// A null or empty handle list leaves the result untouched. Otherwise the result becomes
        /// warning-only with the grading failure code, grading handles and a cleanup message, while
        /// IsValid stays true.
        /// </summary>
        private static void ApplyIgnoredGradingWarning(
            PropertyLineLayerValidationResult result,
            List<string> ignoredGradingHandles)
        {
            if (ignoredGradingHandles is null || ignoredGradingHandles.Count == 0)
            {
                return;
            }

            result.IsWarningOnly = true;
            result.FailureCode = "IgnoredCivilGradingObject";
            result.EntityHandles = ignoredGradingHandles
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            result.Message =
                "Civil Grading geometry on this layer is ignored because boundaries must use Feature Lines. " +
                "Use Civil's Delete Grading tool or review its Grading Group if cleanup is needed.";
        }

        /// <summary>
        /// Lightweight polylines report their count directly. 2D and 3D polylines count only vertex
        /// ids that are valid, not erased and open through the transaction. Any other curve, such
        /// as a line or arc, counts as 0.
        /// </summary>
        private static int GetBoundaryVertexCount(Entity ent, Transaction tr)
        {
            if (ent is Polyline polyline)
            {
                return polyline.NumberOfVertices;
            }

            int count = 0;
            if (ent is Polyline2d polyline2d)
            {
                foreach (ObjectId vertexId in polyline2d)
                {
                    if (!vertexId.IsValid || vertexId.IsErased)
                    {
                        continue;
                    }

                    if (tr.GetObject(vertexId, OpenMode.ForRead) is not null)
                    {
                        count++;
                    }
                }

                return count;
            }

            if (ent is Polyline3d polyline3d)
            {
                foreach (ObjectId vertexId in polyline3d)
                {
                    if (!vertexId.IsValid || vertexId.IsErased)
                    {
                        continue;
                    }

                    if (tr.GetObject(vertexId, OpenMode.ForRead) is not null)
                    {
                        count++;
                    }
                }

                return count;
            }

            return 0;
        }

        /// <summary>
        /// Validates a layer without a wizard site, so the limit-of-grade site comparison in
        /// ValidateLimitOfGradeSiteMatch is always skipped.
        /// </summary>
        public static PropertyLineLayerValidationResult ValidateLayer(
            Document doc,
            string layerName,
            string? jsonLayerName = null)
        {
            return ValidateLayerForDropdownSelection(doc, layerName, jsonLayerName);
        }

        /// <summary>
        /// Validates every configured layer in order and returns the first failure.
        /// Use before long-running Civil work that writes to these layers.
        /// </summary>
        public static PropertyLineLayerValidationResult ValidateConfiguredLayers(
            Document doc,
            IEnumerable<string> layerNames,
            string? jsonLayerName = null)
        {
            // A null layer list, an empty one, or one with only blank names returns a bare valid
            // result with no message.
            if (layerNames is null)
            {
                return new PropertyLineLayerValidationResult { IsValid = true };
            }

            // Evaluation is lazy, so layers after the first failure are never scanned.
            // Warning-only results have IsValid true and are passed over, and every layer is
            // checked with the same JSON layer name.
            var failed = layerNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(layerName => ValidateLayerForDropdownSelection(doc, layerName, jsonLayerName))
                .FirstOrDefault(result => !result.IsValid);

            return failed ?? new PropertyLineLayerValidationResult { IsValid = true };
        }

        /// <summary>
        /// This is a tie-break between two candidates for the same slot. A WrongEntityType
        /// candidate always wins, a WrongEntityType incumbent is never displaced by anything else,
        /// and in every other case the newer candidate replaces the current one.
        /// </summary>
        private static bool PreferRemediable(
            PropertyLineLayerValidationResult candidate,
            PropertyLineLayerValidationResult current)
        {
            if (candidate.FailureCode == "WrongEntityType")
            {
                return true;
            }

            if (current.FailureCode == "WrongEntityType")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks a single entity for Property Lines use on a configured layer.
        /// Boundaries can be 3D polylines or Civil feature lines (limit of grade, site boundary, etc.).
        /// </summary>
        public static PropertyLineLayerValidationResult ValidateEntity(
            Entity ent,
            Transaction tr,
            string? jsonLayerName = null,
            string? wizardSiteName = null)
        {
            // The handle text is used in messages and as the single entry in the result's
            // EntityHandles.
            string handle = ent.ObjectId.Handle.ToString();
            bool relaxed = UsesRelaxedBoundaryRules(jsonLayerName);

            // The closed-feature-line profile is checked first and applies to all entity types, so
            // on those layers a 3D polyline is rejected with NotFeatureLine rather than checked
            // for elevations.
            if (RequiresClosedFeatureLine(jsonLayerName))
            {
                return ValidateClosedFeatureLine(ent, handle, tr, jsonLayerName, wizardSiteName);
            }

            // Polyline3d is tested before the Polyline and Curve branches. Relaxed layers allow
            // open rings and zero elevations on it as warnings.
            if (ent is Polyline3d polyline3d)
            {
                return ValidatePolyline3d(polyline3d, tr, handle, allowUnusableElevations: relaxed);
            }

            // Here the layer does not require a closed feature line. Closure is checked only on
            // relaxed layers, while zero elevations fail on strict layers and warn on relaxed
            // ones.
            if (ent is FeatureLine featureLine)
            {
                return ValidateCivilFeatureLine(featureLine, handle, relaxed, jsonLayerName);
            }

            string entityType = ent.GetType().Name;

            // 2D polylines carry no per-vertex elevation in this check. Relaxed layers accept them
            // with a warning, and strict layers reject them as a remediable WrongEntityType.
            if (ent is Polyline || ent is Polyline2d)
            {
                if (relaxed)
                {
                    return ValidateRelaxed2DPolyline(ent, handle);
                }

                // Marking this failure remediable lets it win the preferred2D slot in layer
                // validation and offer creating a feature line from a surface.
                return Invalid(
                    $"Entity {handle} on this layer must be a 3D polyline (Polyline3d) or Civil Feature Line, not {entityType}. " +
                    "During 3D line work you can create a feature line from a surface.",
                    handle,
                    canRemediate: true,
                    failureCode: "WrongEntityType",
                    remediationAction: "CreateFeatureLineFromSurface");
            }

            // On relaxed layers any other curve, such as an arc or line, is accepted as a
            // non-remediable warning so processing can continue.
            if (relaxed && ent is Curve)
            {
                return ValidWithWarning(
                    $"Curve {handle} is not a supported pond polyline. Processing will continue; review it before grading.",
                    handle,
                    failureCode: "WrongEntityType");
            }

            // Non-curve entities, and other curves on strict layers, fail with no failure code and
            // no remediation.
            return Invalid(
                $"Entity {handle} on this layer must be a 3D polyline (Polyline3d) or Civil Feature Line, not {entityType}.",
                handle);
        }

        /// <summary>
        /// The native closed flag settles closure at once, and then no endpoints are recorded.
        /// Otherwise the entity must be a Curve and a result must be supplied to receive the
        /// endpoints, or the ring is treated as open.
        /// </summary>
        private static bool IsEffectivelyClosed(
            Entity ent,
            bool nativeClosed,
            PropertyLineLayerValidationResult? result)
        {
            if (nativeClosed)
            {
                return true;
            }

            // Fall back to geometry: coincident start/end means the ring is closed.
            if (result is null || ent is not Curve curve)
            {
                return false;
            }

            try
            {
                // Reading the endpoints stores them on the result as a side effect, which callers
                // copy into diagnostics and warnings. For example, start (0,0,0) and end (3,4,0)
                // give a gap of 5, which is open unless the document's tolerance is at least 5.
                Point3d start = curve.StartPoint;
                Point3d end = curve.EndPoint;
                result.StartPoint = SnapshotPoint(start);
                result.EndPoint = SnapshotPoint(end);
                result.EndpointGap = start.DistanceTo(end);
                return HasClosedEndpointGap(result.EndpointGap);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // A failed endpoint read is logged at info level and treated as open instead of
                // being rethrown.
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"[BoundaryValidation] endpoint read failed for {ent.Handle}: {ex.Message}",
                    LogLevel.Info);
            }

            return false;
        }

        private static Dtos.BoundaryPointSnapshot SnapshotPoint(Point3d point) => new()
        {
            X = point.X,
            Y = point.Y,
            Z = point.Z
        };

        /// <summary>
        /// Used only on relaxed layers for Polyline and Polyline2d. It always returns a valid,
        /// warning-only, remediable result with HasElevations false, since vertex Z values are
        /// never read.
        /// </summary>
        private static PropertyLineLayerValidationResult ValidateRelaxed2DPolyline(
            Entity ent,
            string handle)
        {
            // Fewer than two vertices cannot form a boundary and is reported as a
            // ValidationUnavailable warning. Any entity that is neither polyline type counts 0 and
            // also ends here, so the later cast only ever sees a Polyline2d.
            int vertexCount = CountPolylineVertices(ent);
            if (vertexCount < 2)
            {
                return ValidWithWarning(
                    $"Polyline {handle} could not be inspected as a usable pond boundary.",
                    handle,
                    failureCode: "ValidationUnavailable");
            }

            bool nativeClosed = ent is Polyline pl ? pl.Closed : ((Polyline2d)ent).Closed;
            var closedUnknown = new PropertyLineLayerValidationResult
            {
                IsValid = true,
                IsWarningOnly = true,
                EntityHandles = Handles(handle),
                CanRemediate = true,
                RemediationAction = "CreateFeatureLineFromSurface",
                NativeClosed = nativeClosed,
                HasElevations = false
            };
            // IsEffectivelyClosed fills StartPoint, EndPoint and EndpointGap on this result when
            // the native flag is false.
            bool effectivelyClosed = IsEffectivelyClosed(ent, nativeClosed, closedUnknown);
            string typeName = ent.GetType().Name;

            // A closed ring is reported as lacking elevation data, and an open one as open. The
            // failure code follows the same split.
            closedUnknown.Message = effectivelyClosed
                ? $"Entity {handle} is a {typeName} without elevation data. Processing will continue; a static elevation can be assigned later."
                : $"Entity {handle} is an open {typeName}. Processing will continue; close it before grading if it should form a pond boundary.";
            closedUnknown.FailureCode = effectivelyClosed
                ? "ZeroElevationPolyline3d"
                : "OpenBoundaryFeatureLine";
            return closedUnknown;
        }

        /// <summary>
        /// Unlike GetBoundaryVertexCount, Polyline2d vertices are counted from their ids alone
        /// without opening them, so an id that would fail to open still counts.
        /// </summary>
        private static int CountPolylineVertices(Entity ent)
        {
            if (ent is Polyline pl)
            {
                return pl.NumberOfVertices;
            }

            if (ent is not Polyline2d p2d)
            {
                return 0;
            }

            int vertexCount = 0;
            foreach (ObjectId vertexId in p2d)
            {
                if (vertexId.IsValid && !vertexId.IsErased)
                {
                    vertexCount++;
                }
            }

            return vertexCount;
        }

        /// <summary>
        /// Counts usable vertices and flags any at zero elevation. Strict layers fail on any zero
        /// Z, while relaxed layers only warn and also check closure. Closure is never checked on
        /// strict layers.
        /// </summary>
        private static PropertyLineLayerValidationResult ValidatePolyline3d(
            Polyline3d polyline3d,
            Transaction tr,
            string handle,
            bool allowUnusableElevations)
        {
            int vertexCount = 0;
            bool hasOpenElevations = false;

            foreach (ObjectId vertexId in polyline3d)
            {
                if (!vertexId.IsValid || vertexId.IsErased)
                {
                    continue;
                }

                // Vertex ids that do not open as PolylineVertex3d are skipped and neither counted
                // nor checked for elevation.
                if (tr.GetObject(vertexId, OpenMode.ForRead) is not PolylineVertex3d vertex3d)
                {
                    continue;
                }

                // The flag means at least one vertex is at zero elevation. With Z values 0, 10, 10
                // it is set, and on a strict layer the polyline fails as ZeroElevationPolyline3d.
                if (Math.Abs(vertex3d.Position.Z) <= ElevationZeroTolerance)
                {
                    hasOpenElevations = true;
                }

                vertexCount++;
            }

            // With fewer than two vertices, relaxed layers get a warning, while strict layers get
            // an invalid result with no failure code or remediation.
            if (vertexCount < 2)
            {
                return allowUnusableElevations
                    ? ValidWithWarning(
                        $"Polyline3d {handle} could not be inspected as a usable pond boundary.",
                        handle,
                        failureCode: "ValidationUnavailable")
                    : Invalid(
                        $"Polyline3d {handle} must have at least two vertices.",
                        handle);
            }

            // NativeClosed is recorded only on relaxed layers, where closure matters. On strict
            // layers it stays null.
            bool nativeClosed = polyline3d.Closed;
            var result = new PropertyLineLayerValidationResult
            {
                IsValid = true,
                EntityHandles = Handles(handle),
                NativeClosed = allowUnusableElevations ? nativeClosed : null,
                HasElevations = !hasOpenElevations
            };

            // The open-ring check comes before the elevation check, so an open polyline that also
            // has zero-Z vertices is reported only as open.
            if (allowUnusableElevations && !IsEffectivelyClosed(polyline3d, nativeClosed, result))
            {
                result.IsWarningOnly = true;
                result.Message =
                    $"Polyline3d {handle} is open. Processing will continue; close it before grading if it should form a pond boundary.";
                result.FailureCode = "OpenBoundaryFeatureLine";
                return result;
            }

            if (hasOpenElevations)
            {
                if (allowUnusableElevations)
                {
                    result.IsWarningOnly = true;
                    result.Message =
                        $"Polyline3d {handle} has zero elevation at one or more vertices. " +
                        "Processing will continue; create a feature line from a surface during 3D line work if elevations are needed.";
                    result.CanRemediate = true;
                    result.FailureCode = "ZeroElevationPolyline3d";
                    result.RemediationAction = "CreateFeatureLineFromSurface";
                    return result;
                }

                return Invalid(
                    $"Polyline3d {handle} has zero elevation at one or more vertices. " +
                    "Property lines must have non-zero Z or be remediated from a surface during 3D line work.",
                    handle,
                    canRemediate: true,
                    failureCode: "ZeroElevationPolyline3d",
                    remediationAction: "CreateFeatureLineFromSurface");
            }

            return result;
        }

        /// <summary>
        /// The path for layers that require a closed Civil feature line. Checks run in order:
        /// entity type, native and geometric closure, limit-of-grade site match, then elevations at
        /// every snapshot point. The first problem found is returned.
        /// </summary>
        private static PropertyLineLayerValidationResult ValidateClosedFeatureLine(
            Entity ent,
            string handle,
            Transaction tr,
            string? jsonLayerName,
            string? wizardSiteName)
        {
            // Any non-feature-line entity, including a 3D polyline with good elevations, is
            // rejected here and is not remediable.
            if (ent is not FeatureLine featureLine)
            {
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"[LimitOfGrade] entity {handle} is {ent.GetType().Name}, not a FeatureLine -> reject.",
                    LogLevel.Info);
                return Invalid(
                    $"Entity {handle} on this boundary layer must be a closed Civil Feature Line, not {ent.GetType().Name}.",
                    handle,
                    failureCode: "NotFeatureLine");
            }

            bool nativeClosed;
            try
            {
                // Reading Closed can throw inside Civil, and a failure becomes
                // InspectionUnavailable rather than an exception.
                nativeClosed = featureLine.Closed;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"[BoundaryValidation] FeatureLine.Closed read failed for {handle}: {ex.Message}",
                    LogLevel.Info);
                return InspectionUnavailable(
                    jsonLayerName,
                    $"Civil could not inspect whether feature line {handle} is closed.",
                    handle);
            }

            GradingFeatureLinesLogger.Instance.LogMessage(
                $"[BoundaryValidation] native closed check handle={handle} closed={nativeClosed}",
                LogLevel.Info);

            var closedResult = new PropertyLineLayerValidationResult
            {
                EntityHandles = Handles(handle),
                NativeClosed = nativeClosed
            };

            // An open ring fails before the site check, so an open feature line on the wrong site
            // is reported as open. The endpoints measured here stay on the result.
            if (!IsEffectivelyClosed(featureLine, nativeClosed, closedResult))
            {
                closedResult.IsValid = false;
                closedResult.Message =
                    $"Feature line {handle} is open. Its base curve must be a closed ring.";
                closedResult.FailureCode = "OpenBoundaryFeatureLine";
                return closedResult;
            }

            // A null return means the site is acceptable or was not checked.
            var siteMismatch = ValidateLimitOfGradeSiteMatch(
                featureLine.ObjectId,
                tr,
                jsonLayerName,
                wizardSiteName);
            if (siteMismatch is not null)
            {
                return siteMismatch;
            }

            // The snapshot supplies both the vertex count and the Z values that the elevation
            // check uses.
            var points = FeatureLineUtils.SnapshotFeatureLinePoints(featureLine, "boundary-layer-validation");
            if (points == null || points.Length < 2)
            {
                var unavailable = InspectionUnavailable(
                    jsonLayerName,
                    $"Civil could not inspect elevations for feature line {handle}.",
                    handle);
                // The closure details gathered so far are copied onto the unavailable result so
                // the diagnostic still shows them.
                unavailable.NativeClosed = nativeClosed;
                unavailable.StartPoint = closedResult.StartPoint;
                unavailable.EndPoint = closedResult.EndPoint;
                unavailable.EndpointGap = closedResult.EndpointGap;
                return unavailable;
            }

            closedResult.TotalVertexCount = points.Length;

            // Every point must be above the zero tolerance, so points at Z 12, 0 and 12 fail.
            // Unlike ValidateCivilFeatureLine, this failure is not marked remediable.
            bool hasUsableElevations = points.All(point => Math.Abs(point.Z) > ElevationZeroTolerance);
            if (!hasUsableElevations)
            {
                closedResult.IsValid = false;
                closedResult.Message =
                    $"Feature line {handle} has zero elevation at one or more points.";
                closedResult.FailureCode = "ZeroElevationFeatureLine";
                closedResult.HasElevations = false;
                return closedResult;
            }

            closedResult.IsValid = true;
            closedResult.HasElevations = true;
            return closedResult;
        }

        /// <summary>
        /// Returns null to mean no site problem. The check runs only for the limit of grade layer
        /// and only when the wizard supplied a non-blank site name.
        /// </summary>
        private static PropertyLineLayerValidationResult? ValidateLimitOfGradeSiteMatch(
            ObjectId featureLineId,
            Transaction tr,
            string? jsonLayerName,
            string? wizardSiteName)
        {
            if (string.IsNullOrWhiteSpace(wizardSiteName)
                || !string.Equals(jsonLayerName, LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The site is resolved against CivilApplication.ActiveDocument, not a document passed
            // by the caller. A feature line without a site resolves to null, which SitesMatch then
            // compares with the wizard site.
            string? featureLineSiteName = FeatureLineSiteResolver.ResolveSiteName(
                featureLineId,
                tr,
                CivilApplication.ActiveDocument);

            if (FeatureLineSiteResolver.SitesMatch(wizardSiteName, featureLineSiteName))
            {
                return null;
            }

            var logger = GradingFeatureLinesLogger.Instance;
            logger.LogMessage(
                $"[LimitOfGrade] site mismatch wizard='{wizardSiteName}' featureLineSite='{featureLineSiteName ?? "(siteless)"}'",
                LogLevel.Info);
            return Invalid(
                "Limit of grade feature line is on a different Civil 3D Site than the Site selected in the previous wizard step.",
                featureLineId.Handle.ToString(),
                failureCode: "SiteMismatch");
        }

        /// <summary>
        /// Used on layers that do not require a closed feature line. Closure is read only when
        /// relaxed. On strict layers NativeClosed and the endpoints stay unset, and only elevations
        /// are checked.
        /// </summary>
        private static PropertyLineLayerValidationResult ValidateCivilFeatureLine(
            FeatureLine featureLine,
            string handle,
            bool relaxed,
            string? jsonLayerName)
        {
            bool? nativeClosed = null;
            var result = new PropertyLineLayerValidationResult
            {
                IsValid = true,
                EntityHandles = Handles(handle)
            };
            bool closedOk = true;
            // On relaxed layers a failure to read Closed returns InspectionUnavailable, which on
            // those layers is a valid ValidationUnavailable warning.
            if (relaxed)
            {
                try
                {
                    nativeClosed = featureLine.Closed;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    return InspectionUnavailable(
                        jsonLayerName,
                        $"Civil could not inspect whether feature line {handle} is closed.",
                        handle);
                }

                result.NativeClosed = nativeClosed;
                // nativeClosed was assigned just above, so the null fallback never applies here.
                // The endpoints go onto result for later copying.
                closedOk = IsEffectivelyClosed(featureLine, nativeClosed ?? false, result);
            }

            // A null snapshot, or one with fewer than two points, makes elevations impossible to
            // inspect.
            var points = FeatureLineUtils.SnapshotFeatureLinePoints(featureLine, "boundary-layer-validation");
            if (points == null || points.Length < 2)
            {
                return InspectionUnavailable(
                    jsonLayerName,
                    $"Civil could not inspect elevations for feature line {handle}.",
                    handle);
            }

            result.TotalVertexCount = points.Length;

            bool hasUsableElevations = true;
            // The loop stops at the first zero-elevation point and reports its index. For points
            // with Z 12, 0 and 12 the message names point 1.
            for (int i = 0; i < points.Length; i++)
            {
                if (Math.Abs(points[i].Z) <= ElevationZeroTolerance)
                {
                    hasUsableElevations = false;
                    if (relaxed)
                    {
                        // When the ring is also open, the open message and code replace the
                        // zero-elevation ones, but the remediation offered is still assigning
                        // elevation from a surface.
                        var elevationWarning = ValidWithWarning(
                            !closedOk
                                ? $"Feature line {handle} is open. Processing will continue; close it before grading if it should form a pond boundary."
                                : $"Feature line {handle} has zero elevation at point {i}. Processing will continue; a static elevation can be assigned later.",
                            handle,
                            canRemediate: true,
                            failureCode: !closedOk ? "OpenBoundaryFeatureLine" : "ZeroElevationFeatureLine",
                            remediationAction: "AssignElevationFromSurface");
                        elevationWarning.NativeClosed = nativeClosed;
                        elevationWarning.HasElevations = false;
                        elevationWarning.StartPoint = result.StartPoint;
                        elevationWarning.EndPoint = result.EndPoint;
                        elevationWarning.EndpointGap = result.EndpointGap;
                        elevationWarning.TotalVertexCount = points.Length;
                        return elevationWarning;
                    }

                    // Strict layers fail at the first flat point, with a remediable result that
                    // carries the snapshot vertex count.
                    var elevationInvalid = Invalid(
                        $"Feature line {handle} has zero elevation at point {i}. Assign elevations from a surface during 3D line work.",
                        handle,
                        canRemediate: true,
                        failureCode: "ZeroElevationFeatureLine",
                        remediationAction: "AssignElevationFromSurface");
                    elevationInvalid.TotalVertexCount = points.Length;
                    return elevationInvalid;
                }
            }

            // Here all points have usable elevations, so on a relaxed layer the only remaining
            // issue can be an open ring.
            if (relaxed && !closedOk)
            {
                result.IsWarningOnly = true;
                result.Message =
                    $"Feature line {handle} is open. Processing will continue; close it before grading if it should form a pond boundary.";
                result.FailureCode = "OpenBoundaryFeatureLine";
                result.HasElevations = hasUsableElevations;
                return result;
            }

            // This is the fully valid outcome.
            result.HasElevations = hasUsableElevations;
            return result;
        }

        /// <summary>
        /// Reports that Civil could not inspect the boundary. It is a ValidationUnavailable warning
        /// on relaxed layers and an invalid result otherwise, with a default message when none is
        /// given.
        /// </summary>
        private static PropertyLineLayerValidationResult InspectionUnavailable(
            string? jsonLayerName,
            string? message,
            string? handle = null)
        {
            if (UsesRelaxedBoundaryRules(jsonLayerName))
            {
                return ValidWithWarning(
                    message ?? "Civil could not inspect this pond boundary. Processing will continue.",
                    handle,
                    failureCode: "ValidationUnavailable");
            }

            return Invalid(
                message ?? "Civil could not inspect this boundary.",
                handle,
                failureCode: "ValidationUnavailable");
        }

        /// <summary>
        /// Builds a result with IsValid true and IsWarningOnly true, so callers that check only
        /// IsValid proceed while the message and code still reach the user.
        /// </summary>
        private static PropertyLineLayerValidationResult ValidWithWarning(
            string message,
            string? handle = null,
            bool canRemediate = false,
            string? failureCode = null,
            string? remediationAction = null) => new()
            {
                IsValid = true,
                IsWarningOnly = true,
                Message = message,
                EntityHandles = Handles(handle),
                CanRemediate = canRemediate,
                FailureCode = failureCode,
                RemediationAction = remediationAction
            };

        /// <summary>
        /// Builds a failing result. IsWarningOnly is left at the type's default.
        /// </summary>
        private static PropertyLineLayerValidationResult Invalid(
            string message,
            string? handle = null,
            bool canRemediate = false,
            string? failureCode = null,
            string? remediationAction = null) => new()
            {
                IsValid = false,
                Message = message,
                EntityHandles = Handles(handle),
                CanRemediate = canRemediate,
                FailureCode = failureCode,
                RemediationAction = remediationAction
            };

        /// <summary>
        /// A null, empty or whitespace handle gives an empty list, so EntityHandles is never null
        /// on results built by the factories.
        /// </summary>
        private static System.Collections.Generic.List<string> Handles(string? handle)
        {
            if (string.IsNullOrWhiteSpace(handle))
            {
                return [];
            }

            return [handle];
        }
    }
}
