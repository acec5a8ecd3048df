/*
 * Base contract for feature-line steps: settable block-lot elements, a process-type tag, a CanRun
 * check, and two entry points, Execute and ExecuteAction.
 */
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IFeatureLineHandler
    {
        void Execute();

        bool CanRun();
        FeatureLineProcessType FeatureLineProcessType { get; }
        BlockLotElements BlockLotElements { get; set; }

        void ExecuteAction();
    }
}
