using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Deletes every grading object created during an export when the
    /// <see cref="PreFileCheckOnExportModel"/> check-before-export prompt is cancelled.
    /// Implementation is responsible for disposable CAD work only — callers must still
    /// handle their own parent-dictionary and dirty-flag side-effects.
    /// </summary>
    public interface IExportCleanupService
    {
        /// <summary>
        /// Delete every feature line handle in the provided grouped map.
        /// </summary>
        void DeleteFeatureLines(
            string exportName,
            IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> groups);

        /// <summary>
        /// Delete every COGO point entity handle in the provided grouped map.
        /// </summary>
        void DeleteCogoPoints(
            string exportName,
            IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> groups);

        /// <summary>
        /// Delete every label handle (surface slope/spot labels) in the provided grouped map.
        /// </summary>
        void DeleteLabels(
            string exportName,
            IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> groups);
    }
}
