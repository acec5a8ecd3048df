/*
 * Error handler contract: a CanRun check, an Execute call and the ProcessType it reports.
 */
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IErrorHandler
    {
        void Execute();

        bool CanRun();
        ProcessType ProcessType { get; }
    }
}
