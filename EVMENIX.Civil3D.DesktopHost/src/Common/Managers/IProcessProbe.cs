/*
 * Answers whether a file with given arguments can be started.
 */
namespace EVMENIX.Civil3D.Common.Managers;

public interface IProcessProbe
{
    bool CanStart(string fileName, string arguments);
}
