/*
 * Split handler taking a settable SplitInfo list and exposing sub-edge geometry wrappers.
 */
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IConstructSubEdgesHandler : ISplitHandler
    {
        List<SplitInfo> SplitInfos { get; set; }

        List<EVMENIX.Civil3D.Common.Wrappers.GeometryWrapperBase> SubEdges { get; }
    }
}
