namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The surface the user picked to give an existing-elevation layer its elevations: its name
    /// and handle. An empty handle means no surface is used for that layer.
    /// </summary>
    public class ExistingElevationSurfaceSelection
    {
        public string SurfaceName { get; set; }

        public string SurfaceHandleId { get; set; }
    }
}
