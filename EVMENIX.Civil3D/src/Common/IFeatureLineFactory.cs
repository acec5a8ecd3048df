using System.Collections.Generic;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Commands;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Abstracts FeatureLine creation for surface boundary/breakline geometry.
    /// Consumers provide grouped boundary rings and receive created FeatureLine handles.
    /// </summary>
    public interface IFeatureLineFactory
    {
        /// <summary>
        /// Create FeatureLines from grouped boundary rings.
        /// Each inner enumerable represents one closed polyline ring.
        /// </summary>
        IEnumerable<FeatureLineHandle> CreateFromBoundaries(
            IEnumerable<IEnumerable<ZonePoint>> boundaries);
    }
}
