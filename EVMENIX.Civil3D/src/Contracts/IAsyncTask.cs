/*
 * Declares one awaitable entry point an implementer uses to start its operation.
 */
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Contracts
{
    public interface IAsyncTask
    {
        Task OnStartOperationAsync();
    }
}
