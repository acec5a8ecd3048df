using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Collects the objects of the active drawing that the selection filters match, announcing the
    /// collection on the command line.
    /// </summary>
    public sealed class EditorPrompt<T> where T : class
    {
        private readonly string _message;
        private readonly string _keywords;
        private readonly bool _includeSurfaces;
        private readonly List<SelectionFilter> _filters;

        public EditorPrompt(string message, string keywords, bool includeSurfaces, List<SelectionFilter> filters)
        {
            _message = message;
            _keywords = keywords;
            _includeSurfaces = includeSurfaces;
            _filters = filters;
        }

        /// <summary>
        /// The matching object ids, or null without an active drawing.
        /// </summary>
        public T GetValue()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return null;
            }

            string message = string.IsNullOrEmpty(_keywords) ? _message : $"{_message} [{_keywords}]";
            using var collector = new Collector(document, message, CollectorType.TypedValues, _includeSurfaces);
            return collector.GetObjectsByFiltersCollection(_filters ?? new List<SelectionFilter>()) as T;
        }
    }
}
