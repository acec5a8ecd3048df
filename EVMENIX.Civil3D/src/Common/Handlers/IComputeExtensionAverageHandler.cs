/*
 * Extension handler exposing a read-only average limit and a settable threshold weight.
 */
namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IComputeExtensionAverageHandler : IExtensionHandler
    {
        double ExtensionAverageLimit { get; }

        double ExtensionThresholdWeight { get; set; }
    }
}
