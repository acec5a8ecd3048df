using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Note: This class is not thread safe. If multiple threads require access use a locking mechanism to avoid race conditions.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Checks if any of the dictionary keys match the regex layerType pattern
        /// </summary>
        /// <param name="layerType">Regex pattern: use ^ and $ as appropriate in layerType string</param>
        public static bool CanGetObjectListByLayerPattern<T>(this Dictionary<string, List<T>> blockObjects, string layerType)
        {
            bool result = false;
            // The pattern is compiled on every call and matches case-insensitively. Without ^ and
            // $, "LOT" also matches "LOTLINE".
            Regex regex = new Regex(layerType, RegexOptions.IgnoreCase);

            foreach (var blockObject in blockObjects.Keys)
            {
                if (regex.IsMatch(blockObject))
                {
                    result = true;
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the objects of every list whose key matches the regex layerType pattern,
        /// setting the index of each geometry wrapper to its position in its list.
        /// </summary>
        public static List<T> GetObjectListByLayerPattern<T>(Dictionary<string, List<T>> blockObjects, string layerType)
        {
            List<T> elements = new List<T>();
            Regex regex = new Regex(layerType, RegexOptions.IgnoreCase);

            foreach (var blockObject in blockObjects.Keys)
            {
                if (regex.IsMatch(blockObject))
                {
                    // Index restarts at 0 for each matching key and counts null entries too. The
                    // index is the position in that key's own list, not in the combined result.
                    int i = 0;
                    foreach (var item in blockObjects[blockObject])
                    {
                        if (item != null)
                        {
                            if (item is GeometryWrapperBase baseItem)
                            {
                                // Set the index for each lot object
                                baseItem.Index = i;
                            }
                        }
                        i++;
                    }
                    // The whole list is added, nulls included. If several keys match, their lists
                    // are concatenated in dictionary key order.
                    elements.AddRange(blockObjects[blockObject]);
                }
            }
            return elements;
        } // end of GetObjectListByLayerPattern()
     

        public static List<GeometryWrapperBase> GetObjectsByLayerTypeFromDictionary(Dictionary<string, List<GeometryWrapperBase>> blockLotObjects, string layerType)
        {
            List<GeometryWrapperBase> geometryWrapperBases = new List<GeometryWrapperBase>();
            // An exact key match is tried first and returns only that list, so the key is not also
            // treated as a regex and indexes are not reset.
            if (blockLotObjects.TryGetValue(layerType, out List<GeometryWrapperBase> retGeometryWrapperBaseList))
            {
                geometryWrapperBases.AddRange(retGeometryWrapperBaseList);
                return geometryWrapperBases;
            }

            // This pre-check runs the regex one extra time. An empty dictionary or no match gives
            // an empty list.
            if (!blockLotObjects.CanGetObjectListByLayerPattern(layerType))
            {
                return geometryWrapperBases;
            }
            // The returned items are stored objects, so the index changes made by this call show
            // through the dictionary as well.
            var retGeometryWrappers = DictionaryExtensions.GetObjectListByLayerPattern(blockLotObjects, layerType);
            geometryWrapperBases.AddRange(retGeometryWrappers);
            return geometryWrapperBases;
        }
    } // end of DictionaryExtensions class
} // end of namespace
