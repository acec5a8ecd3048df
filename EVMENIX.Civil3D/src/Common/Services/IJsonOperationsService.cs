using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    // Service to handle JSON read/write operations
    public interface IJsonOperationsService
    {
        // Retrieves JSON data from file
        GradingFeatureLineData ReadFromJson();

        /// <summary>
        /// Pulls out the edge attributes from earlier data so they can be carried forward into the
        /// new export.
        /// </summary>
        List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData);

        // Writes data to JSON file
        void ExportToJson(Dictionary<string?, List<GeometryWrapperBase>> blockLotObjectsDict);

        /// <summary>
        /// Injects the user's selected surface (Civil3D graph mode).
        /// Must be called before ExportToJson to include surface info in the output.
        /// </summary>
        void SetSelectedSurfaceInfo(string selectedSurfaceHandleId);

        /// <summary>
        /// Sets the project name used as the body-pad number in CAD exports.
        /// </summary>
        void SetProjectName(string projectName);
    }
}
