/*
 * Collects drawing objects chosen by the caller, files them under the JSON names of the selected
 * layers, and hands them to the geometry routines of the base class. The constructor builds this
 * name-to-objects map once. ProcessGeometryHistoricalData later walks the map and sends corridors,
 * curves and block references to the base's ProcessCorridor, ProcessCurve and
 * ProcessBlockReference. Both steps read objects through the document's top transaction, so a
 * transaction must already be open and must stay open between them. An object filed under several
 * JSON names is processed once for each name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Models;

using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Classes
{
    // This class extracts data from AutoCAD entities and populates the geometry 
    // Entities are pulled from the current Civil 3D document that is currently open.
    internal class GeometryHistoricalDataProcessor : GeometryProcessorBase
    {
        /// <summary>
        /// True once at least one selected object has been filed under a JSON name. For corridors
        /// this includes the default corridor name. An empty selection, or one where nothing
        /// matches, gives false.
        /// </summary>
        public bool CanExtract => _historicalObjects.Any();

        /// <summary>
        /// Maps each JSON name to the ids filed under it. Keys come from LayerModel.Name, or from
        /// the fixed name "Corridor" for corridors on no selected layer. Each collection holds a
        /// given id at most once.
        /// </summary>
        private readonly Dictionary<string, ObjectIdCollection> _historicalObjects;

        /// <summary>
        /// Keyed by drawing layer name, matched against each entity's Layer. Each entry lists the
        /// LayerModels whose Name is a JSON name that layer feeds, so one drawing layer can feed
        /// several JSON names.
        /// </summary>
        public Dictionary<string, List<LayerModel>> SelectedLayers { get; set; }


        /// <summary>
        /// Objects are sorted here, against the ids passed in. Later changes to SelectedLayers do
        /// not re-sort them. They do change the layer map built for block reference processing,
        /// because that map is read from the property at processing time.
        /// </summary>
        public GeometryHistoricalDataProcessor(Document doc, Dictionary<string, List<LayerModel>> selectedLayers, Site selectedSite, ObjectId[] objectIds)
                   : base(doc, selectedLayers, selectedSite, false)
        {
            SelectedLayers = selectedLayers;
            _historicalObjects = GetHistoricalDataLayerNameObjectIdsDictionary(_doc, objectIds, selectedLayers);
        }

        public GeometryHistoricalDataProcessor()
        {
        }

        /// <summary>
        /// Walks every JSON name and its ids in the map built at construction, opens each object
        /// for read and routes it by type. The callback runs only if the whole map is processed
        /// without an exception. An AutoCAD runtime exception is logged and rethrown. Any other
        /// exception escapes unlogged. In both cases the callback is skipped.
        /// </summary>
        internal void ProcessGeometryHistoricalData(Action completionCallback)
        {
            try
            {
                var alreadyCheckedForViewports = false;
                var selectedContoursProperly = false;
                // All reads share the caller's open transaction. Objects are only opened for read,
                // so nothing is committed here.
                var activeTransaction = _doc.TransactionManager.TopTransaction;

                foreach (KeyValuePair<string, ObjectIdCollection> layerObjectIds in _historicalObjects)
                {
                    var layerJsonName = layerObjectIds.Key;

                    foreach (ObjectId objectId in layerObjectIds.Value)
                    {
                        DBObject dbObject = activeTransaction.GetObject(objectId, OpenMode.ForRead);

                        var corridorClass = RXObject.GetClass(typeof(Corridor));
                        // This is an exact class match, so only objects whose runtime class is
                        // Corridor itself go to corridor processing.
                        if (objectId.ObjectClass == corridorClass)
                        {
                            ProcessCorridor(dbObject, layerJsonName);
                        }

                        // A curve is processed under the current JSON name with flatten always
                        // false, since the viewport flag is never set. A curve whose class name is
                        // AeccDbGrading is not processed. Example: a Line on a layer mapped to
                        // "curb" and "edge" reaches this line twice, once per name.
                        if (dbObject is Curve curve && objectId.ObjectClass.Name != "AeccDbGrading")
                        {
                            ProcessCurve(curve: curve,
                                         flatten: alreadyCheckedForViewports,
                                         jsonName: layerJsonName);
                        }
                        else if (dbObject is BlockReference blockReference)
                        {
                            // The viewport and contour flags are never changed here, so every call
                            // receives false. The selected layers, keyed here by JSON name as the
                            // block walk reads them, give each curve of the block its JSON names, so
                            // a reference stored under several names is walked once.
                            ProcessBlockReference(activeTransaction,
                                                  blockReference,
                                                  alreadyCheckedForViewports,
                                                  selectedContoursProperly,
                                                  SelectedLayers.Values.SelectMany(models => models).GroupBy(model => model.Name).ToDictionary(group => group.Key, group => group.ToList()));
                        }
                    }
                }

                // Execute callback if provided
                completionCallback?.Invoke();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Logged at debug level and rethrown unchanged, so callers still see the failure.
                GradingFeatureLinesLogger.Debug("\nHistorical data processing failed: {0}\n", ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Populates a dictionary of ObjectId collections based on the selected layers.
        /// Returns a dictionary where the key is the json_key and the value is the ObjectIdCollection for that layer.
        /// </summary>
        Dictionary<string, ObjectIdCollection> GetHistoricalDataLayerNameObjectIdsDictionary(Document doc, ObjectId[] objectIds, Dictionary<string, List<LayerModel>> selectedLayers)
        {
            // The dictionary to hold layer names and their corresponding ObjectId collections
            Dictionary<string, ObjectIdCollection> objectIdsDictionary = new Dictionary<string, ObjectIdCollection>();

            // Collect the selected layer names
            List<string> myLayersHandles = new List<string>();

            List<string> layerNames = [.. selectedLayers.Keys];
            foreach (string layerName in layerNames)
            {
                myLayersHandles.Add(layerName);
            }

            // Each id must pass a null check, a class filter and a layer match, and ids that fail
            // any of these are silently left out. Example: with selectedLayers { "C-CURB": [Name
            // "curb", Name "top"] }, a Line on C-CURB yields { "curb": [id], "top": [id] }. A Line
            // on any other layer yields nothing.
            foreach (ObjectId objectId in objectIds)
            {
                if (objectId == ObjectId.Null) continue;

                // Every read goes through the top transaction, so the caller must have one open.
                // The object is only read.
                DBObject obj = doc.TransactionManager.TopTransaction.GetObject(objectId, OpenMode.ForRead);
                if (obj == null) continue;

                // Check if the entity is on one of the layers we care about
                // Get the RXClass for each object type that we want to check against
                var curveClassType = RXObject.GetClass(typeof(Curve));
                var lineClassType = RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Line));
                var polylineClassType = RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline));
                var arcClassType = RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Arc));
                var polyline3dClassType = RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d));
                var featureLineClassType = RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.FeatureLine));
                var blockReferenceClassType = RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference));
                var corridorClassType = RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.Corridor));

                // Every listed type is compared by exact runtime class except feature lines, where
                // any derived class also passes. Subclasses of the other types are dropped before
                // any layer check, and so are curve types not listed here, such as circles or
                // splines.
                if (objectId.ObjectClass != curveClassType &&
                    objectId.ObjectClass != lineClassType &&
                    objectId.ObjectClass != polylineClassType &&
                    objectId.ObjectClass != arcClassType &&
                    objectId.ObjectClass != polyline3dClassType &&
                    !objectId.ObjectClass.IsDerivedFrom(featureLineClassType) &&
                    objectId.ObjectClass != blockReferenceClassType &&
                    objectId.ObjectClass != corridorClassType)
                    continue;

                // Every class that passes the filter derives from Entity, so the cast yields an
                // entity whose Layer can be read.
                var entity = obj as Entity;

                // Handle BlockReference objects
                if (entity is BlockReference blockReference)
                {
                    // The reference's definition is opened so that the layers of its member curves
                    // can be checked.
                    var blockTableRecord = (BlockTableRecord)doc.TransactionManager.TopTransaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead);

                    // Only the block's direct children are inspected. Nested blocks are not
                    // expanded. The block reference itself is stored, so processing places its
                    // curves where the reference stands.
                    foreach (ObjectId id in blockTableRecord)
                    {
                        var objectInBlock = doc.TransactionManager.TopTransaction.GetObject(id, OpenMode.ForRead);
                        if (objectInBlock is Autodesk.AutoCAD.DatabaseServices.Curve curveInBlock)
                        {
                            var layerName = curveInBlock.Layer;
                            // A match stores the block reference's own id, not the member curve's
                            // id, under each JSON name of that layer. Example: a block holding two
                            // lines on a layer mapped to "curb" adds the reference to "curb" only
                            // once, because the Contains check stops the second add.
                            if (selectedLayers.TryGetValue(layerName, out List<LayerModel>? layerModels))
                            {
                                foreach (LayerModel layerModel in layerModels)
                                {
                                    GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n", objectInBlock.ObjectId.Handle, objectInBlock.GetType().Name, layerModel.Value, layerModel.Name);
                                    if (!objectIdsDictionary.ContainsKey(layerModel.Name))
                                    {
                                        objectIdsDictionary[layerModel.Name] = [];
                                    }
                                    if (!objectIdsDictionary[layerModel.Name].Contains(objectId))
                                    {
                                        objectIdsDictionary[layerModel.Name].Add(objectId);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (entity is Corridor)
                {
                    var layerName = entity.Layer;
                    // A corridor on a selected layer is filed under that layer's JSON names. Any
                    // other corridor still goes under the fixed name "Corridor", so the layer
                    // check never drops a corridor.
                    if (selectedLayers.TryGetValue(layerName, out List<LayerModel>? layerModels2))
                    {
                        foreach (LayerModel layerModel in layerModels2)
                        {
                            GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n", objectId.Handle, obj.GetType().Name, layerModel.Value, layerModel.Name);
                            if (!objectIdsDictionary.ContainsKey(layerModel.Name))
                            {
                                objectIdsDictionary[layerModel.Name] = [];
                            }
                            if (!objectIdsDictionary[layerModel.Name].Contains(objectId))
                            {
                                objectIdsDictionary[layerModel.Name].Add(objectId);
                            }
                        }
                    }
                    else
                    {
                        // The fallback model's Name is "Corridor", and that text becomes the map
                        // key below.
                        LayerModel defaultLayerModel = new("Corridor") { Name = "Corridor" };
                        GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n", objectId.Handle, obj.GetType().Name, defaultLayerModel.Name, defaultLayerModel.Value);
                        if (!objectIdsDictionary.ContainsKey(defaultLayerModel.Name))
                        {
                            objectIdsDictionary[defaultLayerModel.Name] = [];
                        }
                        if (!objectIdsDictionary[defaultLayerModel.Name].Contains(objectId))
                        {
                            objectIdsDictionary[defaultLayerModel.Name].Add(objectId);
                        }
                    }
                }
                else
                {
                    // Plain curves and feature lines count only when their own layer is selected.
                    // Unlike corridors, unmatched ones get no fallback name.
                    var layerName = entity.Layer;
                    if (selectedLayers.TryGetValue(layerName, out List<LayerModel>? layerModels2))
                    {
                        foreach (LayerModel layerModel in layerModels2)
                        {
                            GradingFeatureLinesLogger.Debug("\nEntity {0} of type {1} found on layer {2}, of json name {3}\n", objectId.Handle, obj.GetType().Name, layerModel.Name, layerModel.Value);
                            if (!objectIdsDictionary.ContainsKey(layerModel.Name))
                            {
                                objectIdsDictionary[layerModel.Name] = [];
                            }
                            // An id is added only once per JSON name, even if the same layer lists
                            // that name twice.
                            if (!objectIdsDictionary[layerModel.Name].Contains(objectId))
                            {
                                objectIdsDictionary[layerModel.Name].Add(objectId);
                            }
                        }
                    }
                }
            }
            // JSON names that no matched object reached are absent from the map; they do not hold
            // empty collections.
            return objectIdsDictionary;
        }
    }
}
