/*
 * Collects AutoCAD and Civil 3D geometry (curves, surfaces, corridors, block references and
 * feature lines) into wrapper lists keyed by a JSON name, in two shared dictionaries for edges and
 * surfaces. The main constructor builds four processors and hands the curve, surface and corridor
 * processors to the block reference processor. Derived classes override DoWork and call the
 * protected Process methods, which forward to a processor together with the shared dictionaries,
 * so results build up across calls. Dispose releases any processor that implements IDisposable and
 * drops the corridor collection.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using civApp = Autodesk.Civil.ApplicationServices.CivilApplication;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace EVMENIX.Civil3D.Common
{
    public abstract class GeometryProcessorBase : IDisposable
    {
        /// <summary>
        /// Set once cleanup has run, so a second Dispose call does nothing.
        /// </summary>
        private bool disposedValue;

        protected readonly Document _doc;

        /// <summary>
        /// Keyed by JSON name; every Process method that adds edges appends to the list for its
        /// key.
        /// </summary>
        protected readonly Dictionary<string, List<GeometryWrapperBase>> _edges = [];

        protected readonly Dictionary<string, List<GeometryWrapperBase>> _surfaces = [];

        protected CorridorCollection? _allCorridors;

        /// <summary>
        /// Builds a new list of ids on each read, and is null until a corridor collection has been
        /// loaded.
        /// </summary>
        protected List<ObjectId>? _corridorIds
        {
            get => _allCorridors?.Select(obId => obId).ToList();
        }

        /// <summary>
        /// Returns the live dictionary, so a caller holding it sees wrappers added later.
        /// </summary>
        public Dictionary<string, List<GeometryWrapperBase>> Edges
        {
            get => _edges;
        }

        public Dictionary<string, List<GeometryWrapperBase>> Surfaces
        {
            get => _surfaces;
        }

        protected CorridorProcessor CorridorProcessor { get; }

        protected CurveProcessor CurveProcessor { get; }

        protected SurfaceProcessor SurfaceProcessor { get; }

        protected BlockReferenceProcessor BlockReferenceProcessor { get; }

        public CorridorCollection? AllCorridors
        {
            get => _allCorridors;
            set => _allCorridors = value;
        }

        private readonly Dictionary<string, List<LayerModel>>? _selectedLayers;

        /// <summary>
        /// The selected layers and site go only to the corridor processor, and the block reference
        /// processor is built last because it takes the other three.
        /// </summary>
        protected GeometryProcessorBase(Document doc, Dictionary<string, List<LayerModel>> selectedLayers, Site selectedSite, bool deferCorridorProcessing = false)
        {
            _doc = doc;

            CurveProcessor = new CurveProcessor();

            CorridorProcessor = new CorridorProcessor(doc, selectedLayers, selectedSite);

            SurfaceProcessor = new SurfaceProcessor();

            // The flag is inverted: deferring corridor processing passes false, so block
            // references do not process corridors immediately.
            BlockReferenceProcessor = new BlockReferenceProcessor(doc, CurveProcessor, SurfaceProcessor, CorridorProcessor, !deferCorridorProcessing);
        }

        /// <summary>
        /// Creates no processors and leaves _doc null, so the Process methods need the other
        /// constructor.
        /// </summary>
        protected GeometryProcessorBase()
        {
        }

        /// <summary>
        /// Does nothing by default; derived classes put their collection steps here.
        /// </summary>
        public virtual void DoWork()
        {
        }

        public void GetAllCorridors()
        {
            // Takes the collection from the active Civil document rather than from _doc.
            _allCorridors = civApp.ActiveDocument.CorridorCollection;
        }

        protected void ProcessCurve(Curve curve, bool flatten, string jsonName, SimplifiedEdgeAttributes? attributes = null)
        {
            CurveProcessor.ProcessCurve(curve, _edges, flatten, jsonName, attributes);
        }

        protected void ProcessSurface(DBObject objectDb, string jsonName)
        {
            // TIN surfaces use their own overload, and any other object goes to the general
            // DBObject overload.
            if (objectDb is TinSurface tinSurface)
            {
                SurfaceProcessor.ProcessSurface(tinSurface, _surfaces, jsonName);
            }
            else
            {
                SurfaceProcessor.ProcessSurface(objectDb, _surfaces, jsonName);
            }
        }

        protected void ProcessCorridor(DBObject objectDb, string jsonName)
        {
            // Objects that are not corridors are skipped without error.
            if (objectDb is Corridor corridor)
            {
                // A null or empty name uses the unnamed corridor path instead of a fixed JSON key.
                if (!string.IsNullOrEmpty(jsonName))
                {
                    CorridorProcessor.ProcessCorridorJsonName(corridor, _edges, jsonName);
                }
                else
                {
                    CorridorProcessor.ProcessCorridor(corridor, _edges);
                }
            }
        }

        protected void ProcessBlockReference(Transaction tr, DBObject objectDb, bool flatten, bool addNew, Dictionary<string, List<LayerModel>> layerNames)
        {
            BlockReferenceProcessor.ProcessBlockReference(tr, objectDb, _edges, flatten, addNew, layerNames);
        }

        /// <summary>
        /// Boundary (Civil 3D 2026.1+) parcel components are <see cref="BlockReference"/> instances — not
        /// <see cref="DBObjectCollection"/> from <see cref="BlockReference.GetExplodedEntities"/> (often empty/null).
        /// </summary>
        protected void ProcessBlockReference(Transaction tr, BlockReference? blockRef, bool flatten, bool addNew, string? jsonLayerName)
        {
            // Passes an empty layer map, so only jsonLayerName guides how the reference is sorted.
            BlockReferenceProcessor.ProcessBlockReference(tr, blockRef, _edges, flatten, addNew, new Dictionary<string, List<LayerModel>>(), jsonLayerName);
        }

        protected void ProcessBoundaryFeatureLine(FeatureLine featureLine, string jsonName, long bulgeBudgetMs = 0)
        {
            CurveProcessor.ProcessBoundaryFeatureLine(featureLine, _edges, jsonName, bulgeBudgetMs);
        }

        protected void ProcessPropertyLineFeatureLine(FeatureLine featureLine, string jsonName)
        {
            // Property lines go through the boundary path with a zero bulge budget.
            ProcessBoundaryFeatureLine(featureLine, jsonName);
        }

        /// <summary>
        /// Grading/FeatureLine handling. Pass <paramref name="bulgeBudgetMs"/> &gt; 0 (e.g. grading <c>:timing</c>) to split polylines on a wall budget.
        /// </summary>
        protected void ProcessFeatureLine(FeatureLine featureLine, string jsonName, long bulgeBudgetMs = 0)
        {
            try
            {
                // Null or erased feature lines add nothing.
                if (featureLine == null || featureLine.IsErased)
                {
                    return;
                }

                var flWrapper = new FeatureLineWrapper(featureLine, jsonName, bulgeBudgetMs);
                // Attributes are built from the finished wrapper, so they can only be set after
                // construction.
                flWrapper.Attributes = new EdgeAttributes(flWrapper);

                // The first feature line for a key creates its list, so two lines named "Grading"
                // end up in one list in call order.
                if (!_edges.ContainsKey(jsonName))
                {
                    _edges[jsonName] = [];
                }

                _edges[jsonName].Add(flWrapper);
            }
            catch (System.Exception ex)
            {
                // Errors are logged with the handle and swallowed, so one bad feature line does
                // not stop the rest; nothing is added because the Add comes last.
                EVMENIX.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug(
                    $"\nError processing feature line {featureLine?.ObjectId.Handle}: {ex.Message}\n");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Each processor is disposed only if it implements IDisposable, in the order
                    // curve, surface, corridor, block reference.
                    bool v = CurveProcessor is IDisposable;
                    if (v)
                    {
                        (CurveProcessor as IDisposable).Dispose();
                    }

                    bool v1 = SurfaceProcessor is IDisposable;
                    if (v1)
                    {
                        (SurfaceProcessor as IDisposable).Dispose();
                    }

                    bool v2 = CorridorProcessor is IDisposable;
                    if (v2)
                    {
                        (CorridorProcessor as IDisposable).Dispose();
                    }

                    bool v3 = BlockReferenceProcessor is IDisposable;
                    if (v3)
                    {
                        (BlockReferenceProcessor as IDisposable).Dispose();
                    }

                    // Only the corridor reference is cleared; the edge and surface dictionaries
                    // keep their contents.
                    _allCorridors = null;
                }

                // Marked as disposed even when called with disposing false.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method

            Dispose(disposing: true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }
    }
}
