using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Provides access to zone-specific state (zone surfaces, feature lines, COGO points)
    /// </summary>
    public interface IZoneStateProvider
    {
        /// <summary>
        /// All zone feature lines: export name -> list of feature lines
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> ZoneFeatureLines { get; }

        /// <summary>
        /// All zone COGO points: export name -> list of zone points
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> ZoneCogoPoints { get; }

        /// <summary>
        /// All zone COGO point count adjustments: export name -> adjustment value
        /// </summary>
        IReadOnlyDictionary<string, int> ZoneExpectedCountAdjustments { get; }

        /// <summary>
        /// All zone surfaces: export name -> surface entity
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> ZoneSurfaces { get; }

        /// <summary>
        /// Clears all zone state for an export (surfaces, COGO points, feature lines, adjustment).
        /// Also removes the export name from surface-named collections to mark it as not a surface.
        /// IMPORTANT: CAD work (deleting COGO points and feature lines) is done on CAD thread.
        /// State mutations (clearing dictionaries) happen on calling thread.
        /// IMPORTANT: This method is expected to be executed INSIDE an active Civil3D transaction.
        /// </summary>
        void ClearZoneState(string exportName);
    }
}
