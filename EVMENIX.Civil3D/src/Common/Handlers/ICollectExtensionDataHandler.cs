/*
 * Extension handler exposing collected ExtensionInfo entries and a settable average limit.
 */
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface ICollectExtensionDataHandler : IExtensionHandler
    {
        List<ExtensionInfo> GlobalExtensions { get; }

        double ExtensionAverageLimit { get; set; }
    }
}
