using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    public class Collector : IDisposable
    {
        private Document _doc;
        private string _message;
        private object _oPSR;
        private bool disposedValue;
        private bool _cancel;

        private readonly bool _includeSurfaces;

        CollectorType _collectionType { get; set; }

        public Collector(Document document, string message, CollectorType type, bool includeSurfaces)
        {
            // Initialize the collector with the document, message, and type of collection
            _doc = document;
            _message = message;
            _collectionType = type;
            _includeSurfaces = includeSurfaces;
        }

        /// <summary>
        /// Selects objects in the drawing based on the provided selection filters.
        /// Collects all object IDs from the selection and returns them as a list.
        /// </summary>
        /// <returns>List of ObjectIds matching the filters</returns>
        internal List<ObjectId> GetObjectsByFiltersCollection(List<SelectionFilter> selectionFilters)
        {
            var ids = new List<ObjectId>();
            try
            {
                GradingFeatureLinesLogger.Debug($"\n{_message}");

                // Each filter runs its own SelectAll; filters whose prompt is not OK, such as one
                // matching nothing, are skipped. An object matching two filters appears twice,
                // since no de-duplication is done.
                ids = selectionFilters
                    .Select(oSf => _doc.Editor.SelectAll(oSf))
                    .Where(oPsr => oPsr.Status == PromptStatus.OK)
#nullable disable
                    .SelectMany(oPsr => oPsr.Value.GetObjectIds())
#nullable restore
                    .ToList();

                // Without surfaces the filtered selection is returned unchanged; surface ids are
                // added only when the collector was built with includeSurfaces.
                if (!_includeSurfaces) return ids;

                // Surface ids are read from the active Civil document each time the property is
                // used, not from the document passed to the constructor.
                var surfaceIds = _surfaceIds.Cast<ObjectId>().ToList();
                ids.AddRange(surfaceIds);
            }
            catch (Exception ex)
            {
                // Any selection failure is reported and swallowed, so callers receive whatever ids
                // were gathered before the exception, possibly an empty list.
                _doc.Editor?.WriteMessage($"\nError in selection: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nError in selection: {ex.Message}");
            }
            return ids;
        }

        /// <summary>
        /// Gets all surface IDs from the active Civil 3D document as an ObjectIdCollection.
        /// </summary>
        private ObjectIdCollection _surfaceIds => CivilApplication.ActiveDocument.GetSurfaceIds();


        /// <summary>
        /// Standard dispose pattern; disposedValue makes repeated Dispose calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose of PromptSelectionResult if available to release database lock.
                    if (_oPSR is PromptSelectionResult psr)
                    {
                        psr.Value?.Dispose();
                    }
                    // Dispose of ObjectIdCollection
                    else if (_oPSR is ObjectIdCollection collection)
                    {
                        collection.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        PromptSelectionResult SelectAllWithFilter(SelectionFilter oSf) => _doc.Editor.SelectAll(oSf);

    }
}
