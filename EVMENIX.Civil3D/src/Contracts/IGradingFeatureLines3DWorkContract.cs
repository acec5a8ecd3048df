namespace EVMENIX.Civil3D.Contracts
{
    /// <summary>
    /// The 3D line work (elevations, extensions, surfaces and graph approval on the lot line
    /// work). It runs the steps every grading feature line work shares; the 3D-specific steps
    /// live inside its RunGradingFeatureLinesOperations and ProcessBlockLotElements.
    /// </summary>
    public interface IGradingFeatureLines3DWorkContract : IGradingFeatureLinesCommonWorkContract
    {
    }
}
