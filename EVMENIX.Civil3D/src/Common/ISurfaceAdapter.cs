/*
 * Declares how geometry is added to a surface: points, breaklines, and outer or hole boundaries
 * from grouped point sequences, plus breaklines taken from existing FeatureLines.
 */
using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    public interface ISurfaceAdapter
    {
        void AddPoints(IEnumerable<ZonePoint> points);

        /// <summary>Add-only variant for residential point surfaces.</summary>
        void AddCogoPointsOnly(IEnumerable<ZonePoint> points);

        /// <summary>
        /// Each inner sequence is one separate group of points.
        /// </summary>
        void AddBreaklines(IEnumerable<IEnumerable<ZonePoint>> boundaries);
        void AddBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries);
        void AddHoleBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries);
        void AddBreaklinesFromFeatureLines(IEnumerable<FeatureLineHandle> featureLines);
    }
}
