using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace EVMENIX.Civil3D.Common.Processors;

/// <summary>
/// Processes nested block references by extracting curves and corridors from block definitions.
/// </summary>
public class BlockReferenceProcessor
{
    private readonly Document _doc;
    private readonly CurveProcessor _curveProcessor;
    private readonly SurfaceProcessor _surfaceProcessor;
    private readonly CorridorProcessor _corridorProcessor;
    private readonly bool _processCorridorsInBlocks;
    
    // Performance tuning constants
    private const int BATCH_SIZE = 50;
    private const int LOG_FREQUENCY = 100;

    // XData app name on extracted curves identifying origin block INSERT + definition curve.
    private const string BlockExtractRegApp = "EVMENIX_BLK_EXTR";

    // Process guard: Use Handle values directly for infinite recursion prevention
    private readonly HashSet<string> _processedBlockHandles = new HashSet<string>();

    // Depth of ProcessBlockReference re-entry. Used to recognise the top-level INSERT.
    private int _blockProcessDepth;

    // Lightweight cache for previously extracted curves per source block reference handle.
    // XData payload format: blockInsert.Handle.Value|definitionCurve.Handle.Value
    private Dictionary<long, List<ObjectId>> _blockExtractCurveIdsByInsertHandle;
    private bool _blockExtractCurveIndexBuilt;

    // Origin INSERT for definition-only boundary branches; Null = clip hint disabled.
    private ObjectId _topLevelBlockInsertForLotEdges = ObjectId.Null;

    public BlockReferenceProcessor(
        Document doc,
        CurveProcessor curveProcessor,
        SurfaceProcessor surfaceProcessor,
        CorridorProcessor corridorProcessor,
        bool processCorridorsInBlocks = true)
    {
        _doc = doc;
        _curveProcessor = curveProcessor;
        _surfaceProcessor = surfaceProcessor;
        _corridorProcessor = corridorProcessor;
        _processCorridorsInBlocks = processCorridorsInBlocks;
    }

    /// <summary>
    /// Processes a block reference, extracting curves and corridors from its block definition.
    /// </summary>
    /// <param name="parentToWorld">Cumulative transform from the definition's coordinate space
    /// to WCS. Pass <c>null</c> at the top-level call site so the INSERT's own
    /// <see cref="BlockReference.BlockTransform"/> is used as-is; nested recursion passes the
    /// composed value of (parent BlockTransform o parentToWorld) so entities of arbitrary nesting
    /// depth land in WCS.</param>
    public void ProcessBlockReference(
        Transaction tr,
        DBObject objectDb,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        bool flatten,
        bool addNew = true,
        Dictionary<string, List<LayerModel>> layerNames = null,
        string defaultJsonName = null,
        Matrix3d? parentToWorld = null)
    {
        if (objectDb is not BlockReference blockReference)
        {
            return;
        }

        // Use Handle directly for recursion prevention (cheaper than ObjectId string)
        var handle = blockReference.Handle.ToString();
        // A top-level handle is kept until Cleanup, so within one run each placed INSERT is
        // expanded at most once; a nested handle is held only while its expansion runs, so it is
        // expanded under every placement, and a block that contains itself cannot recurse forever.
        if (_processedBlockHandles.Contains(handle))
        {
            return; // Already processed this block (recursion prevention)
        }
        _processedBlockHandles.Add(handle);

        // Track process depth so the top-level INSERT can be recorded for clip hints.
        _blockProcessDepth++;
        // Depth is 1 only for the outermost INSERT of a walk; nested calls see 2 or more and leave
        // the recorded top-level insert untouched.
        var isTopLevelCall = _blockProcessDepth == 1;
        if (isTopLevelCall)
        {
            _topLevelBlockInsertForLotEdges = blockReference.ObjectId;
        }

        try
        {
            // Fast path: only tag/cleanup when caller intends to add new curves.
            if (addNew)
            {
                EnsureBlockExtractRegApp(tr, _doc.Database);
                // Erasing before extraction keeps reruns from piling up duplicate copies: every
                // curve tagged with this INSERT's handle from an earlier run is removed before new
                // clones are appended.
                ErasePreviouslyExtractedCurvesForBlockInsert(tr, _doc.Database, blockReference.Handle);
            }

            var blockTableRecord = (BlockTableRecord)tr.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false);
            // Compose the parent chain with this INSERT's own BlockTransform so the entity-transform
            // multiplication downstream (Curve.TransformBy(transformMatrix)) maps definition-space
            // coordinates directly to WCS regardless of how deeply this block is nested. Top-level
            // calls pass parentToWorld == null and use the INSERT's BlockTransform as-is.
            var transformMatrix = parentToWorld.HasValue
                ? blockReference.BlockTransform.PreMultiplyBy(parentToWorld.Value)
                : blockReference.BlockTransform;

            var objectIds = new List<ObjectId>();
            // The ids are copied into a list before any entity is opened, so walking the
            // definition is separate from later work that may append entities to the current
            // space.
            foreach (ObjectId id in blockTableRecord) objectIds.Add(id);

            // Use StringBuilder for batch logging
            var logBatch = new StringBuilder();
            var processedCount = 0;

            // Group entities by type for batch processing
            var entityGroups = new Dictionary<string, List<Entity>>();
            
            foreach (var objectId in objectIds)
            {
                try
                {
                    // Objects that cannot be opened, or that are not entities, are skipped, so one
                    // bad record does not stop the rest of the definition.
                    if (tr.GetObject(objectId, OpenMode.ForRead, false) is Entity entity)
                    {
                        var typeName = entity.GetType().Name;
                        if (!entityGroups.ContainsKey(typeName))
                        {
                            entityGroups[typeName] = new List<Entity>();
                        }
                        entityGroups[typeName].Add(entity);
                    }
                }
                catch
                {
                    // Skip objects that can't be accessed
                }
            }

            // Process entities in batches by type
            foreach (var kvp in entityGroups)
            {
                var entities = kvp.Value;
                
                // Process in batches
                for (int i = 0; i < entities.Count; i += BATCH_SIZE)
                {
                    // The last batch may be short: 120 entities give batches of 50, 50 and 20.
                    var batchSize = Math.Min(BATCH_SIZE, entities.Count - i);
                    var batch = entities.GetRange(i, batchSize);
                    
                    foreach (var entity in batch)
                    {
                        processedCount++;
                        
                        var jsonNames = layerNames is not null
                            ? LayerManager.GetJsonLayerNamesForObject(layerNames, entity)
                            : new List<string>();

                        // Definition-only entities (layer "0" or an unmapped layer) must
                        // still be captured. Fall back to the caller-supplied default when
                        // the entity carries no mapped layer.
                        if (jsonNames.Count == 0 && !string.IsNullOrEmpty(defaultJsonName))
                        {
                            jsonNames = new List<string> { defaultJsonName };
                        }

                        if (jsonNames.Count > 0)
                        {
                            try
                            {
                                // A failure here is logged and skipped, so one bad entity never
                                // stops its siblings or the INSERT.
                                ProcessEntityForJsonNames(tr, entity, transformMatrix, edges, flatten, addNew, layerNames, jsonNames, blockReference.Handle);
                            }
                            catch (Exception ex)
                            {
                                var exResultString = $"Could not process the geometry: {entity.Handle} because: {ex.Message}";
                                GradingFeatureLinesLogger.Debug($"\n{exResultString}");
                                logBatch.AppendLine(exResultString);
                            }

                            // Batch logging every LOG_FREQUENCY entities
                            if (processedCount % LOG_FREQUENCY == 0)
                            {
                                if (logBatch.Length > 0)
                                {
                                    GradingFeatureLinesLogger.Debug(logBatch.ToString());
                                    logBatch.Clear();
                                }
                                logBatch.AppendLine($"Processed {processedCount} entities from block {blockReference.Name}");
                            }
                        }
                    }
                }
            }

            // Log any remaining batched output
            if (logBatch.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(logBatch.ToString());
            }
        }
        finally
        {
            // The clip hint is cleared only by the call that set it, and in finally, so an
            // exception in a nested call cannot leave a stale top-level insert for the next walk.
            if (isTopLevelCall)
            {
                _topLevelBlockInsertForLotEdges = ObjectId.Null;
            }
            else
            {
                _processedBlockHandles.Remove(handle);
            }
            _blockProcessDepth--;
        }
    }

    private void ProcessEntityForJsonNames(
        Transaction tr,
        Entity entity,
        Matrix3d transformMatrix,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        bool defaultFlatten,
        bool addNew,
        Dictionary<string, List<LayerModel>> layerNames,
        List<string> jsonNames,
        Handle blockInsertHandle)
    {
        // Nested INSERTs get the current jsonName as their default, so unmapped entities inside
        // them inherit the parent's bucket.
        void ProcessOne(string jsonName, bool entityFlatten)
        {
            if (entity is Curve curve)
            {
                ProcessCurveEntity(tr, curve, transformMatrix, edges, entityFlatten, addNew, jsonName, blockInsertHandle, curve.ObjectId);
            }
            else if (entity is TinSurface surface)
            {
                ProcessSurfaceEntity(tr, surface, transformMatrix, edges, jsonName);
            }
            else if (_processCorridorsInBlocks && entity is Corridor corridor)
            {
                // A corridor is passed on without the block transform, so its geometry is not
                // moved by the INSERT.
                _corridorProcessor.ProcessCorridor(corridor, edges, null);
            }
            else if (entity is BlockReference subBlock)
            {
                // Pass the composed transform (this INSERT's contribution so far) as the
                // parent chain for the nested INSERT. The nested call will further PreMultiplyBy
                // its own BlockTransform.
                ProcessBlockReference(tr, subBlock, edges, entityFlatten, addNew, layerNames, jsonName, transformMatrix);
            }
        }

        BoundaryLayer3DProfiles.PartitionJsonLayerNames(jsonNames, out var boundaryNames, out var nonBoundaryNames);

        // Non-boundary names: curve Z preserved only when the layer is 3d.
        foreach (var jsonName in nonBoundaryNames)
        {
            // With a layer map, flattening depends only on whether the layer keeps elevation, and
            // the caller's flatten flag is ignored; the flag applies only when there is no map.
            var entityFlatten = layerNames is not null
                ? !BoundaryLayer3DProfiles.PreservesElevation(jsonName)
                : defaultFlatten;
            ProcessOne(jsonName, entityFlatten);
        }

        if (boundaryNames.Count == 0)
        {
            return;
        }

        // Boundary names extract the definition curve once, unflattened, under a deterministic
        // canonical name; the newly added ids are then mirrored into the sibling boundary buckets
        // so every bucket shares the same footprint.
        var requestedBoundaryNames = boundaryNames;
        var canonicalJsonName = BoundaryLayer3DProfiles.SelectCanonicalBoundaryJsonName(boundaryNames);

        // Collect existing IDs BEFORE processing to avoid mid-enumeration dictionary
        // modification. Note: all boundary names share the same block/definition, so
        // processed IDs may still overlap between canonical and siblings.
        var existingHandles = edges.TryGetValue(canonicalJsonName, out var existingList)
            ? new HashSet<string>(
                existingList
                    .Where(edge => edge is not null)
                    .Select(BoundaryLayer3DProfiles.GetSourceIdentity),
                StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Boundary geometry is always extracted unflattened and only once, under the canonical
        // name, whatever each sibling's flatten setting would be.
        ProcessOne(canonicalJsonName, entityFlatten: false);

        var newCanonicalIds = edges.TryGetValue(canonicalJsonName, out var canonicalList)
            ? new HashSet<string>(
                canonicalList
                    .Where(edge => edge is not null)
                    .Select(BoundaryLayer3DProfiles.GetSourceIdentity)
                    .Where(handle => !existingHandles.Contains(handle)),
                StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        BoundaryLayer3DProfiles.MirrorSiblingBoundaryBuckets(
            edges,
            canonicalJsonName,
            BoundaryLayer3DProfiles.GetSiblingBoundaryJsonNames(canonicalJsonName, requestedBoundaryNames),
            newCanonicalIds);
    }

    private void ProcessCurveEntity(
        Transaction tr,
        Curve curve,
        Matrix3d transformMatrix,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        bool flatten,
        bool addNew,
        string jsonName,
        Handle blockInsertHandle = default,
        ObjectId definitionCurveObjectId = default)
    {
        var layerName = curve.Layer;
        var sourceCurve = curve;
        Curve transientClone = null;

        // The definition curve is never changed in place. It is cloned whenever it must move or be
        // saved, because TransformBy on the original would move the block definition itself.
        if (transformMatrix != Matrix3d.Identity || addNew)
        {
            curve = (Curve)curve.Clone();
            curve.SetPropertiesFrom(sourceCurve);
            curve.TransformBy(transformMatrix);
            // Ensure the transformed entity keeps the resolved layer from JSON-matching.
            curve.Layer = layerName;

            if (addNew)
            {
                // Persist the transformed clone in the current space so it is saved with the drawing.
                var btr = (BlockTableRecord)tr.GetObject(_doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                btr.AppendEntity(curve);
                tr.AddNewlyCreatedDBObject(curve, true);

                // Tag only when we have a stable parent block insert handle.
                if (blockInsertHandle.Value != 0L && definitionCurveObjectId.IsValid && !definitionCurveObjectId.IsNull)
                {
                    TagBlockExtractedCurve(curve, blockInsertHandle, definitionCurveObjectId.Handle);
                }
            }
            else
            {
                transientClone = curve;
            }
        }

        BlockExtractContext blockClipHint = null;
        // The clip hint is built only on the non-persisting path and only during a walk that began
        // at a top-level INSERT; persisted clones are processed without it.
        if (!addNew && _topLevelBlockInsertForLotEdges.IsValid && !_topLevelBlockInsertForLotEdges.IsNull &&
            sourceCurve.ObjectId.IsValid && !sourceCurve.ObjectId.IsNull)
        {
            blockClipHint = new BlockExtractContext
            {
                TopLevelBlockInsertObjectId = _topLevelBlockInsertForLotEdges,
                DefinitionCurveObjectId = sourceCurve.ObjectId,
                DefinitionToWorld = transformMatrix
            };
        }

        // An untransformed definition curve (no clone, nothing added) is processed under a
        // read-only drawing mutation scope.
        if (!addNew && transientClone is null)
        {
            using var readOnlyScope = DrawingMutationScope.EnterReadOnly();
            _curveProcessor.ProcessCurve(curve, edges, flatten, jsonName ?? curve.Layer, null, blockClipHint);
        }
        else
        {
            _curveProcessor.ProcessCurve(curve, edges, flatten, jsonName ?? curve.Layer, null, blockClipHint);
        }

        // A transient (non-persisted) clone is released once the curve processor is done with it.
        if (transientClone is not null)
        {
            // A clone that was never added to the database is handed back here after processing,
            // so it does not outlive this call.
            CurveProcessor.ReleaseTransientBlockExtractHostCurve(transientClone, edges);
        }
    }

    /// <summary>
    /// Creates the EVMENIX_BLK_EXTR RegApp record if it does not already exist.
    /// Must be called within an active write transaction.
    /// </summary>
    private static void EnsureBlockExtractRegApp(Transaction tr, Database db)
    {
        var regTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead, false);
        if (regTable.Has(BlockExtractRegApp))
        {
            return;
        }

        // Upgrading only when the record is missing keeps the table read-only on the usual path
        // where the app name already exists.
        regTable.UpgradeOpen();
        var record = new RegAppTableRecord { Name = BlockExtractRegApp };
        regTable.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    private void EnsureBlockExtractCurveIndex(Transaction tr, Database db)
    {
        // The index is built once per processor, by one scan of the current space, and after that
        // it is kept current only by removals in ErasePreviouslyExtractedCurvesForBlockInsert;
        // curves tagged later in the same run are not added. Cleanup forces a rebuild.
        if (_blockExtractCurveIndexBuilt)
        {
            return;
        }

        _blockExtractCurveIdsByInsertHandle = new Dictionary<long, List<ObjectId>>();
        var modelSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead, false);
        foreach (ObjectId id in modelSpace)
        {
            if (id.IsNull || id.IsErased || !id.IsValid)
            {
                continue;
            }

            Entity entity;
            try
            {
                entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                continue;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not System.Threading.ThreadAbortException and not AccessViolationException)
            {
                // A single unreadable object must not abort building the whole index.
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"Unexpected exception in {nameof(EnsureBlockExtractCurveIndex)}: {ex}",
                    LogLevel.Warning);
                continue;
            }
            if (entity is null) continue;

            using var xdata = entity.GetXDataForApplication(BlockExtractRegApp);
            if (xdata is null)
            {
                continue;
            }

            foreach (TypedValue value in xdata)
            {
                if (value.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                {
                    continue;
                }

                if (value.Value is not string payload)
                {
                    continue;
                }

                var idx = payload.IndexOf('|');
                // A payload with no '|' or with nothing before it holds no insert handle and is
                // ignored.
                if (idx <= 0)
                {
                    continue;
                }

                // The key is the decimal insert handle written by TagBlockExtractedCurve; for
                // example "4660|1234" is filed under 4660.
                if (!long.TryParse(payload.Substring(0, idx), NumberStyles.Integer, CultureInfo.InvariantCulture, out var blockInsertHandle))
                {
                    continue;
                }

                if (!_blockExtractCurveIdsByInsertHandle.TryGetValue(blockInsertHandle, out var ids))
                {
                    ids = new List<ObjectId>();
                    _blockExtractCurveIdsByInsertHandle[blockInsertHandle] = ids;
                }
                ids.Add(id);
                // Only the first readable payload is used, so each curve is listed under one
                // insert.
                break;
            }
        }

        _blockExtractCurveIndexBuilt = true;
    }

    private void ErasePreviouslyExtractedCurvesForBlockInsert(
        Transaction tr,
        Database db,
        Handle blockInsertHandle)
    {
        // A zero handle would match untagged curves' skipped key, so nothing is erased for it.
        if (blockInsertHandle.Value == 0L)
        {
            return;
        }

        EnsureBlockExtractCurveIndex(tr, db);
        if (_blockExtractCurveIdsByInsertHandle is null ||
            !_blockExtractCurveIdsByInsertHandle.TryGetValue(blockInsertHandle.Value, out var ids) || ids.Count == 0)
        {
            return;
        }

        // Iterate over a snapshot; objects that fail to erase are skipped.
        foreach (var id in ids.ToList())
        {
            try
            {
                (tr.GetObject(id, OpenMode.ForWrite, false) as Entity)?.Erase();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Skip individually erroring objects (e.g. already erased).
            }
        }
        // Clear the entry for this block-insert key but keep the rest of the index intact.
        _blockExtractCurveIdsByInsertHandle.Remove(blockInsertHandle.Value);
    }

    private static void TagBlockExtractedCurve(
        Entity curve,
        Handle blockInsertHandle,
        Handle definitionCurveHandle)
    {
        // Handles are written as decimal Value numbers, not hex strings, to match the
        // long.TryParse in EnsureBlockExtractCurveIndex.
        var payload = $"{blockInsertHandle.Value}|{definitionCurveHandle.Value}";
        using (ResultBuffer rb = new(
                   new TypedValue((int)DxfCode.ExtendedDataRegAppName, BlockExtractRegApp),
                   new TypedValue((int)DxfCode.ExtendedDataAsciiString, payload)))
        {
            // Setting XData with this record replaces any earlier data the clone had under the
            // same application name.
            curve.XData = rb;
        }
    }

    private void ProcessSurfaceEntity(
        Transaction tr,
        TinSurface surface,
        Matrix3d transformMatrix,
        Dictionary<string, List<GeometryWrapperBase>> edges,
        string jsonName)
    {
        // The transform is not applied, so the surface is processed in its own coordinates, not at
        // the INSERT's position.
        _surfaceProcessor.ProcessSurface(surface, edges, jsonName);
    }

    /// <summary>
    /// Clears the recursion guard and the extracted-curve index.
    /// </summary>
    public void Cleanup()
    {
        // Call this between runs. Otherwise INSERTs already handled are skipped, and the index
        // misses curves tagged since it was built.
        _processedBlockHandles.Clear();
        _blockExtractCurveIdsByInsertHandle = null;
        _blockExtractCurveIndexBuilt = false;
    }
}
