/*
 * Base contract for split steps: settable block-lot elements, a SplitProcessType tag, a CanRun
 * check, and Execute and ExecuteAction.
 */
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface ISplitHandler
    {
        void Execute();

        bool CanRun();
        SplitProcessType SplitProcessType { get; }
        BlockLotElements BlockLotElements { get; set; }

        void ExecuteAction();
    }
}
