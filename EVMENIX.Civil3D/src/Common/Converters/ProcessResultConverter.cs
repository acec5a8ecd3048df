/*
 * Turns JSON for an OperationResult back into a typed object. The .NET type of Value is chosen
 * from the result's ProcessType and from the shape of the Value token. Strings and integers are
 * kept as they are, single objects and lists map to the edge, point-error, overlap and point
 * types, and nested result lists have their inner values converted in place. When no rule fits,
 * nothing is assigned to Value. HandleId, FlagHandleId and Error are read afterwards, except when
 * Value is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace EVMENIX.Civil3D.Common.Converters
{
    internal class ProcessResultConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(OperationResult);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load the JSON object
            JObject jsonObject = JObject.Load(reader);

            // Get the process type
            int type = 0;
            // Without a ProcessType key, the result is built with ProcessType.All and the integer
            // used for the checks below stays 0. When the key is present, the same token is read
            // twice, once as an integer and once as the enum.
            ProcessType processType = ProcessType.All;
            if (jsonObject["ProcessType"] != null)
            {
                type = jsonObject["ProcessType"].ToObject<int>();
                processType = jsonObject["ProcessType"].ToObject<ProcessType>();
            }

            // Create the result object
            var result = new OperationResult(processType);
            
            // Get the action result type
            if (jsonObject["ActionResultType"] != null)
            {
                // The action result type is set only when its key is present.
                result.ActionResultType = jsonObject["ActionResultType"].ToObject<ActionResultType>();
            }

            // Get the value
            JToken valueToken = jsonObject["Value"];
            // A missing Value key returns early with only the process type, action result type and
            // HandleId filled, so FlagHandleId and Error are not read. A JSON null is not a
            // missing key: it is a token and reaches the generic branch.
            if (valueToken == null)
            {
                // No value, just set the handle ID
                result.HandleId = jsonObject["HandleId"]?.ToString() ?? string.Empty;
                return result;
            }

            // Handle different value types
            if (valueToken.Type == JTokenType.String)
            {
                // Token kinds with no branch of their own, such as floats, booleans and JSON null,
                // end in the generic branch at the end. There 2.5 becomes a boxed double, true a
                // bool, and null stays null.
                result.Value = valueToken.ToString();
            }
            else if (valueToken.Type == JTokenType.Integer)
            {
                // Integers become int, so a value outside the int range fails to convert.
                result.Value = valueToken.ToObject<int>();
            }
            else if (valueToken.Type == JTokenType.Object)
            {
                // For single objects, deserialize based on ProcessType
                if (type == (int)ProcessType.Extensions)
                {
                    // Single objects are typed only for the Extensions, Elevations, Nodes and
                    // Overlaps types, and for any other type nothing is assigned to Value. The two
                    // edge types are converted without the serializer, so its settings and
                    // converters apply only to the point-error and overlap types.
                    result.Value = valueToken.ToObject<EdgeExtension>();
                }
                else if (type == (int)ProcessType.Elevations)
                {
                    result.Value = valueToken.ToObject<EdgeElevation>();
                }
                else if (type == (int)ProcessType.Nodes)
                {
                    result.Value = valueToken.ToObject<global::Dtos.PointDistanceError>(serializer);
                }
                else if (type == (int)ProcessType.Overlaps)
                {
                    result.Value = valueToken.ToObject<global::Dtos.OverlapSegmentDto>(serializer);
                }
            }
            else if (valueToken.Type == JTokenType.Array)
            {
                // For arrays, check the first element to determine the type
                JToken firstElement = valueToken.First;
                // An empty array leaves Value unassigned. Otherwise only the first element decides
                // the branch, and the rest are converted as the same type. Example: [1, 2.5]
                // becomes a list of doubles 1.0 and 2.5, while an array of strings matches no
                // branch.
                if (firstElement != null)
                {
                    // Check if the first element is an object with a ProcessType property
                    if (firstElement.Type == JTokenType.Object && firstElement["ProcessType"] != null)
                    {
                        // Get the ProcessType from the first element
                        int elementType = firstElement["ProcessType"].ToObject<int>();
                        
                        // Check if this is a PointDistanceError array
                        if (type == (int)ProcessType.Nodes && elementType == (int)ProcessType.Nodes)
                        {
                            // Point errors are typed only when both the outer ProcessType and the
                            // first element's ProcessType are Nodes. When only the elements are
                            // Nodes, the nested list is kept with its values as the serializer
                            // produced them. Only values that came back as raw JObjects are
                            // converted; any value already typed is kept.
                            var pointErrorResults = valueToken.ToObject<List<OperationResult>>(serializer);
                            foreach (var pointErrorResult in pointErrorResults)
                            {
                                if (pointErrorResult.Value is JObject pointErrorObj)
                                {
                                    pointErrorResult.Value = pointErrorObj.ToObject<global::Dtos.PointDistanceError>(serializer);
                                }
                            }
                            result.Value = pointErrorResults;
                        }
                        else if (type == (int)ProcessType.Overlaps && elementType == (int)ProcessType.Overlaps)
                        {
                            var overlapResults = valueToken.ToObject<List<OperationResult>>(serializer);
                            foreach (var overlapResult in overlapResults)
                            {
                                if (overlapResult.Value is JObject overlapObj)
                                {
                                    overlapResult.Value = overlapObj.ToObject<global::Dtos.OverlapSegmentDto>(serializer);
                                }
                            }
                            result.Value = overlapResults;
                        }
                        else if (elementType != (int)ProcessType.Nodes)
                        {
                            // This branch covers elements whose type is not Nodes when the outer
                            // and element types did not both match above, e.g. outer Extensions
                            // with elements of type Overlaps. Each object value must carry X, Y
                            // and Z and becomes a Point3d, and other values stay as read. Example:
                            // {"X":1,"Y":2,"Z":0} becomes Point3d(1, 2, 0).
                            var points = valueToken.ToObject<List<OperationResult>>(serializer);

                            // Convert JObject values to Point3d objects
                            var convertedPoints = new List<Point3d>();
                            foreach (var point in points)
                            {
                                if (point.Value is JObject pointObj)
                                {
                                    // Deserialize the JObject to a Point3d
                                    double x = pointObj["X"].Value<double>();
                                    double y = pointObj["Y"].Value<double>();
                                    double z = pointObj["Z"].Value<double>();
                                    Point3d convertedPoint = new(x, y, z);
                                    convertedPoints.Add(convertedPoint);
                                    point.Value = convertedPoint;
                                }
                            }

                            result.Value = points;
                        }
                        else
                        {
                            // This is an array of operation results
                            result.Value = valueToken.ToObject<List<OperationResult>>(serializer);
                        }
                    }
                    else
                    {
                        // Check if this is an array of EdgeExtension or EdgeElevation objects
                        // that have a Name property directly in the array
                        if (firstElement.Type == JTokenType.Object && 
                            (type == (int)ProcessType.Extensions || 
                             type == (int)ProcessType.Elevations))
                        {
                            // Check if the first element has Name and Value properties
                            if (firstElement["Name"] != null && firstElement["Value"] != null || firstElement.Type == JTokenType.Array)
                            {
                                // The first element must carry both Name and Value; otherwise
                                // nothing is assigned to Value.
                                if (type == (int)ProcessType.Extensions)
                                {
                                    result.Value = valueToken.ToObject<List<EdgeExtension>>(serializer);
                                }
                                else
                                {
                                    result.Value = valueToken.ToObject<List<EdgeElevation>>(serializer);
                                }
                            }
                        }
                        // Check for Alignment and Corridor result types which have Name properties
                        else if (firstElement.Type == JTokenType.Object &&
                                 (type == (int)ProcessType.AlignmentExtract ||
                                  type == (int)ProcessType.CorridorExtract))
                        {
                            // Check if the first element has a Name property
                            if (firstElement["Name"] != null)
                            {
                                // Alignment extracts are read as EdgeExtension lists and corridor
                                // extracts as EdgeElevation lists. Only Name is required on the
                                // first element; without it, nothing is assigned to Value.
                                if (type == (int)ProcessType.AlignmentExtract)
                                {
                                    result.Value = valueToken.ToObject<List<EdgeExtension>>(serializer);
                                }
                                else
                                {
                                    result.Value = valueToken.ToObject<List<EdgeElevation>>(serializer);
                                }
                            }
                        }
                        else if (firstElement.Type == JTokenType.Float || firstElement.Type == JTokenType.Integer)
                        {
                            // This is an array of values
                            result.Value = valueToken.ToObject<List<double>>();
                        }
                    }
                }
            }
            else
            {
                // Generic object
                result.Value = valueToken.ToObject<object>();
            }
            
            // Get the other properties
            result.HandleId = jsonObject["HandleId"]?.ToString() ?? string.Empty;
            // Missing keys give empty strings. Tokens that are not strings are stored as their
            // JSON text.
            result.FlagHandleId = jsonObject["FlagHandleId"]?.ToString() ?? string.Empty;
            result.Error = jsonObject["Error"]?.ToString() ?? string.Empty;

            return result;
        }

        /// <summary>
        /// Writing hands the object straight to the serializer. No rules mirror the reading side.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
