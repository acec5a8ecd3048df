/*
 * Base contract for graph steps: settable block-lot elements, a GraphActionType tag, a read-only
 * GraphNetwork, a CanRun check, and Execute plus ExecuteAction entry points.
 */
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.MVVM.Models;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface INodeAdjacencyHandler
    {
        void Execute();

        bool CanRun();
        GraphActionType GraphActionType { get; }
        BlockLotElements BlockLotElements { get; set; }

        void ExecuteAction();

        GraphWrapper GraphNetwork { get; }
    }
}
