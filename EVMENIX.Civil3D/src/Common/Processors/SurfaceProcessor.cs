using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common.Processors
{
    /// <summary>
    /// Takes the drawing's TIN surfaces into the work as <see cref="SurfaceWrapper"/>s, grouped
    /// under the JSON layer name they were selected for, and lists the drawing's surfaces for the
    /// layer choice.
    /// </summary>
    public class SurfaceProcessor
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Adds the surface under <paramref name="jsonName"/> (the road-combo surfaces group when
        /// none is given). A surface already in that group is not added twice.
        /// </summary>
        public void ProcessSurface(TinSurface surface, Dictionary<string, List<GeometryWrapperBase>> surfaces, string jsonName)
        {
            if (surface == null || surfaces == null)
            {
                return;
            }

            string key = string.IsNullOrEmpty(jsonName) ? LayerManager.ROAD_COMBO_JSON_NAME : jsonName;
            if (!surfaces.TryGetValue(key, out var group) || group == null)
            {
                group = new List<GeometryWrapperBase>();
                surfaces[key] = group;
            }

            if (group.Any(existing => existing != null && existing.ObjectId == surface.ObjectId))
            {
                return;
            }

            group.Add(new SurfaceWrapper(surface));
        }

        /// <summary>
        /// Only TIN surfaces are taken into the work; any other object is left out.
        /// </summary>
        public void ProcessSurface(DBObject objectDb, Dictionary<string, List<GeometryWrapperBase>> surfaces, string jsonName)
        {
            if (objectDb is TinSurface tinSurface)
            {
                ProcessSurface(tinSurface, surfaces, jsonName);
            }
        }

        /// <summary>
        /// Every surface of the active drawing as a layer choice: Name is the surface's layer and
        /// Value the surface's name, once per surface name. Reads through the open transaction, or
        /// opens a read-only one.
        /// </summary>
        public static List<LayerModel> GetAllSurfacesLayerNames()
        {
            var result = new List<LayerModel>();
            var document = DocumentManager.ActiveDocument;
            var civilDocument = CivilApplication.ActiveDocument;
            if (document?.Database == null || civilDocument == null)
            {
                return result;
            }

            var transaction = document.Database.TransactionManager.TopTransaction;
            using var context = transaction == null
                ? TransactionContext.StartReadOnlyTransaction(document, nameof(GetAllSurfacesLayerNames))
                : null;
            transaction ??= document.Database.TransactionManager.TopTransaction;

            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
            {
                try
                {
                    if (surfaceId.IsNull || surfaceId.IsErased
                        || transaction.GetObject(surfaceId, OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.Surface surface)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(surface.Name) && seenNames.Add(surface.Name))
                    {
                        result.Add(new LayerModel(surface.Layer, surface.Name));
                    }
                }
                catch (Exception ex)
                {
                    // A surface that cannot be read is left out of the list.
                    _logger.LogWarning("SurfaceProcessor.GetAllSurfacesLayerNames", ex.Message);
                }
            }

            return result;
        }
    }
}
