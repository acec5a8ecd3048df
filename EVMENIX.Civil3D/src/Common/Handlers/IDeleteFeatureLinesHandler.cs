namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// The feature line step that erases the feature lines of the lot edges and resets their
    /// stored results.
    /// </summary>
    public interface IDeleteFeatureLinesHandler : IFeatureLineHandler
    {
    }
}
