/*
 * Declares the steps of a grading check command: take an AutoCAD document, load earlier
 * feature-line data, and run the async layer-requirement check and layer-name review.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Contracts
{
    public interface IBaseGradingCheckCommand
    {
        /// <summary>
        /// Only this member takes a document; none of the others has its own document parameter.
        /// </summary>
        void InitializeValues(Document doc);
        GradingFeatureLineData ReadFromJson();
        Task RunCheckForLayersRequirementsAsync();
        Task RunInitializeLayerNameReviewAsync();
        /// <summary>
        /// Accepts the same GradingFeatureLineData type that ReadFromJson returns.
        /// </summary>
        List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData);
    }
}
