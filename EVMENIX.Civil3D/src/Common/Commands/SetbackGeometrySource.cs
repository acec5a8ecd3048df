namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Geometry a setback is built from.
    /// </summary>
    public enum SetbackGeometrySource
    {
        /// <summary>
        /// No geometry source has been chosen, so no setback can be built from it.
        /// </summary>
        None,
        Segments,
        Lines
    }
}
