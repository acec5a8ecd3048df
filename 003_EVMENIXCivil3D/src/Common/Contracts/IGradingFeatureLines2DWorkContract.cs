using System;
using EVMENIX.Civil3D.Contracts;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// The 2D checks work: the steps common to the grading works plus the wizard's geometry
    /// preview of the selected layers.
    /// </summary>
    public interface IGradingFeatureLines2DWorkContract : IGradingFeatureLinesCommonWorkContract
    {
        /// <summary>
        /// Wraps the geometry of the selected layers (without changing the drawing) and streams it
        /// to the wizard; <paramref name="onEntityWrapped"/> is told the role and drawing layer of
        /// each entity wrapped. An unchanged selection and drawing re-streams the cached payload
        /// unless <paramref name="forceRewrap"/> is set.
        /// </summary>
        void WrapSelectedGeometryForPreview(
            Action<string, string>? onEntityWrapped = null,
            bool forceRewrap = false,
            string wizardMode = null);
    }
}
