using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Provides access to grading state (dictionaries, entities, counters)
    /// </summary>
    public interface IGradingStateProvider
    {
        /// <summary>
        /// All setback feature lines created during grading
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SetbackFeatureLines { get; }

        /// <summary>
        /// All setback labels created during grading
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> SetbackLabels { get; }

        /// <summary>
        /// All swale feature lines created during grading
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SwalesFeatureLines { get; }

        /// <summary>
        /// All wall labels created during grading
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> WallLabels { get; }

        /// <summary>
        /// All curb feature lines created during grading
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> CurbFeatureLines { get; }

        /// <summary>
        /// Clear drainage-point accumulator after surface label placement.
        /// </summary>
        void ClearDrainagePoints();
    }
}
