/*
 * Extension method that measures a curve as the distance at its end parameter minus the distance
 * at its start parameter. It logs the call, then either the result or the error, under one
 * operation name. A null curve or any exception during the measurement returns 0.0, so a caller
 * cannot tell a failure from a zero-length curve by the return value alone.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using System;
using System.Collections.Generic;

namespace Utils
{
    /// <summary>
    /// Provides curve length calculation for AutoCAD curves.
    /// </summary>
    public static class Length
    {
        public static double GetCurveLength(this Curve curve)
        {
            // The entry log uses null-conditional access, so it runs before the null check without
            // throwing. For a null curve the parameters are logged as null.
            _logger.LogOperation("TrimExtendHelper.GetCurveLength", "GetCurveLength called", new Dictionary<string, object>
            {
                ["CurveType"] = curve?.GetType().Name ?? "null",
                ["CurveHandle"] = curve?.ObjectId.Handle.ToString() ?? "null",
                ["StartParam"] = curve?.StartParam,
                ["EndParam"] = curve?.EndParam
            });

            if (curve == null)
            {
                _logger.LogOperation("TrimExtendHelper.GetCurveLength", "Curve is null - returning 0.0");
                return 0.0;
            }

            try
            {
                double length = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                _logger.LogOperation("TrimExtendHelper.GetCurveLength", "Successfully calculated curve length", new Dictionary<string, object>
                {
                    ["CurveType"] = curve.GetType().Name,
                    ["CurveHandle"] = curve.ObjectId.Handle.ToString(),
                    ["StartParam"] = curve.StartParam,
                    ["EndParam"] = curve.EndParam,
                    ["Length"] = length
                });
                return length;
            }
            catch (Exception ex)
            {
                _logger.LogError("TrimExtendHelper.GetCurveLength", "Error calculating curve length", ex, new Dictionary<string, object>
                {
                    ["CurveType"] = curve?.GetType().Name ?? "null",
                    ["CurveHandle"] = curve?.ObjectId.Handle.ToString() ?? "null"
                });
                return 0.0; // Return default length in case of failure
            }
        }


        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
    }
}
