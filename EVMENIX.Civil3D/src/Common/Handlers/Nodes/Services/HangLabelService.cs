/*
 * Draws a flag circle for each distance error on a valid hang that has no flag yet, and stores the
 * new flag's handle on the result so that later calls skip it.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dtos;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Service for label drawing operations
    /// </summary>
    public class HangLabelService
    {
        /// <summary>
        /// Draws the flag circles.
        /// </summary>
        private readonly LabelManager _labelManager;
        private readonly LayerManager _layerManager;
        
        public HangLabelService(LabelManager labelManager, LayerManager layerManager)
        {
            _labelManager = labelManager;
            _layerManager = layerManager;
        }
        
        /// <summary>
        /// Draw labels for valid hangs
        /// </summary>
        public int DrawLabelsForValidHangs(
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs)
        {
            int drawnCount = 0;
            
            foreach (var kvp in validHangs)
            {
                var edge = kvp.Key;
                var results = kvp.Value;
                
                foreach (var result in results)
                {
                    // Results whose Value is not a PointDistanceError are skipped and not counted.
                    if (result.Value is PointDistanceError error)
                    {
                        // A non-empty FlagHandleId means a flag already exists, which stops
                        // repeated calls from drawing duplicates.
                        if (string.IsNullOrEmpty(result.FlagHandleId))
                        {
                            ObjectId valid_Edge_FlagObjId = new ObjectId();
                            // Every flag goes on the invalid-adjacent layer. Underhang errors take
                            // that layer's color, and all other error types take the invalid-split
                            // color; the edge's ObjectId is passed along with the error.
                            _labelManager.DrawLabelCircleWithLayer(error, LayerManager.InvalidAdjacentLayerName,
                                (error.ErrorType == NodeErrorType.Underhang 
                                    ? LayerManager.InvalidAdjacentLayerColor : LayerManager.InvalidSplitLayerColor)
                                , out valid_Edge_FlagObjId, edge.ObjectId, ProcessType.Nodes);
                            // Storing the handle as text marks the result as flagged for the check
                            // above.
                            result.FlagHandleId = valid_Edge_FlagObjId.Handle.ToString();
                            drawnCount++;
                        }
                    }
                }
            }
            
            // Counts only the circles drawn in this call, not flags that already existed.
            return drawnCount;
        }
    }
}
