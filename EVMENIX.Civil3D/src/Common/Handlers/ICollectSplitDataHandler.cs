/*
 * Split handler that exposes a list of SplitInfo entries.
 */
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface ICollectSplitDataHandler : ISplitHandler
    {
        List<SplitInfo> SplitInfos { get; }
    }
}
