/*
 * Decides which exceptions catch filters elsewhere must let propagate. Null is non-critical; only
 * the six listed runtime failure types count as critical.
 */
using System.Threading;

namespace EVMENIX.Civil3D.Common.Helpers;

public static class ExceptionHelper
{
    public static bool IsCriticalException(Exception? ex)
    {
        if (ex is null)
        {
            return false;
        }

        return ex is OutOfMemoryException
            or StackOverflowException
            or ThreadAbortException
            or ThreadInterruptedException
            or AccessViolationException
            or ExecutionEngineException;
    }
}
