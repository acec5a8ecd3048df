using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Experiments.LandXml.Builders
{
    /// <summary>
    /// Holds no members.
    /// </summary>
    public static class ProfileBuilder
    {
    }
}
