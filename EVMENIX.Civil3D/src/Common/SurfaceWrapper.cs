using System;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// A TIN surface taken into the work (e.g. a road surface to sample elevations from): its id,
    /// its layer and the surface object it was built from.
    /// </summary>
    public class SurfaceWrapper : GeometryWrapperBase, IDisposable
    {
        public SurfaceWrapper(TinSurface surface) : base(surface.ObjectId, surface.Layer)
        {
            Surface = surface;
        }

        /// <summary>
        /// The surface object the wrapper was built from; null after Dispose.
        /// </summary>
        public TinSurface Surface { get; private set; }

        /// <summary>
        /// Lets go of the surface object. The surface stays in the drawing.
        /// </summary>
        public void Dispose()
        {
            Surface = null;
        }
    }
}
