namespace EVMENIX.Civil3D.Utils
{
    /// <summary>
    /// The kinds of drawing object the geometry processing handles, grouped by host class.
    /// </summary>
    public enum ObjectClassType
    {
        FeatureLine,
        Surface,
        Corridor,
        BlockReference,
        Curve
    }
}
