using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Service to reconstruct full wrapper objects from simplified versions.
    /// This is the reverse process of GetSimplified methods.
    /// </summary>
    public class SimplifiedEdgeReconstructionService
    {
        private readonly GradingFeatureLinesLogger _logger;

        /// <summary>
        /// Initialize the reconstruction service
        /// </summary>
        public SimplifiedEdgeReconstructionService()
        {
            _logger = GradingFeatureLinesLogger.Instance;
        }

        /// <summary>
        /// Reconstruct a full EdgeWrapper from a SimplifiedEdgeWrapper.
        /// This method gets the actual AutoCAD curve object from the handle and creates the appropriate wrapper.
        /// </summary>
        /// <param name="simplifiedEdge">Simplified edge to reconstruct from</param>
        /// <param name="doc">AutoCAD document context</param>
        /// <param name="jsonLayerName">Layer name to use for reconstruction</param>
        /// <returns>Reconstructed EdgeWrapper or null if reconstruction fails</returns>
        public EdgeWrapperBase ReconstructEdgeFromSimplified(SimplifiedEdgeWrapperBase simplifiedEdge, Document doc, string jsonLayerName)
        {
            // A null input is logged and returns null, so it never reaches the handle lookup.
            if (simplifiedEdge == null)
            {
                _logger.LogOperation("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified", 
                    "Input simplifiedEdge was null");
                return null;
            }

            try
            {
                // Get the ObjectId from the handle
                if (!ObjectHelpers.TryGetObjectIdFromHandle(simplifiedEdge.Handle, out ObjectId objectId))
                {
                    // A handle that cannot be resolved returns null before any transaction is
                    // started.
                    _logger.LogOperation("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified", 
                        "Failed to get ObjectId from handle", 
                        new Dictionary<string, object> { { "Handle", simplifiedEdge.Handle } });
                    return null;
                }

                EdgeWrapperBase edgeWrapper = null;

                // Use transaction context to get the actual object
                using (var context = TransactionContext.StartTransaction(doc, "ReconstructEdgeFromSimplified"))
                {
                    // GetObject goes through the top transaction, which is the one
                    // StartTransaction opened above. An erased or unknown id throws an AutoCAD
                    // runtime exception here, and the first catch turns that into a null result.
                    var dbObject = doc.Database.TransactionManager.TopTransaction.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    
                    if (dbObject is Curve curve)
                    {
                        // Create the appropriate edge wrapper based on curve type
                        edgeWrapper = CreateEdgeWrapperFromCurve(curve, jsonLayerName);
                        
                        // Inject simplified attributes into the full edge wrapper
                        if (edgeWrapper != null && simplifiedEdge.Attributes != null)
                        {
                            // Attributes are built only after the wrapper exists, because
                            // EdgeAttributes is constructed with a reference to that wrapper. When
                            // the simplified attributes are null, the wrapper keeps whatever
                            // attributes its own constructor set.
                            edgeWrapper.Attributes = ConvertSimplifiedAttributesToEdgeAttributes(simplifiedEdge.Attributes, edgeWrapper);
                        }

                        // Set feature line reference if available
                        if (!string.IsNullOrEmpty(simplifiedEdge.FeatureLineReferenceHandle) && 
                            ObjectHelpers.TryGetObjectIdFromHandle(simplifiedEdge.FeatureLineReferenceHandle, out ObjectId featureLineId) && 
                            edgeWrapper != null)
                        {
                            edgeWrapper.FeatureLineObjectId = featureLineId;
                        }
                    }
                    else
                    {
                        _logger.LogOperation("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified", 
                            "Object is not a Curve", 
                            new Dictionary<string, object> 
                            { 
                                { "Handle", simplifiedEdge.Handle },
                                { "ObjectType", dbObject?.GetType().Name ?? "null" }
                            });
                        // The transaction is completed even on the non-curve path, so the early
                        // return does not leave it unfinished when the context is disposed.
                        context.Complete();
                        return null;
                    }

                    context.Complete();
                }

                return edgeWrapper;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // This is an expected situation - the object might not exist anymore
                // Don't log this as an error since it's a normal condition
                return null;
            }
            catch (Exception ex)
            {
                // This is an unexpected situation - log as error
                _logger.LogError("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified", 
                    "Unexpected error reconstructing edge from simplified edge", 
                    ex, 
                    new Dictionary<string, object> { { "Handle", simplifiedEdge.Handle } });
                // A bare throw rethrows the exception and keeps its stack trace, which "throw ex"
                // would reset.
                throw;
            }
        }

        /// <summary>
        /// Create the appropriate EdgeWrapper based on the curve type
        /// </summary>
        /// <param name="curve">AutoCAD curve object</param>
        /// <param name="jsonLayerName">Layer name for the edge</param>
        /// <returns>Created EdgeWrapper or null if curve type is not supported</returns>
        private EdgeWrapperBase CreateEdgeWrapperFromCurve(Curve curve, string jsonLayerName)
        {
            // Each type test must match the exact AutoCAD class. Any curve not listed, such as an
            // ellipse, spline or 2D polyline, yields null, and the caller receives null with
            // nothing logged.
            if (curve is Line line)
            {
                // The same false flag and layer name are passed to every wrapper type, so all
                // reconstructed edges are created the same way.
                return new LineEdgeWrapper(line, false, jsonLayerName);
            }
            else if (curve is Arc arc)
            {
                return new ArcEdgeWrapper(arc, false, jsonLayerName);
            }
            else if (curve is Circle circle)
            {
                return new CircleEdgeWrapper(circle, false, jsonLayerName);
            }
            else if (curve is Polyline polyline)
            {
                // Use CurveProcessor to handle polyline processing
                var processor = new EVMENIX.Civil3D.Common.Processors.CurveProcessor();
                // The processor gets a fresh, empty dictionary, so nothing it adds to it is seen
                // here. The wrapper comes back only through the out parameter, which may be null.
                processor.ProcessPolyline(polyline, out EdgeWrapperBase edgeWrapper, 
                    new Dictionary<string, List<EVMENIX.Civil3D.Common.Wrappers.GeometryWrapperBase>>(), false, jsonLayerName);
                return edgeWrapper;
            }
            else if (curve is Polyline3d polyline3d)
            {
                // Use CurveProcessor to handle 3D polyline processing
                var processor = new EVMENIX.Civil3D.Common.Processors.CurveProcessor();
                processor.ProcessPolyline3dStandalone(polyline3d, out EdgeWrapperBase edgeWrapper, 
                    new Dictionary<string, List<EVMENIX.Civil3D.Common.Wrappers.GeometryWrapperBase>>(), false, jsonLayerName);
                return edgeWrapper;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Convert SimplifiedEdgeAttributes to EdgeAttributes
        /// </summary>
        /// <param name="simplifiedAttributes">Simplified attributes to convert</param>
        /// <param name="edgeWrapper">Edge wrapper to reference for EdgeAttributes</param>
        /// <returns>Reconstructed EdgeAttributes</returns>
        private EdgeAttributes ConvertSimplifiedAttributesToEdgeAttributes(SimplifiedEdgeAttributes simplifiedAttributes, EdgeWrapperBase edgeWrapper)
        {
            try
            {
                // Call the unified constructor
                return new EdgeAttributes(simplifiedAttributes, edgeWrapper);
            }
            catch (Exception ex)
            {
                // A failure while converting attributes does not abort the reconstruction. The
                // edge is returned with default attributes tied to it, and the error is logged.
                _logger.LogError("SimplifiedEdgeReconstructionService.ConvertSimplifiedAttributesToEdgeAttributes", 
                    "Error converting simplified attributes to edge attributes", ex);
                // Return empty attributes as fallback
                return new EdgeAttributes(edgeWrapper);
            }
        }
    }
} 
