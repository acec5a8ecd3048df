/*
 * Base contract for extension steps: block-lot input, a CanRun check, and separate Execute and
 * ExecuteAction entry points.
 */
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IExtensionHandler
    {
        void Execute();
        bool CanRun();
        BlockLotElements BlockLotElements { get; set; }

        void ExecuteAction();
    }
}
