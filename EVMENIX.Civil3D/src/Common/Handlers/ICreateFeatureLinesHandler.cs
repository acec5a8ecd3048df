/*
 * Feature-line handler with a settable Civil 3D Site.
 */
using Autodesk.Civil.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface ICreateFeatureLinesHandler : IFeatureLineHandler
    {
        Site Site { get; set; }
    }
}
