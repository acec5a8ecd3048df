using EVMENIX.Civil3D.Contracts;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// The 2D checks work: the steps common to the grading works.
    /// </summary>
    public interface IGradingFeatureLines2DWorkContract : IGradingFeatureLinesCommonWorkContract
    {
    }
}
