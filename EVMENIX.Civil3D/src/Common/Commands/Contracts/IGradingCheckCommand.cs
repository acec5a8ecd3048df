/*
 * Contract for an async grading check with an id, a name and a sequence order, plus async
 * can-execute and execute calls.
 */
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Commands.Contracts
{
    public interface IGradingCheckCommand
    {
       string CheckId { get; }
       int SequenceOrder { get; }
       string CheckName { get; }
       Task ExecuteAsync(CheckCommandContext context);
       Task<bool> CanExecuteAsync(CheckCommandContext context);
    }
}
