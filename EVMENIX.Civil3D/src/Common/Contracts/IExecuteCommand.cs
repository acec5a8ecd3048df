/*
 * Internal contract for a command with one parameterless synchronous Execute.
 */
namespace EVMENIX.Civil3D.Common.Contracts
{
    internal interface IExecuteCommand
    {
        void Execute();
    }
}
