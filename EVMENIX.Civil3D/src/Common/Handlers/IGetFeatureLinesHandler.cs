/*
 * Feature-line handler exposing a list of AutoCAD ObjectIds for feature lines.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IGetFeatureLinesHandler : IFeatureLineHandler
    {
        List<ObjectId> FeatureLineIds { get; }
    }
}
