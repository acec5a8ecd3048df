/*
 * Declares the shared feature-line grading workflow: load earlier data, check layer requirements,
 * run operations and reviews, and process block/lot elements against a site model.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Converters;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Contracts
{
    public interface IGradingFeatureLinesCommonWorkContract
    {
        /// <summary>
        /// These four members repeat the signatures in IBaseGradingCheckCommand, but this interface
        /// does not inherit it.
        /// </summary>
        GradingFeatureLineData ReadFromJson();
        List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData);
        Task RunCheckForLayersRequirementsAsync();
        Task RunInitializeLayerNameReviewAsync();
        void CollectSelectedLayersFromViewModal();
        void CheckForLayersRequirements();
        void RunGradingFeatureLinesOperations();
        Task RunGradingFeatureLinesReviewAsync();
        /// <summary>
        /// LogNullCheck takes the same BlockLotElements input.
        /// </summary>
        List<GeometryWrapperBase> CheckForNulls(BlockLotElements blockLotElements);
        void LogNullCheck(BlockLotElements blockLotElements);
        /// <summary>
        /// blockLotElements is passed by ref, so an implementation may hand the caller a different
        /// instance.
        /// </summary>
        void ProcessBlockLotElements(ref BlockLotElements blockLotElements, GeometryObjectsProcessor geometryProcessor, SiteModel selectedSiteModel);
        SiteModel InitializeSiteModel(SiteModel selectedSite);
    }
}
