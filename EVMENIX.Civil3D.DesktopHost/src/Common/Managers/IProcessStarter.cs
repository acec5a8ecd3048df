/*
 * Abstracts process start, returning a Process or null.
 */
using System.Diagnostics;

namespace EVMENIX.Civil3D.Common.Managers;

public interface IProcessStarter
{
    Process? Start(ProcessStartInfo startInfo);
}
