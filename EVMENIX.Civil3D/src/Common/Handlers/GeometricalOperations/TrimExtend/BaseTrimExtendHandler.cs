using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using TrimExtendResult = EVMENIX.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult;

namespace EVMENIX.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Shared members of the trim and extend handlers: the active drawing's database and editor,
    /// curve validation, intersection lookup and marking edited curves for redraw.
    /// </summary>
    public abstract class BaseTrimExtendHandler
    {
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// The active document's database, read on each access; null with no document open.
        /// </summary>
        protected Database Database => DocumentManager.ActiveDocument?.Database;

        /// <summary>
        /// The active document's editor, read on each access; null with no document open.
        /// </summary>
        protected Editor Editor => DocumentManager.ActiveDocument?.Editor;

        /// <summary>
        /// Returns a failed result when either curve could not be opened as a curve, or null when
        /// both can be worked on.
        /// </summary>
        protected TrimExtendResult ValidateCurves(Curve currentCurve, Curve testingCurve, string operation)
        {
            string error = null;
            if (currentCurve == null)
                error = "The curve to edit could not be opened as a curve.";
            else if (testingCurve == null)
                error = "The boundary curve could not be opened as a curve.";

            if (error == null)
                return null;

            _logger.LogError($"{operation}.ValidateCurves", error, null, new Dictionary<string, object>
            {
                { "CurrentCurveIsNull", currentCurve == null },
                { "TestingCurveIsNull", testingCurve == null }
            });

            return new TrimExtendResult
            {
                Success = false,
                Status = PromptStatus.Error,
                ErrorMessage = error
            };
        }

        /// <summary>
        /// The first point where the two curves meet within both, or null when they do not meet;
        /// intersectionCount tells how many points were found.
        /// </summary>
        protected Point3d? FindIntersection(Curve currentCurve, Curve testingCurve, out int intersectionCount)
        {
            intersectionCount = 0;
            if (currentCurve == null || testingCurve == null)
                return null;

            using (var points = new Point3dCollection())
            {
                currentCurve.IntersectWith(testingCurve, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                intersectionCount = points.Count;
                return points.Count > 0 ? points[0] : (Point3d?)null;
            }
        }

        /// <summary>
        /// Flags an edited curve's graphics for redraw; a failure is logged and does not undo the edit.
        /// </summary>
        protected void MarkCurveGraphicsModified(Curve curve, string operation)
        {
            if (curve == null)
                return;

            try
            {
                curve.RecordGraphicsModified(true);
            }
            catch (Exception ex)
            {
                _logger.LogError($"{operation}.MarkCurveGraphicsModified", "Failed to flag curve graphics as modified", ex);
            }
        }
    }
}
