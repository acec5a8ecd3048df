using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// How ApplyPropertyVariations should settle feature line geometry after setting properties.
    /// </summary>
    public enum FlattenMode
    {
        /// <summary>
        /// Write the elevation into the entity (FeatureLine.Elevation). Use when verifier says
        /// the stored Elevation does not match the vertex Z values (millimetre-drift inspection).
        /// </summary>
        PreserveElevation,

        /// <summary>
        /// Build a fresh Point3dCollection from current vertex Z values, clear it (which flattens
        /// the entity to Elevation=0), then add the points back. Downstream export then happens on
        /// an Elevation=0 entity and cannot drift.
        /// </summary>
        RewriteEntity,

        /// <summary>
        /// Compute new 3D points from the OLD feature line vertices and elevation, flatten the
        /// entity to Z=0, and set the copied polyline's elevation to 0 while preserving its vertices.
        /// Required for Civil 3D surface exports because a non-zero copied Elevation can be
        /// discarded downstream and fall back to the site's original-ground surface.
        /// </summary>
        ZeroCopiedElevation
    }
}
