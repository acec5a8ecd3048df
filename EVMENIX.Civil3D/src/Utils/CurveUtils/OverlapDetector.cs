using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dtos;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Detects overlapping segments between two curve wrappers
    /// </summary>
    public class OverlapDetector
    {
        /// <summary>
        /// 250 ms in Stopwatch ticks, so the live progress sink receives at most about four marks
        /// per second.
        /// </summary>
        private static readonly long LiveMarkThrottleTicks = System.Diagnostics.Stopwatch.Frequency / 4L;

        // Overlap detection is the heaviest scan in the validation pipeline (pair count scales with
        // feature count squared). These counters attribute the elapsed time so the end-of-run summary shows the
        // breakdown. Single-threaded; reset before each scan.
        internal static long PairsChecked;
        internal static long PairsBoundsRejected;
        internal static long PairsAlreadyRecorded;
        internal static long FlattenCalls;
        internal static long FlattenTicks;
        internal static long CollinearTicks;
        internal static long JoinTicks;
        internal static long OverlappingPolylineTicks;

        /// <summary>Floor applied to coincidence comparisons (0.001 drawing units), so a tiny endpoint round-trip
        /// through the drawing's linear-unit formatting cannot defeat the strict comparisons below. Any larger
        /// tolerance is used as-is.</summary>
        private const double OverlapCoincidenceTolerance = 0.001;

        /// <summary>Test hook: when set, receives throttled progress marks naming the number of pairs checked and
        /// the current pair's handles. Production never sets it.</summary>
        internal static System.Action<string> LiveMarkSink;

        private static long _lastLiveMarkTicks;

        public static OverlapSegmentDto CheckForOverlappingSegments(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null) return null;
            if (!Checker.IsCurveUsable(curveA) || !Checker.IsCurveUsable(curveB)) return null;

            // Early rejection: skip the expensive polyline conversion for
            // pairs whose bounding boxes are already separated by more than the overlap search
            // window (tolerance*10). Routinely rejects most of the O(n^2) candidate pairs.
            try
            {
                Extents3d extentsA = curveA.GeometricExtents;
                Extents3d extentsB = curveB.GeometricExtents;
                // The search window is ten times the tolerance. Example: tolerance 0.01 still lets
                // boxes up to 0.1 apart through to the full check.
                if (!EVMENIX.Civil3D.Common.Overlapper.OverlapsWith(extentsA, extentsB, tolerance * 10.0))
                    return null;
            }
            catch (System.Exception)
            {
                // If extents can't be read, fall through to the full (correct) path.
            }

            Polyline polyA = null;
            Polyline polyB = null;

            try
            {
                polyA = Converter.ConvertToPolyline(curveA);
                polyB = Converter.ConvertToPolyline(curveB);

                if (polyA == null || polyB == null) return null;

                // Every result goes through the reportable-length gate, which disposes the curve
                // of any rejected candidate.
                return KeepReportableOverlap(CheckPolylineOverlap(polyA, polyB, curveA, curveB, tolerance));
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in polyline conversion: {ex.Message}\n");
                return null;
            }
            finally
            {
                // Clean up converted curves
                polyA?.Dispose();
                polyB?.Dispose();
            }
        }

        /// <summary>Zero the phase breakdown + fan-out counters. Call once before each overlap scan.</summary>
        internal static void ResetInstrumentation()
        {
            PairsChecked = 0;
            PairsBoundsRejected = 0;
            PairsAlreadyRecorded = 0;
            FlattenCalls = 0;
            FlattenTicks = 0;
            CollinearTicks = 0;
            JoinTicks = 0;
            OverlappingPolylineTicks = 0;
            _lastLiveMarkTicks = 0;
        }

        private static void MarkLiveProgress(EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB)
        {
            if (LiveMarkSink == null) return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (now - _lastLiveMarkTicks <= LiveMarkThrottleTicks) return;
            _lastLiveMarkTicks = now;
            LiveMarkSink("OVERLAP progress pairs=" + PairsChecked
                         + " current=" + (edgeWrapperA?.HandleId ?? "?") + "~" + (edgeWrapperB?.HandleId ?? "?"));
        }

        /// <summary>Human-readable phase breakdown (ms) for the last overlap scan. Flattening happens inside
        /// GetOverlappingPolyline, so phases can overlap and sum past the scan total -- read them as
        /// "how much was spent doing X", not as disjoint slices.</summary>
        internal static string DescribeInstrumentation()
        {
            double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            return $"OVERLAP pairs={PairsChecked} boundsRejected={PairsBoundsRejected} alreadyRecorded={PairsAlreadyRecorded}" +
                   $" flattenCalls={FlattenCalls} flattenMs={(long)(FlattenTicks * msPerTick)}" +
                   $" collinearMs={(long)(CollinearTicks * msPerTick)} joinMs={(long)(JoinTicks * msPerTick)}" +
                   $" overlappingPolylineMs={(long)(OverlappingPolylineTicks * msPerTick)}";
        }

        /// <summary>
        /// Wrapper-based overload that reuses cached polylines to avoid expensive conversion operations.
        /// This significantly improves performance during validation by avoiding repeated polyline conversions.
        /// </summary>
        public static OverlapSegmentDto CheckForOverlappingSegments(EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB, double tolerance)
        {
            if (edgeWrapperA == null || edgeWrapperB == null) return null;

            // The counter is bumped before the already-recorded shortcut, so PairsChecked includes
            // pairs answered from the cache.
            PairsChecked++;
            MarkLiveProgress(edgeWrapperA, edgeWrapperB);

            // If overlap already recorded between these edges, return the existing OverlapSegmentDto immediately
            if (edgeWrapperA.HasOverlapWith(edgeWrapperB))
            {
                PairsAlreadyRecorded++;
                // The recorded DTO may have been stored with either edge as the current curve, so
                // both handle slots are matched.
                return edgeWrapperA.OverlappingSegments.FirstOrDefault(overlap =>
                    overlap.CurrentCurveHandleId == edgeWrapperB.HandleId || overlap.TestingCurveHandleId == edgeWrapperB.HandleId);
            }

            // Use cached polylines from wrappers - no conversion needed!
            Polyline polyA = edgeWrapperA.GetCachedPolyline();
            Polyline polyB = edgeWrapperB.GetCachedPolyline();

            if (polyA == null || polyB == null)
            {
                // Fallback if cached polylines aren't available
                Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                // Reading entities needs an open top transaction. With none, the pair is treated
                // as not overlapping.
                if (transaction == null) return null;

                try
                {
                    Curve curveA = transaction.GetObject(edgeWrapperA.ObjectId, OpenMode.ForRead) as Curve;
                    Curve curveB = transaction.GetObject(edgeWrapperB.ObjectId, OpenMode.ForRead) as Curve;
                    
                    return CheckForOverlappingSegments(curveA, curveB, tolerance);
                }
                catch (System.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nFailed to get curves for fallback: {ex.Message}\n");
                    return null;
                }
            }

            // Early rejection on cached polylines' geometric extents (avoids a transaction lookup for
            // pairs that cannot possibly overlap).
            try
            {
                Extents3d extentsA = polyA.GeometricExtents;
                Extents3d extentsB = polyB.GeometricExtents;
                if (!EVMENIX.Civil3D.Common.Overlapper.OverlapsWith(extentsA, extentsB, tolerance * 10.0))
                {
                    PairsBoundsRejected++;
                    return null;
                }
            }
            catch (System.Exception)
            {
                // Fall through to the full path if extents are unavailable.
            }

            // Get original curves only for arc/circle special-casing inside CheckPolylineOverlap.
            // The expensive conversion is already avoided since we have cached polylines.
            Curve originalCurveA = null;
            Curve originalCurveB = null;
            
            try
            {
                Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                if (transaction != null)
                {
                    originalCurveA = transaction.GetObject(edgeWrapperA.ObjectId, OpenMode.ForRead) as Curve;
                    originalCurveB = transaction.GetObject(edgeWrapperB.ObjectId, OpenMode.ForRead) as Curve;
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nFailed to get original curves: {ex.Message}\n");
                return null;
            }

            // The original curves are required for the circle, arc and straight-chord special
            // cases, so a pair without them is skipped.
            if (originalCurveA == null || originalCurveB == null) return null;

            // Use the cached polylines directly for faster processing
            OverlapSegmentDto overlapResult = KeepReportableOverlap(CheckPolylineOverlap(polyA, polyB, originalCurveA, originalCurveB, tolerance));
            
            // Add successfully detected overlap to both edges to avoid future duplicate processing
            if (overlapResult != null)
            {
                edgeWrapperA.AddOverlapSegment(overlapResult);
                edgeWrapperB.AddOverlapSegment(overlapResult);
            }

            return overlapResult;
        }

        /// <summary>
        /// Exact interval overlap between two straight chords lying on the same line.
        /// </summary>
        private static OverlapSegmentDto TryDetectCollinearOverlap(Curve curveA, Curve curveB, double tolerance)
        {
            try
            {
                if (curveA == null || curveB == null) return null;
                if (!IsStraightChord(curveA) || !IsStraightChord(curveB)) return null;

                Point3d a = curveA.StartPoint;
                Point3d b = curveA.EndPoint;
                Point3d c = curveB.StartPoint;
                Point3d d = curveB.EndPoint;

                double ux = b.X - a.X;
                double uy = b.Y - a.Y;
                double vx = d.X - c.X;
                double vy = d.Y - c.Y;
                double lenA = System.Math.Sqrt(ux * ux + uy * uy);
                double lenB = System.Math.Sqrt(vx * vx + vy * vy);
                // A zero-length chord cannot be normalised, so it is rejected before ux and uy are
                // divided by lenA.
                if (lenA < 1e-9 || lenB < 1e-9) return null;

                ux /= lenA;
                uy /= lenA;
                // An overlap must exceed both the point-equality tolerance and the minimum issue
                // length to be worth reporting.
                double minUsefulOverlap = System.Math.Max(
                    DocumentManager.GlobalEqualPointTolerance,
                    DocumentManager.MinIssueLengthToFlag);

                // Perpendicular offsets are measured in plan only. Z is ignored both here and in
                // the projection below.
                double cDist = PlanPerpDistanceToLine(c.X, c.Y, a.X, a.Y, ux, uy);
                double dDist = PlanPerpDistanceToLine(d.X, d.Y, a.X, a.Y, ux, uy);
                // Straight-chord projections are linear, so the endpoint extrema cover the full overlap.
                if (cDist > OverlapCoincidenceTolerance || dDist > OverlapCoincidenceTolerance) return null;

                // This is the cosine of the angle between the two chords. 0.999 allows about 2.6
                // degrees of deviation from parallel, or anti-parallel since the value is
                // absolute.
                double parallel = System.Math.Abs((vx * ux + vy * uy) / lenB);
                if (parallel < 0.999) return null;

                double cProj = (c.X - a.X) * ux + (c.Y - a.Y) * uy;
                double dProj = (d.X - a.X) * ux + (d.Y - a.Y) * uy;
                double minProj = System.Math.Min(cProj, dProj);
                double maxProj = System.Math.Max(cProj, dProj);
                // The interval is clamped to chord A's span [0, lenA]. Example: lenA = 10 and B
                // projecting onto [4, 15] give an overlap of [4, 10], 6 units long.
                double start = System.Math.Max(0.0, minProj);
                double end = System.Math.Min(lenA, maxProj);
                double overlapLength = end - start;
                if (overlapLength <= minUsefulOverlap) return null;

                // Overlap endpoints take chord A's start elevation, so the result lies flat at
                // that Z.
                Point3d overlapStart = new Point3d(a.X + ux * start, a.Y + uy * start, a.Z);
                Point3d overlapEnd = new Point3d(a.X + ux * end, a.Y + uy * end, a.Z);
                double fullLength = System.Math.Min(lenA, lenB);
                // FullyEnclosed means the overlap covers the shorter chord to within max(0.001,
                // tolerance*10).
                double tol = System.Math.Max(OverlapCoincidenceTolerance, tolerance * 10.0);
                OverlapErrorType overlapType = System.Math.Abs(overlapLength - fullLength) <= tol
                    ? OverlapErrorType.FullyEnclosed
                    : OverlapErrorType.PartialOverlap;

                string currentHandleId = curveA.ObjectId.Handle.ToString();
                string testingHandleId = curveB.ObjectId.Handle.ToString();
                OverlapGeometryType geometryType = DetermineCurveGeometryType(curveA, curveB);
                Polyline overlapCurve = new Polyline();
                overlapCurve.AddVertexAt(0, new Point2d(overlapStart.X, overlapStart.Y), 0, 0, 0);
                overlapCurve.AddVertexAt(1, new Point2d(overlapEnd.X, overlapEnd.Y), 0, 0, 0);

                return new OverlapSegmentDto
                {
                    Start = new OverlapPointDistanceError
                    {
                        Point = Point3dWrapper.ToPoint3dWrapper(overlapStart),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    End = new OverlapPointDistanceError
                    {
                        Point = Point3dWrapper.ToPoint3dWrapper(overlapEnd),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    OverlapCurve = overlapCurve,
                    OverlapLength = overlapLength,
                    CurrentCurveHandleId = currentHandleId,
                    TestingCurveHandleId = testingHandleId,
                    OverlapType = overlapType,
                    GeometryType = geometryType
                };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
            catch (System.ObjectDisposedException ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
            catch (System.InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
            catch (System.ArgumentException ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in collinear overlap fallback: {ex.Message}\n");
                return null;
            }
        }

        private static bool IsStraightChord(Curve curve)
        {
            if (curve == null) return false;
            try
            {
                // A curve counts as straight when its arc length equals its endpoint chord to
                // within 1e-6. This accepts Lines and straight polylines, and rejects arcs and
                // bent polylines.
                double param = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                double chord = curve.StartPoint.DistanceTo(curve.EndPoint);
                return param > 1e-9 && System.Math.Abs(param - chord) <= 1e-6;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        private static double PlanPerpDistanceToLine(double px, double py, double lx, double ly, double ux, double uy)
        {
            double dx = px - lx;
            double dy = py - ly;
            double proj = dx * ux + dy * uy;
            double fx = lx + proj * ux;
            double fy = ly + proj * uy;
            double rx = px - fx;
            double ry = py - fy;
            return System.Math.Sqrt(rx * rx + ry * ry);
        }

        /// <summary>
        /// Internal method to check overlap between polylines (both original and flattened)
        /// </summary>
        private static OverlapSegmentDto CheckPolylineOverlap(Polyline polyA, Polyline polyB,
            Curve originalCurveA, Curve originalCurveB, double tolerance)
        {
            OverlapDetectionResult overlappingResult = null;
            Curve overlapCurve = null;

            try
            {
                // Circles are handled separately: only coincident circles overlap, as a full circle
                if (originalCurveA is Circle || originalCurveB is Circle)
                {
                    return TryDetectConcentricCircleOverlap(originalCurveA, originalCurveB);
                }
                // Check for overlapping segments and get all overlapping portions
                long phaseTimer = System.Diagnostics.Stopwatch.GetTimestamp();

                // A straight-chord pair has an exact interval overlap; use it before the coarse polyline
                // result, which can fork into many tiny noise segments.
                OverlapSegmentDto collinearOverlap = TryDetectCollinearOverlap(originalCurveA, originalCurveB, tolerance);
                CollinearTicks += System.Diagnostics.Stopwatch.GetTimestamp() - phaseTimer;
                if (collinearOverlap != null)
                    return collinearOverlap;

                phaseTimer = System.Diagnostics.Stopwatch.GetTimestamp();
                // The abutment check runs only after the collinear path, and it ends the pair for
                // every other geometry. Curves that touch end to end are never passed to the
                // polyline solver.
                double joinTolerance = System.Math.Max(tolerance, OverlapCoincidenceTolerance);
                bool curveAbut = EndpointsAbut(polyA, polyB, joinTolerance) && !SharesBothEndpoints(polyA, polyB, joinTolerance);
                JoinTicks += System.Diagnostics.Stopwatch.GetTimestamp() - phaseTimer;

                // Curves that share only one endpoint are joins, not overlaps; skip the full polyline solver.
                if (curveAbut)
                    return null;

                phaseTimer = System.Diagnostics.Stopwatch.GetTimestamp();
                overlappingResult = GetOverlappingPolyline(polyA, polyB, tolerance);
                OverlappingPolylineTicks += System.Diagnostics.Stopwatch.GetTimestamp() - phaseTimer;

                if (overlappingResult == null || overlappingResult.OverlapPolyline == null ) return null;
                // An overlap needs at least two vertices
                if (overlappingResult.OverlapPolyline.NumberOfVertices < 2)
                {
                    if (overlappingResult.OverlapPolyline != null)
                    {
                        try { overlappingResult.OverlapPolyline.Dispose(); } catch { }
                    }

                    return null;
                }

                // Validate overlap geometry using original tolerance
                double overlapLength = 0;
                try
                {
                    overlapLength = overlappingResult.OverlapPolyline.Length;
                    // A zero length falls back to the straight start-to-end distance, which
                    // catches a polyline whose Length reads as zero.
                    if (overlapLength == 0)
                    {
                        overlapLength = overlappingResult.OverlapPolyline.StartPoint.DistanceTo(overlappingResult.OverlapPolyline.EndPoint);
                    }
                }
                catch
                {
                    Point3d startPoint = overlappingResult.OverlapPolyline.StartPoint;
                    overlapLength = startPoint.DistanceTo(overlappingResult.OverlapPolyline.EndPoint);
                }

                // This is written as !(x < y) and not x >= y, so a NaN length still goes through
                // tangent validation instead of bypassing it.
                if (!(overlapLength < tolerance * 10.0))
                {
                    // Validate centerline tangency and distance for the main overlap polyline
                    // If validation fails, skip this overlap entirely
                    try
                    {
                        // The polyline pass uses the loose 0.9 cosine, about 25.8 degrees, because
                        // chorded arcs bend away from the true tangent. The strict check comes
                        // later on the final curve.
                        if (!ValidateMedianTangentAndDistanceUsingPolylines(overlappingResult.OverlapPolyline, polyA, polyB, OverlapCoincidenceTolerance, 0.9))
                        {
                            // Clean up the overlap polyline since validation failed
                            try { overlappingResult.OverlapPolyline?.Dispose(); } catch { }
                            
                            return null; // Skip this overlap - it doesn't meet centerline criteria
                        }
                    }
                    catch (System.Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\n[ERROR] Error during median tangent/distance validation: {ex.Message}");
                        // Clean up and skip on validation error
                        try { overlappingResult.OverlapPolyline?.Dispose(); } catch { }
                        return null;
                    }
                }

                // Create arc segment if needed.
                Point3d overlapStart = overlappingResult.OverlapPolyline.StartPoint;
                Point3d overlapEnd = overlappingResult.OverlapPolyline.EndPoint;
                overlapCurve = TryCreateArcOverlap(originalCurveA, overlapStart, overlapEnd)
                    ?? TryCreateArcOverlap(originalCurveB, overlapStart, overlapEnd);
                // When an arc source exists, the polyline chord is replaced with a true arc so
                // that length and tangent follow the real curve.
                Curve resultCurve = overlapCurve ?? overlappingResult.OverlapPolyline;

                if (overlapCurve != null)
                {
                    // The polyline is nulled after disposal so the catch block below cannot
                    // dispose it a second time.
                    overlappingResult.OverlapPolyline.Dispose();
                    overlappingResult.OverlapPolyline = null;
                    overlapStart = resultCurve.StartPoint;
                    overlapEnd = resultCurve.EndPoint;
                }

                // Final validation on the actual returned overlap (line/arc):
                // ensure centreline midpoint tangency and nearest distance <= maxDistanceFeet.
                if (!ValidateMedianTangentAndDistance(resultCurve, originalCurveA, originalCurveB, OverlapCoincidenceTolerance, 0.984807753012208))
                {
                    try { resultCurve?.Dispose(); } catch { }
                    overlapCurve = null;
                    overlappingResult.OverlapPolyline = null;
                    return null;
                }

                // Calculate actual overlap length using original geometry
                double actualOverlapLength = 0;
                try
                {
                    actualOverlapLength = resultCurve.GetDistanceAtParameter(resultCurve.EndParam) - resultCurve.GetDistanceAtParameter(resultCurve.StartParam);
                    if (actualOverlapLength == 0)
                    {
                        actualOverlapLength = overlapStart.DistanceTo(overlapEnd);
                    }
                }
                catch
                {
                    actualOverlapLength = overlapStart.DistanceTo(overlapEnd);
                }

                // Validate geometry type
                OverlapGeometryType geometryType = DetermineCurveGeometryType(originalCurveA, originalCurveB);

                // Create overlap result
                var result = new OverlapSegmentDto
                {
                    Start = new OverlapPointDistanceError
                    {
                        Point = Point3dWrapper.ToPoint3dWrapper(overlapStart),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    End = new OverlapPointDistanceError
                    {
                        Point = Point3dWrapper.ToPoint3dWrapper(overlapEnd),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    OverlapCurve = resultCurve,
                    OverlapLength = actualOverlapLength,
                    CurrentCurveHandleId = originalCurveA.ObjectId.Handle.ToString(),
                    TestingCurveHandleId = originalCurveB.ObjectId.Handle.ToString(),
                    OverlapType = overlappingResult.OverlapType,
                    GeometryType = geometryType
                };

                return result;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in polyline overlap check: {ex.Message}\n");
                if (overlapCurve != null)
                {
                    try { overlapCurve.Dispose(); } catch { }
                }
                if (overlappingResult?.OverlapPolyline != null)
                {
                    try { overlappingResult.OverlapPolyline.Dispose(); } catch { }
                }
                return null;
            }
        }

        private static OverlapSegmentDto TryDetectConcentricCircleOverlap(Curve curveA, Curve curveB)
        {
            Circle circleA = curveA as Circle;
            Circle circleB = curveB as Circle;
            if (circleA == null || circleB == null || circleA.Radius <= 0.0 || circleB.Radius <= 0.0)
                return null;

            try
            {
                Point3d center = circleA.Center;
                if (center.DistanceTo(circleB.Center) > OverlapCoincidenceTolerance ||
                    System.Math.Abs(circleA.Radius - circleB.Radius) > OverlapCoincidenceTolerance)
                {
                    return null;
                }

                // The centres and radii agree to within 0.001, so averaging the radii changes the
                // result by at most half that amount.
                double radius = (circleA.Radius + circleB.Radius) * 0.5;
                Circle overlapCurve = new Circle(circleA.Center, circleA.Normal, radius);
                // A full circle has no distinct ends, so Start and End both hold the circle's
                // start point.
                Point3d start = overlapCurve.StartPoint;
                return new OverlapSegmentDto
                {
                    Start = new OverlapPointDistanceError
                    {
                        Point = Point3dWrapper.ToPoint3dWrapper(start),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    End = new OverlapPointDistanceError
                    {
                        Point = Point3dWrapper.ToPoint3dWrapper(start),
                        Distance = 0.0,
                        ErrorType = OverlapErrorType.Overlap
                    },
                    OverlapCurve = overlapCurve,
                    OverlapLength = 2.0 * System.Math.PI * radius,
                    CurrentCurveHandleId = curveA.ObjectId.Handle.ToString(),
                    TestingCurveHandleId = curveB.ObjectId.Handle.ToString(),
                    OverlapType = OverlapErrorType.FullyEnclosed,
                    GeometryType = OverlapGeometryType.CircleToCircle
                };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
        }

        private static Arc TryCreateArcOverlap(Curve source, Point3d overlapStart, Point3d overlapEnd)
        {
            Arc arc = source as Arc;
            if (arc == null || arc.Radius <= 0.0) return null;

            try
            {
                // Projecting onto the unbounded circle (false) lets points slightly off the arc
                // still map to an angle.
                Point3d startOnArc = arc.GetClosestPointTo(overlapStart, false);
                Point3d endOnArc = arc.GetClosestPointTo(overlapEnd, false);
                double startParam = arc.GetParameterAtPoint(startOnArc);
                double endParam = arc.GetParameterAtPoint(endOnArc);
                double minParam = System.Math.Min(startParam, endParam);
                // Parameters are sorted, so the new arc always runs counter-clockwise from the
                // smaller angle. Its direction may differ from the source arc.
                double maxParam = System.Math.Max(startParam, endParam);
                if (maxParam - minParam <= 1e-12) return null;
                return new Arc(arc.Center, arc.Normal, arc.Radius, minParam, maxParam);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
            catch (System.ArgumentException) { return null; }
            catch (System.InvalidOperationException) { return null; }
        }

        // An overlap result must be reportable. If its length is under the validator's own minimum
        // reportable length (MinIssueLengthToFlag) or is NaN/Infinity, the candidate is discarded. NaN matters
        // because NaN > tolerance is always false, so a NaN length would otherwise slip past later length gates.
        private static OverlapSegmentDto KeepReportableOverlap(OverlapSegmentDto overlap)
        {
            if (overlap == null) return null;

            double minReportable = System.Math.Max(
                DocumentManager.GlobalEqualPointTolerance,
                DocumentManager.MinIssueLengthToFlag);

            // NaN fails every comparison. Testing for it explicitly keeps an invalid length from
            // passing as reportable.
            if (!double.IsNaN(overlap.OverlapLength) &&
                !double.IsInfinity(overlap.OverlapLength) &&
                overlap.OverlapLength > minReportable)
            {
                return overlap;
            }

            // Dispose the held curve and null it so a later owner does not double-dispose.
            try { overlap.OverlapCurve?.Dispose(); } catch { }
            // The DTO is nulled after disposal so that no later owner disposes the curve again.
            overlap.OverlapCurve = null;
            return null;
        }

        /// <summary>
        /// Get overlapping polyline between two polylines with enhanced validation
        /// </summary>
        private static OverlapDetectionResult GetOverlappingPolyline(Polyline pl1, Polyline pl2, double tolerance = 1e-6)
        {
            try
            {
                // Get overlap points with enhanced validation
                var overlapResult = GetIntersectionPoints(pl1, pl2, tolerance);
                
                // A geometrical-error result is passed on unchanged only when it carries a
                // polyline. An empty error result falls through to the collinear search.
                if (overlapResult.OverlapType == OverlapErrorType.GeomtricalError && 
                    overlapResult.OverlapPolyline != null)
                {
                    return overlapResult;
                }

                if (overlapResult.OverlapPolyline == null)
                {
                    // If enhanced method returned null, return the collinear overlap
                    return GetColinearOverlap(pl1, pl2);
                }

                return overlapResult;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in GetOverlappingPolyline: {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// Get intersection points between two polylines with improved accuracy for close parallel polylines
        /// </summary>
        private static OverlapDetectionResult GetIntersectionPoints(Polyline pl1, Polyline pl2, double tolerance)
        {
            List<Point2d> intersectionPoints = new List<Point2d>();
            
            try
            {
                // A tiny polyline against a much longer one is a geometrical error, not an overlap
                double length1 = pl1.Length;
                double length2 = pl2.Length;
                double minLength = System.Math.Min(length1, length2);
                double maxLength = System.Math.Max(length1, length2);
                
                // Example: with tolerance 0.01, a polyline shorter than 0.05 against one more than
                // 20 times longer is classed as an error with no curve.
                if (minLength < tolerance * 5 && maxLength > minLength * 20)
                {
                    return new OverlapDetectionResult(null, OverlapErrorType.GeomtricalError, OverlapGeometryType.Unknown);
                }

                // Flatten polylines for 2D intersection but work with original geometry
                using (Polyline flattenedPl1 = FlattenPolylineTo2D(pl1))
                using (Polyline flattenedPl2 = FlattenPolylineTo2D(pl2))
                {
                    if (flattenedPl1.NumberOfVertices < 2 || flattenedPl2.NumberOfVertices < 2)
                    {
                        return new OverlapDetectionResult(null, OverlapErrorType.GeomtricalError, OverlapGeometryType.Unknown);
                    }

                    // Find close endpoints for enhanced detection
                    var closeEndpoints = FindCloseEndpoints(flattenedPl1, flattenedPl2, 1.5);
                    
                    // PRIORITY 1: Check for perpendicular intersections at endpoints (T-junctions and corners)
                    if (closeEndpoints.Count == 0)
                    {
                        var shorterPoly = pl1.Length < pl2.Length ? pl1 : pl2;
                        var longerPoly = pl1.Length >= pl2.Length ? pl1 : pl2;
                        var perpPoints = new List<Point2d>();
                        
                        // Check both endpoints of the shorter polyline for perpendicular intersections
                        Point2d shortStart = new Point2d(shorterPoly.StartPoint.X, shorterPoly.StartPoint.Y);
                        Point2d shortEnd = new Point2d(shorterPoly.EndPoint.X, shorterPoly.EndPoint.Y);
                        
                        bool startHasPerpendicularIntersection = CheckPerpendicularIntersection(shortStart, shorterPoly, longerPoly, tolerance);
                        bool endHasPerpendicularIntersection = CheckPerpendicularIntersection(shortEnd, shorterPoly, longerPoly, tolerance);
                        
                        if (startHasPerpendicularIntersection) perpPoints.Add(shortStart);
                        if (endHasPerpendicularIntersection) perpPoints.Add(shortEnd);
                        
                        if (perpPoints.Count == 2)
                        {
                            Point3d firstPerpPoint = new Point3d(perpPoints[0].X, perpPoints[0].Y, 0);
                            Point3d secondPerpPoint = new Point3d(perpPoints[1].X, perpPoints[1].Y, 0);

                            // Validate both points using the original tolerance, not hardcoded values
                            bool isValid1 = shorterPoly.GetClosestPointTo(firstPerpPoint, false).DistanceTo(firstPerpPoint) <= tolerance;
                            bool isValid2 = longerPoly.GetClosestPointTo(firstPerpPoint, false).DistanceTo(firstPerpPoint) <= tolerance;
                            bool isValid3 = shorterPoly.GetClosestPointTo(secondPerpPoint, false).DistanceTo(secondPerpPoint) <= tolerance;
                            bool isValid4 = longerPoly.GetClosestPointTo(secondPerpPoint, false).DistanceTo(secondPerpPoint) <= tolerance;
                            
                            // Ensure we're not just getting the same point twice by checking midpoints
                            bool isValid5 = false;
                            try
                            {
                                var midPoint1 = shorterPoly.GetPointAtParameter(shorterPoly.StartParam + (shorterPoly.EndParam - shorterPoly.StartParam) * 0.5);
                                var midPoint2 = longerPoly.GetPointAtParameter(longerPoly.StartParam + (longerPoly.EndParam - longerPoly.StartParam) * 0.5);
                                bool isMidPoint1Valid = longerPoly.GetClosestPointTo(midPoint1, false).DistanceTo(midPoint1) <= tolerance;
                                bool isMidPoint2Valid = shorterPoly.GetClosestPointTo(midPoint2, false).DistanceTo(midPoint2) <= tolerance;
                                isValid5 = isMidPoint1Valid && isMidPoint2Valid;
                            }
                            catch (System.Exception ex)
                            {
                                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error validating midpoints: {ex.Message}");
                                isValid5 = false;
                            }
                            
                            if (isValid1 && isValid2 && isValid3 && isValid4 && isValid5)
                            {
                                foreach (var point in perpPoints)
                                {
                                    if (!intersectionPoints.Any(p => p.GetDistanceTo(point) <= DocumentManager.GlobalEqualPointTolerance))
                                    {
                                        intersectionPoints.Add(point);
                                    }
                                }
                            }
                        }
                        else if (perpPoints.Count == 1)
                        {
                            // Handle case with only one perpendicular intersection point
                            if (!intersectionPoints.Any(p => p.GetDistanceTo(perpPoints[0]) <= DocumentManager.GlobalEqualPointTolerance))
                            {
                                intersectionPoints.Add(perpPoints[0]);
                            }
                        }
                    }
                    
                    // PRIORITY 2: Check for traditional close endpoint matches
                    foreach (var endpointPair in closeEndpoints)
                    {
                        var endPoint1 = endpointPair.Item1;
                        var endPoint2 = endpointPair.Item2;
                        var sourcePoly = endpointPair.Item3;
                        var targetPoly = endpointPair.Item4;
                        
                        // Check perpendicular intersection for both endpoints
                        bool perpIntersect1 = CheckPerpendicularIntersection(endPoint1, 
                            sourcePoly, targetPoly, 0.1);
                        bool perpIntersect2 = CheckPerpendicularIntersection(endPoint2, 
                            targetPoly, sourcePoly, 0.1);
                        
                        if (perpIntersect1 && perpIntersect2)
                        {
                            if (!intersectionPoints.Any(p => p.GetDistanceTo(endPoint1) <= DocumentManager.GlobalEqualPointTolerance))
                            {
                                intersectionPoints.Add(endPoint1);
                            }
                            if (!intersectionPoints.Any(p => p.GetDistanceTo(endPoint2) <= DocumentManager.GlobalEqualPointTolerance))
                            {
                                intersectionPoints.Add(endPoint2);
                            }
                        }
                    }
                    
                    // Validate endpoint detections with original tolerance before adding them to intersection points
                    if (intersectionPoints.Count >= 2) 
                    {
                        // Check if there's actually large overlap/collinear segments between these endpoints
                        bool hasValidOverlap = ValidateOverlapWithParallelVector(intersectionPoints, flattenedPl1, flattenedPl2, tolerance);
                        if (!hasValidOverlap)
                        {
                            intersectionPoints.Clear();
                        }
                    }

                }

            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in plane-curve intersection: {ex.Message}");
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Stack trace: {ex.StackTrace}");
            }

            // Determine overlap type based on intersection analysis
            var overlapType = DetermineOverlapTypeFromIntersectionPoints(intersectionPoints, pl1, pl2, tolerance);

            // Create result polyline from straight chords (bulge 0) between the intersection points
            Polyline resultPolyline = null;
            try
            {
                if (intersectionPoints.Count >= 2)
                {
                    resultPolyline = new Polyline();
                    int vertexIndex = 0;
                    foreach (var point in intersectionPoints)
                    {
                        // Points are joined as straight chords in insertion order, not in order
                        // along the curve.
                        resultPolyline.AddVertexAt(vertexIndex++, point, 0.0, 0.0, 0.0);
                    }
                }

                return new OverlapDetectionResult(resultPolyline, overlapType, OverlapGeometryType.Unknown);
            }
            catch
            {
                if (resultPolyline != null)
                {
                    try { resultPolyline.Dispose(); } catch { }
                }
                throw; // Re-throw the original exception
            }
        }

        /// <summary>
        /// Determine overlap type based on intersection points analysis
        /// </summary>
        private static OverlapErrorType DetermineOverlapTypeFromIntersectionPoints(List<Point2d> intersectionPoints, 
            Polyline pl1, Polyline pl2, double tolerance)
        {
            try
            {
                // If no intersection points found, it's a geometrical error
                if (intersectionPoints.Count < 2)
                {
                    return OverlapErrorType.GeomtricalError;
                }

                // Calculate the length of intersection points
                double intersectionLength = 0.0;
                if (intersectionPoints.Count >= 2)
                {
                    // The first and last points are compared as a straight line, so any
                    // intermediate vertices are ignored in this measure.
                    intersectionLength = intersectionPoints[0].GetDistanceTo(intersectionPoints[intersectionPoints.Count - 1]);
                }

                // Get total lengths of both polylines
                double total_length1 = pl1.Length;
                double total_length2 = pl2.Length;
                double shortestLength = System.Math.Min(total_length1, total_length2);
                double longestLength = System.Math.Max(total_length1, total_length2);

                // Check if this is a geometrical error (very short overlap below tolerance)
                // If intersection length is much smaller than the shortest polyline, it's a geometrical error
                if (intersectionLength / shortestLength < 0.1 && intersectionLength < tolerance * 100)
                {
                    return OverlapErrorType.GeomtricalError;
                }

                // Check if intersection length matches the total length of the shortest polyline
                // If they're very close (within tolerance*10), it's fully enclosed
                if (System.Math.Abs(intersectionLength - shortestLength) <= tolerance * 10)
                {
                    return OverlapErrorType.FullyEnclosed;
                }

                // Check if any of the source polylines' start or end points are equal to overlap start/end points
                bool startPointsMatch = false;
                bool endPointsMatch = false;
                
                if (intersectionPoints.Count >= 2)
                {
                    Point2d overlapStart = intersectionPoints[0];
                    Point2d overlapEnd = intersectionPoints[intersectionPoints.Count - 1];
                    
                    // Check if overlap start point matches start points of source polylines
                    bool matches_s1 = overlapStart.GetDistanceTo(new Point2d(pl1.StartPoint.X, pl1.StartPoint.Y)) <= tolerance;
                    bool matches_s2 = overlapStart.GetDistanceTo(new Point2d(pl2.StartPoint.X, pl2.StartPoint.Y)) <= tolerance;
                    startPointsMatch = matches_s1 && matches_s2;
                    
                    // Check if overlap end point matches end points of source polylines
                    bool matches_e1 = overlapEnd.GetDistanceTo(new Point2d(pl1.EndPoint.X, pl1.EndPoint.Y)) <= tolerance;
                    bool matches_e2 = overlapEnd.GetDistanceTo(new Point2d(pl2.EndPoint.X, pl2.EndPoint.Y)) <= tolerance;
                    endPointsMatch = matches_e1 && matches_e2;
                }

                // If any start or end points of source polylines match overlap points, it's a geometrical error
                if (startPointsMatch || endPointsMatch)
                {
                    return OverlapErrorType.GeomtricalError;
                }
                

                // Otherwise, it's a partial overlap
                return OverlapErrorType.PartialOverlap;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error determining overlap type from intersection points: {ex.Message}");
                return OverlapErrorType.GeomtricalError; // Default to geometrical error on exception
            }
        }

        /// <summary>
        /// Validates overlap between near-parallel polylines using parallel vector and simple geometric checks
        /// </summary>
        private static bool ValidateOverlapWithParallelVector(List<Point2d> intersectionPoints, 
            Polyline poly1, Polyline poly2, double tolerance = 0.15)
        {
            try
            {
                if (intersectionPoints.Count < 2)
                    return false;

                // Take the first two intersection points as potential overlap wrapper
                Point2d start = intersectionPoints[0];
                Point2d end = intersectionPoints[1];

                // Check if points are too close together (defeats the purpose of overlap detection)
                if (start.GetDistanceTo(end) <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                // Create normalized vector from start to end of the potential overlap
                Vector2d overlapVector = new Vector2d(end.X - start.X, end.Y - start.Y);
                if (overlapVector.Length < DocumentManager.GlobalEqualPointTolerance)
                    return false;

                overlapVector = overlapVector.GetNormal();

                // Check if the overlap vector is close to parallel to either polyline
                bool isParallelToPoly1 = IsVectorParallelToPolyline(overlapVector, poly1, tolerance);
                bool isParallelToPoly2 = IsVectorParallelToPolyline(overlapVector, poly2, tolerance);

                // At least one polyline should be parallel to our overlap vector
                return isParallelToPoly1 || isParallelToPoly2;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in parallel vector validation: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Check if a given vector is parallel to any segment of a polyline within tolerance
        /// </summary>
        private static bool IsVectorParallelToPolyline(Vector2d vector, Polyline polyline, double tolerance)
        {
            try
            {
                // Check against each segment of the polyline
                for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
                {
                    Point2d segmentStart = polyline.GetPoint2dAt(i);
                    Point2d segmentEnd = polyline.GetPoint2dAt(i + 1);
                    
                    // Skip degenerate segments
                    Vector2d segmentVector = new Vector2d(segmentEnd.X - segmentStart.X, segmentEnd.Y - segmentStart.Y);
                    // Segments shorter than the tolerance are skipped so that noisy short chords
                    // cannot set the direction.
                    if (segmentVector.Length < tolerance)
                        continue;
                        
                    segmentVector = segmentVector.GetNormal();
                    
                    // Check if vectors are parallel (dot product close to 1 or -1)
                    double dotProduct = System.Math.Abs(vector.DotProduct(segmentVector));
                    
                    // Allow for parallel vectors with small directional differences
                    if (System.Math.Abs(dotProduct - 1.0) <= 0.15)
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error checking vector parallelism: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Validate overlap tangent directions and nearest-distance conditions using polylines
        /// </summary>
        private static bool ValidateMedianTangentAndDistanceUsingPolylines(Polyline overlap, Polyline polyA, Polyline polyB, 
            double maxDistanceFeet = 1.0, double parallelDotTolerance = 0.900)
        {
            try
            {
                if (overlap == null || polyA == null || polyB == null)
                    return false;

                // Calculate overlap length robustly
                double overlapLength = 0;
                double straightDist = 0;
                try
                {
                    overlapLength = overlap.Length;
                    straightDist = overlap.StartPoint.DistanceTo(overlap.EndPoint);
                }
                catch
                {
                    overlapLength = 0;
                    for (int i = 0; i < overlap.NumberOfVertices - 1; i++)
                    {
                        overlapLength += overlap.GetPoint3dAt(i).DistanceTo(overlap.GetPoint3dAt(i + 1));
                    }
                }

                if (overlapLength <= DocumentManager.GlobalEqualPointTolerance && straightDist <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                // Calculate median point at 50% along the overlap
                double param = overlapLength * 0.5;
                Point3d medianPoint = overlap.GetPointAtDist(param);
                Vector3d overlapTan = SafeGetTangentAtPoint(overlap, medianPoint);

                if (overlapTan.Length <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                overlapTan = overlapTan.GetNormal();

                // Check Polyline A
                var resA = GetClosestPointAndTangentOnPolyline(polyA, medianPoint);
                double distA = resA.Item2;
                Vector3d tanA = resA.Item3;

                if (distA > maxDistanceFeet || tanA.Length <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                double dotA = System.Math.Abs(overlapTan.DotProduct(tanA.GetNormal()));

                // Check Polyline B
                var resB = GetClosestPointAndTangentOnPolyline(polyB, medianPoint);
                double distB = resB.Item2;
                Vector3d tanB = resB.Item3;

                if (distB > maxDistanceFeet || tanB.Length <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                double dotB = System.Math.Abs(overlapTan.DotProduct(tanB.GetNormal()));

                // Both must at least pass the wide validation tolerance; the stricter
                // tangent gate is applied later on the final overlap curve.
                return dotA >= parallelDotTolerance && dotB >= parallelDotTolerance;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in ValidateMedianTangentAndDistanceUsingPolylines: {ex.Message}");
                return false;
            }
        }

        private static Vector3d SafeGetTangentAtPoint(Polyline pline, Point3d point)
        {
            try
            {
                Vector3d tan = pline.GetFirstDerivative(point);
                if (tan.Length > DocumentManager.GlobalEqualPointTolerance)
                    return tan;
            }
            catch { }

            // Fallback: calculate tangent from nearest segment
            int closestVertexIndex = 0;
            double minVertexDist = double.MaxValue;
            for (int i = 0; i < pline.NumberOfVertices; i++)
            {
                Point3d v = pline.GetPoint3dAt(i);
                double d = v.DistanceTo(point);
                if (d < minVertexDist)
                {
                    minVertexDist = d;
                    closestVertexIndex = i;
                }
            }

            int nextIdx = System.Math.Min(closestVertexIndex + 1, pline.NumberOfVertices - 1);
            int prevIdx = System.Math.Max(closestVertexIndex - 1, 0);
            
            Vector3d diff = pline.GetPoint3dAt(nextIdx) - pline.GetPoint3dAt(prevIdx);
            return new Vector3d(diff.X, diff.Y, diff.Z);
        }

        private static (Point3d, double, Vector3d) GetClosestPointAndTangentOnPolyline(Polyline pline, Point3d point)
        {
            Point3d closestPt = pline.GetPoint3dAt(0);
            double minDist = double.MaxValue;
            Vector3d tangent = new Vector3d(0, 0, 0);

            for (int i = 0; i < pline.NumberOfVertices - 1; i++)
            {
                Point3d p1 = pline.GetPoint3dAt(i);
                Point3d p2 = pline.GetPoint3dAt(i + 1);
                var seg = new LineSegment3d(p1, p2);
                var closest = seg.GetClosestPointTo(point);
                
                // A foot point that falls outside the segment snaps to the nearer endpoint, so
                // each distance is to the segment itself and not to its extension.
                Point3d pt = IsPointBetweenSegmentEndpoints(p1, p2, closest.Point) ? 
                             closest.Point : (point.DistanceTo(p1) < point.DistanceTo(p2) ? p1 : p2);
                
                double d = pt.DistanceTo(point);
                if (d < minDist)
                {
                    minDist = d;
                    closestPt = pt;
                    var d1 = p2 - p1;
                    tangent = new Vector3d(d1.X, d1.Y, d1.Z);
                }
            }

            return (closestPt, minDist, tangent);
        }

        private static bool IsPointBetweenSegmentEndpoints(Point3d start, Point3d end, Point3d point)
        {
            try
            {
                Vector3d segVec = end - start;
                double segLenSq = segVec.Length;
                if (segLenSq <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                Vector3d ptVec = point - start;
                // segLenSq holds the segment length, not its square, so dividing the dot product
                // by segLenSq squared gives the projection fraction: 0 at start, 1 at end.
                // Example: a segment of length 4 and a point 2 along it give 8 / 16 = 0.5.
                return ptVec.DotProduct(segVec) / (segLenSq * segLenSq) >= -DocumentManager.GlobalEqualPointTolerance &&
                       ptVec.DotProduct(segVec) / (segLenSq * segLenSq) <= 1.0 + DocumentManager.GlobalEqualPointTolerance;
            }
            catch { return false; }
        }
        
        /// <summary>
        /// Validate overlap tangent directions and nearest-distance conditions using Curves
        /// </summary>
        private static bool ValidateMedianTangentAndDistance(Curve overlap, Curve curveA, Curve curveB, 
            double maxDistanceFeet = 1.0, double parallelDotTolerance = 0.984807753012208)
        {
            if (overlap == null || curveA == null || curveB == null)
                return false;
            try
            {
                double startDistance = overlap.GetDistanceAtParameter(overlap.StartParam);
                double endDistance = overlap.GetDistanceAtParameter(overlap.EndParam);
                double overlapLength = System.Math.Abs(endDistance - startDistance);
                if (overlapLength <= DocumentManager.GlobalEqualPointTolerance) return false;

                // An offset is added to the smaller start distance. Overlap curves that do not
                // start at distance zero, such as an arc beginning partway round, are still
                // sampled at their true midpoint.
                double param = System.Math.Min(startDistance, endDistance) + overlapLength * 0.5;
                Point3d medianPoint = overlap.GetPointAtDist(param);
                var overlapTan = overlap.GetFirstDerivative(medianPoint);
                if (overlapTan.Length <= DocumentManager.GlobalEqualPointTolerance) return false;
                var overlapTanUnit = overlapTan.GetNormal();

                // Param-based closest point
                var closestAPoint = curveA.GetClosestPointTo(medianPoint, false);
                if (closestAPoint.DistanceTo(medianPoint) > maxDistanceFeet) return false;
                var tanA = curveA.GetFirstDerivative(closestAPoint);
                if (tanA.Length <= DocumentManager.GlobalEqualPointTolerance) return false;
                var dotA = System.Math.Abs(overlapTanUnit.DotProduct(tanA.GetNormal()));

                var closestBPoint = curveB.GetClosestPointTo(medianPoint, false);
                if (closestBPoint.DistanceTo(medianPoint) > maxDistanceFeet) return false;
                var tanB = curveB.GetFirstDerivative(closestBPoint);
                if (tanB.Length <= DocumentManager.GlobalEqualPointTolerance) return false;
                var dotB = System.Math.Abs(overlapTanUnit.DotProduct(tanB.GetNormal()));

                // Enforce stricter parallel tolerance for curves vs lines to avoid false positives
                bool isStrongA = dotA >= parallelDotTolerance;
                bool isStrongB = dotB >= parallelDotTolerance;
                return isStrongA && isStrongB;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in ValidateMedianTangentAndDistance: {ex.Message}");
                return false;
            }
        }

        private static Polyline FlattenPolylineTo2D(Polyline pline)
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            FlattenCalls++;
            var flattenedPolyline = new Polyline();
            
            for (int i = 0; i < pline.NumberOfVertices; i++)
            {
                Point3d point3d = pline.GetPoint3dAt(i);
                Point2d point2d = new Point2d(point3d.X, point3d.Y);
                
                // Get bulge from original polyline
                double bulge = pline.GetBulgeAt(i);
                
                flattenedPolyline.AddVertexAt(i, point2d, bulge, 0, 0);
            }
            
            // Preserve closed status
            flattenedPolyline.Closed = pline.Closed;
            FlattenTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            return flattenedPolyline;
        }

        private static List<System.Tuple<Point2d, Point2d, Polyline, Polyline>> FindCloseEndpoints(
            Polyline pl1, Polyline pl2, double threshold = 1.5)
        {
            var closeEndpoints = new List<System.Tuple<Point2d, Point2d, Polyline, Polyline>>();
            
            var endpoints1 = GetPolylineEndpoints(pl1);
            var endpoints2 = GetPolylineEndpoints(pl2);
            
            foreach (var ep1 in endpoints1)
            {
                foreach (var ep2 in endpoints2)
                {
                    // Every endpoint pairing is recorded, so two polylines sharing both ends
                    // produce up to four tuples.
                    if (ep1.GetDistanceTo(ep2) < threshold)
                    {
                        closeEndpoints.Add(new System.Tuple<Point2d, Point2d, Polyline, Polyline>(ep1, ep2, pl1, pl2));
                    }
                }
            }
            
            return closeEndpoints;
        }

        /// <summary>
        /// Get the endpoints of a polyline
        /// </summary>
        private static List<Point2d> GetPolylineEndpoints(Polyline pline)
        {
            var endpoints = new List<Point2d>();
            
            if (pline.NumberOfVertices > 0)
            {
                // Add start point
                endpoints.Add(pline.GetPoint2dAt(0));
                
                // Add end point if it's not the same as start (open polyline)
                if (!pline.Closed && pline.NumberOfVertices > 1)
                {
                    endpoints.Add(pline.GetPoint2dAt(pline.NumberOfVertices - 1));
                }
            }
            
            return endpoints;
        }

        /// <summary>
        /// Check if an endpoint creates a perpendicular intersection with another polyline
        /// </summary>
        private static bool CheckPerpendicularIntersection(Point2d endpoint, Polyline sourcePoly, 
            Polyline targetPoly, double threshold)
        {
            try
            {
                // Find which segment of the source polyline contains this endpoint
                var segmentIndex = FindSegmentContainingEndpoint(sourcePoly, endpoint);
                if (segmentIndex == -1) return false;

                // Get the tangent direction at the endpoint
                var tangent = GetTangentAtEndpoint(sourcePoly, endpoint, segmentIndex);
                
                // Create perpendicular line segment through the endpoint
                var perpDirection = new Vector2d(-tangent.Y, tangent.X);
                // The probe is a fixed 20-unit line, and ExtendBoth below lengthens it further.
                // The distance threshold is what actually limits a match.
                var perpStart = endpoint - perpDirection * 10.0; // Use fixed length for stability
                var perpEnd = endpoint + perpDirection * 10.0;
                
                bool hasIntersection = false;
                using (var perpLine = new Polyline())
                {
                    perpLine.AddVertexAt(0, perpStart, 0, 0, 0);
                    perpLine.AddVertexAt(1, perpEnd, 0, 0, 0);
                    
                    var tempIntersectionPoints = new Point3dCollection();
                    perpLine.IntersectWith(targetPoly, Intersect.ExtendBoth, tempIntersectionPoints, System.IntPtr.Zero, System.IntPtr.Zero);

                    foreach (Point3d intersection2d in tempIntersectionPoints)
                    {
                        var lin = new Point2d(intersection2d.X, intersection2d.Y);
                        double distance = endpoint.GetDistanceTo(lin);
                        if (distance <= threshold) // Use flexible threshold parameter
                        {
                            hasIntersection = true;
                            break; // Exit early on first valid intersection
                        }
                    }
                }
                return hasIntersection;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ERROR] Error in perpendicular intersection check: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Find which segment of a polyline contains the given endpoint
        /// </summary>
        private static int FindSegmentContainingEndpoint(Polyline pline, Point2d endpoint)
        {
            // Only exact vertex endpoints count. An interior point returns -1 and fails the
            // perpendicular test.
            double tolerance = 1e-6;
            
            // Check if endpoint is the start of the polyline (first segment)
            if (pline.GetPoint2dAt(0).GetDistanceTo(endpoint) <= tolerance)
            {
                return 0;
            }
            
            // Check if endpoint is the end of the polyline (last segment)
            if (!pline.Closed && pline.NumberOfVertices > 1)
            {
                if (pline.GetPoint2dAt(pline.NumberOfVertices - 1).GetDistanceTo(endpoint) <= tolerance)
                {
                    // A two-vertex polyline returns 0 for both ends. GetTangentAtEndpoint tells
                    // the two ends apart by position.
                    return pline.NumberOfVertices - 2; // Last segment index
                }
            }
            
            // Only endpoint-to-endpoint intersections are considered
            return -1;
        }
        
        /// <summary>
        /// Get the tangent direction at an endpoint
        /// </summary>
        private static Vector2d GetTangentAtEndpoint(Polyline pline, Point2d endpoint, int segmentIndex)
        {
            Point2d startPoint, endPoint;
            
            if (segmentIndex == 0 && pline.GetPoint2dAt(0).GetDistanceTo(endpoint) <= 1e-6)
            {
                // Endpoint is at the start of polyline - tangent goes from start to next vertex
                endPoint = pline.GetPoint2dAt(1);
                var tangent = new Vector2d(endPoint.X - endpoint.X, endPoint.Y - endpoint.Y);
                tangent = tangent.GetNormal();
                return tangent; // Direction from endpoint to next vertex
            }
            else
            {
                // Endpoint is at the end of polyline - tangent comes from previous vertex to end
                startPoint = pline.GetPoint2dAt(segmentIndex);
                var tangent = new Vector2d(endpoint.X - startPoint.X, endpoint.Y - startPoint.Y);
                tangent = tangent.GetNormal();
                return tangent; // Direction from previous vertex to endpoint
            }
        }

        private static OverlapDetectionResult GetColinearOverlap(Polyline pl1, Polyline pl2)
        {
            Polyline overlapPolyline = new Polyline();
            int vertexIndex = 0;
            bool hasLineOverlaps = false;
            bool hasArcOverlaps = false;

            // Tolerance floored at OverlapCoincidenceTolerance and at GlobalEqualPointTolerance so a tiny
            // endpoint round-trip through the unit formatting cannot defeat the strict coincidence comparison below.
            double tolerance = System.Math.Max(OverlapCoincidenceTolerance, DocumentManager.GlobalEqualPointTolerance);
            List<Curve> arcOverlaps = null;

            try
            {
                // Convert polylines to coordinate arrays
                Point2d[] coords1 = new Point2d[pl1.NumberOfVertices];
                for (int i = 0; i < pl1.NumberOfVertices; i++)
                {
                    coords1[i] = pl1.GetPoint2dAt(i);
                }

                Point2d[] coords2 = new Point2d[pl2.NumberOfVertices];
                for (int i = 0; i < pl2.NumberOfVertices; i++)
                {
                    coords2[i] = pl2.GetPoint2dAt(i);
                }

                // Process line segments
                for (int i = 0; i < coords1.Length - 1; i++)
                {
                    var p1 = coords1[i];
                    var p2 = coords1[i + 1];

                    double minX1 = System.Math.Min(p1.X, p2.X) - tolerance;
                    double maxX1 = System.Math.Max(p1.X, p2.X) + tolerance;
                    double minY1 = System.Math.Min(p1.Y, p2.Y) - tolerance;
                    double maxY1 = System.Math.Max(p1.Y, p2.Y) + tolerance;

                    for (int j = 0; j < coords2.Length - 1; j++)
                    {
                        var c1 = coords2[j];
                        var c2 = coords2[j + 1];

                        // Check bounding box
                        double minX2 = System.Math.Min(c1.X, c2.X);
                        double maxX2 = System.Math.Max(c1.X, c2.X);
                        double minY2 = System.Math.Min(c1.Y, c2.Y);
                        double maxY2 = System.Math.Max(c1.Y, c2.Y);

                        // Only segment A's box is padded by the tolerance, which is enough because
                        // one padded box is needed to catch a near-touch.
                        if (!(maxX2 < minX1 || minX2 > maxX1 || maxY2 < minY1 || minY2 > maxY1))
                        {
                            LineSegment2d segA = null;
                            LineSegment2d segB = null;
                            try
                            {
                                segA = new LineSegment2d(p1, p2);
                                segB = new LineSegment2d(c1, c2);
                                
                                if (AreColinear(segA, segB, tolerance))
                                {
                                    // First try enhanced endpoint matching detection
                                    var enhancedOverlap = GetLineSegmentOverlapWithEndpointAnalysis(segA, segB, tolerance);
                                    if (enhancedOverlap != null)
                                    {
                                        // Each collinear pair adds two disconnected vertices.
                                        // Between pairs, the polyline draws straight connector
                                        // chords, and these are added to its Length.
                                        overlapPolyline.AddVertexAt(vertexIndex++, enhancedOverlap.StartPoint, 0, 0, 0);
                                        overlapPolyline.AddVertexAt(vertexIndex++, enhancedOverlap.EndPoint, 0, 0, 0);
                                        hasLineOverlaps = true;
                                        try { enhancedOverlap.Dispose(); } catch { }
                                    }
                                }
                            }
                            finally
                            {
                                try { segA?.Dispose(); } catch { }
                                try { segB?.Dispose(); } catch { }
                            }
                        }
                    }
                }

                // Process arcs
                arcOverlaps = FindAllArcOverlaps(pl1, pl2, tolerance);
                foreach (var arcOverlap in arcOverlaps)
                {
                    if (arcOverlap is Polyline polyline)
                    {
                        // Add all vertices from the overlap polyline
                        for (int i = 0; i < polyline.NumberOfVertices; i++)
                        {
                            var startPoint = polyline.GetPoint2dAt(i);
                            var bulge = polyline.GetBulgeAt(i);
                            overlapPolyline.AddVertexAt(vertexIndex++, startPoint, bulge, 0, 0);
                            hasArcOverlaps = true;
                        }
                    }
                    else if (arcOverlap is Arc arc)
                    {
                        // Fallback for full arc overlap
                        var arcStart = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                        var arcEnd = new Point2d(arc.EndPoint.X, arc.EndPoint.Y);
                        double chordLength = arcStart.GetDistanceTo(arcEnd);
                        double arcRadius = arc.Radius;
                        // Bulge is tan(theta/4), which equals sagitta / (chord / 2). The sagitta
                        // is r minus the square root of (r^2 - c^2/4). Example: r = 5 and c = 8
                        // give a sagitta of 5 - 3 = 2, so the bulge is 2 * 2 / 8 = 0.5. The sign
                        // is always positive here, so the arc's direction is not carried into the
                        // bulge.
                        double bulge = (arcRadius - System.Math.Sqrt(arcRadius * arcRadius - chordLength * chordLength / 4)) * 2 / chordLength;

                        overlapPolyline.AddVertexAt(vertexIndex++, arcStart, bulge, 0, 0);
                        overlapPolyline.AddVertexAt(vertexIndex++, arcEnd, 0, 0, 0);
                        hasArcOverlaps = true;
                    }
                }

                // Validate the overlap
                if (vertexIndex > 1)
                {
                    // Check if overlap covers entire length of either polyline
                    double overlapLength = overlapPolyline.Length;
                    double minPolyLength = System.Math.Min(pl1.Length, pl2.Length);
                    
                    OverlapErrorType overlapType = OverlapErrorType.PartialOverlap;
                    // FullyEnclosed means the overlap length is within ten times the floored
                    // tolerance of the shorter source polyline.
                    if (System.Math.Abs(overlapLength - minPolyLength) <= tolerance * 10.0)
                    {
                        overlapType = OverlapErrorType.FullyEnclosed;
                    }

                    // Determine geometry type based on overlap content and source geometries
                    OverlapGeometryType geometryType = DeterminePolylineGeometryType(pl1, pl2, hasLineOverlaps, hasArcOverlaps);
                    
                                    // Transfer ownership to the returned result so callers can safely access it
                Polyline resultPoly = overlapPolyline;
                overlapPolyline = null; // prevent cleanup
                return new OverlapDetectionResult(resultPoly, overlapType, geometryType);
                }

                // No overlap found; dispose intermediate polyline if allocated
                if (overlapPolyline != null)
                {
                    try { overlapPolyline.Dispose(); } catch { }
                    overlapPolyline = null;
                }

                return null;
            }
            catch
            {
                if (overlapPolyline != null)
                {
                    try { overlapPolyline.Dispose(); } catch { }
                    overlapPolyline = null;
                }
                throw; // Re-throw to maintain original exception handling
            }
            finally
            {
                // Clean up arc overlaps that were created by GetArcOverlaps
                if (arcOverlaps != null)
                {
                    foreach (var arcCurve in arcOverlaps)
                    {
                        if (arcCurve != null)
                        {
                            try
                            {
                                arcCurve.Dispose();
                            }
                            catch
                            {
                                // Ignore disposal errors
                            }
                        }
                    }
                }
            }
        }

        private static OverlapGeometryType DeterminePolylineGeometryType(Polyline pl1, Polyline pl2, 
            bool hasLineOverlaps, bool hasArcOverlaps)
        {
            // For polylines, check if they contain arc segments to determine geometry type
            bool pl1HasArcs = HasArcSegments(pl1);
            bool pl2HasArcs = HasArcSegments(pl2);
            
            // These branches are exhaustive over two booleans. Mixed is never returned.
            bool pl1IsLine = !pl1HasArcs;
            bool pl2IsLine = !pl2HasArcs;
            
            if (pl1IsLine && pl2IsLine)
            {
                return OverlapGeometryType.LineToLine;
            }
            else if (pl1IsLine && pl2HasArcs)
            {
                return OverlapGeometryType.LineToArc;
            }
            else if (pl1HasArcs && pl2IsLine)
            {
                return OverlapGeometryType.LineToArc; // Same type, order doesn't matter
            }
            else if (pl1HasArcs && pl2HasArcs)
            {
                return OverlapGeometryType.ArcToArc;
            }
            else
            {
                return OverlapGeometryType.Mixed;
            }
        }

        private static bool HasArcSegments(Polyline pline)
        {
            for (int i = 0; i < pline.NumberOfVertices - 1; i++)
            {
                if (pline.GetBulgeAt(i) != 0) // Non-zero bulge indicates an arc segment
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determine geometry type based on original curve types
        /// </summary>
        public static OverlapGeometryType DetermineCurveGeometryType(Curve curve1, Curve curve2)
        {
            // Determine curve types
            var type1 = GetCurveType(curve1);
            var type2 = GetCurveType(curve2);
            
            // Normalize order (A first if possible)
            if (type1 > type2)
            {
                // Swap types to normalize order
                var temp = type1;
                type1 = type2;
                type2 = temp;
            }
            
            // Handle all combinations according to enum order
            // Line combinations
            if (type1 == CurveType.Line && type2 == CurveType.Line)
            {
                return OverlapGeometryType.LineToLine;
            }
            else if (type1 == CurveType.Line && type2 == CurveType.Arc)
            {
                return OverlapGeometryType.LineToArc;
            }
            else if (type1 == CurveType.Line && type2 == CurveType.Polyline)
            {
                return OverlapGeometryType.LineToPolyline;
            }
            else if (type1 == CurveType.Line && type2 == CurveType.Circle)
            {
                return OverlapGeometryType.LineToCircle;
            }
            
            // Arc combinations (after line combinations)
            else if (type1 == CurveType.Arc && type2 == CurveType.Arc)
            {
                return OverlapGeometryType.ArcToArc;
            }
            else if (type1 == CurveType.Arc && type2 == CurveType.Polyline)
            {
                return OverlapGeometryType.ArcToPolyline;
            }
            else if (type1 == CurveType.Arc && type2 == CurveType.Circle)
            {
                return OverlapGeometryType.ArcToCircle;
            }
            
            // Polyline combinations (after arc combinations)
            else if (type1 == CurveType.Polyline && type2 == CurveType.Polyline)
            {
                return OverlapGeometryType.PolylineToPolyline;
            }
            else if (type1 == CurveType.Polyline && type2 == CurveType.Circle)
            {
                return OverlapGeometryType.PolylineToCircle;
            }
            
            // Circle with Circle (after polyline combinations)
            else if (type1 == CurveType.Circle && type2 == CurveType.Circle)
            {
                return OverlapGeometryType.CircleToCircle;
            }
            
            // Fallback - should not happen with proper normalization
            else
            {
                return OverlapGeometryType.Mixed;
            }
        }
        
        private enum CurveType
        {
            Line = 1,
            Arc = 2,
            Polyline = 3,
            Circle = 4
        }
        
        private static CurveType GetCurveType(Curve curve)
        {
            if (curve is Line) return CurveType.Line;
            if (curve is Arc) return CurveType.Arc;
            if (curve is Polyline) return CurveType.Polyline;
            if (curve is Circle) return CurveType.Circle;
            
            // Default to Line for unknown types
            return CurveType.Line;
        }

        public class ArcSegment
        {
            public CircularArc2d Geometry { get; set; }
            public double StartParam { get; set; }
            public double EndParam { get; set; }
            public Polyline SourcePolyline { get; set; }
            public int SegmentIndex { get; set; }

            public ArcSegment(CircularArc2d geometry, Polyline pline, int index)
            {
                Geometry = geometry;
                SourcePolyline = pline;
                SegmentIndex = index;
                StartParam = pline.GetParameterAtPoint(pline.GetPoint3dAt(index));
                EndParam = pline.GetParameterAtPoint(pline.GetPoint3dAt(index + 1));
            }
        }

        public static List<Curve> FindAllArcOverlaps(Polyline pline1, Polyline pline2, double tolerance = 1e-4)
        {
            var results = new List<Curve>();
            var arcs1 = GetArcSegmentsFromPolyline(pline1);
            var arcs2 = GetArcSegmentsFromPolyline(pline2);

            foreach (var arc1 in arcs1)
            {
                foreach (var arc2 in arcs2)
                {
                    var overlaps = GetArcOverlaps(arc1.Geometry, arc2.Geometry, tolerance);
                    results.AddRange(overlaps);
                }
            }

            return results;
        }

        public static List<ArcSegment> GetArcSegmentsFromPolyline(Polyline pline)
        {
            var arcSegments = new List<ArcSegment>();
            for (int i = 0; i < pline.NumberOfVertices - 1; i++)
            {
                double bulge = pline.GetBulgeAt(i);
                if (bulge != 0)
                {
                    var start = pline.GetPoint2dAt(i);
                    var end = pline.GetPoint2dAt(i + 1);
                    // The bulge carries the direction: a negative one runs clockwise from vertex i to i+1.
                    var arc2d = new CircularArc2d(start, end, bulge, false);
                    arcSegments.Add(new ArcSegment(arc2d, pline, i));
                }
            }
            return arcSegments;
        }

        public static List<Curve> GetArcOverlaps(CircularArc2d arc1, CircularArc2d arc2, double tolerance)
        {
            var overlaps = new List<Curve>();

            // 1. Check if arcs are identical (within tolerance)
            if (ArcsAreIdentical(arc1, arc2, tolerance))
            {
                overlaps.Add(ConvertToDBArc(arc1)); // Return entire arc
                return overlaps;
            }

            // 2. Find intersection points between arcs
            Point2d[] intersections = arc1.IntersectWith(arc2);
            if (intersections == null || intersections.Length == 0)
            {
                // No intersections - check for segment overlaps by endpoint coincidence
                var segmentOverlaps = GetPartialArcOverlapsByEndpointCoincidence(arc1, arc2, tolerance);
                overlaps.AddRange(segmentOverlaps);
                return overlaps;
            }

            // 3. Process based on number of intersections
            if (intersections.Length == 1)
            {
                // A single touching point is not an overlap
                return overlaps;
            }
            else
            {
                // Multiple intersection points - process partial overlaps using endpoint coincidence logic
                var overlapSegments = GetPartialArcOverlapsByEndpointCoincidence(arc1, arc2, tolerance);
                overlaps.AddRange(overlapSegments);
            }

            return overlaps;
        }

        private static bool ArcsAreIdentical(CircularArc2d arc1, CircularArc2d arc2, double tolerance)
        {
            // Compare center, radius, direction and endpoints
            return (arc1.Center.GetDistanceTo(arc2.Center) < tolerance &&
                    System.Math.Abs(arc1.Radius - arc2.Radius) < tolerance &&
                    arc1.IsClockWise == arc2.IsClockWise &&
                    arc1.StartPoint.GetDistanceTo(arc2.StartPoint) < tolerance &&
                    arc1.EndPoint.GetDistanceTo(arc2.EndPoint) < tolerance);
        }

        private static List<Point2d> GetArcCriticalPoints(CircularArc2d arc, Point2d p1, Point2d p2)
        {
            var points = new List<Point2d> { arc.StartPoint, arc.EndPoint };

            // Add intersection only if it actually lies on this arc
            if (IsPointOnArc(arc, p1))
                points.Add(p1);

            if (IsPointOnArc(arc, p2))
                points.Add(p2);

            // Sort by angular position along arc
            points.Sort((a, b) =>
            {
                double angleA = GetAngleRelativeToArc(arc, a);
                double angleB = GetAngleRelativeToArc(arc, b);
                return angleA.CompareTo(angleB);
            });

            return points;
        }

        private static List<Tuple<Point2d, Point2d>> FindOverlappingSegments(CircularArc2d arc1, CircularArc2d arc2,
                                                               List<Point2d> arc1Points, List<Point2d> arc2Points,
                                                               double tolerance)
        {
            var segments = new List<Tuple<Point2d, Point2d>>();
            var allPoints = new List<Point2d>();
            allPoints.AddRange(arc1Points);
            allPoints.AddRange(arc2Points);
            allPoints = allPoints.Distinct(new PointComparer(tolerance)).ToList();

            // Sort points by angular position along arc1
            allPoints.Sort((a, b) =>
            {
                double angleA = GetAngleRelativeToArc(arc1, a);
                double angleB = GetAngleRelativeToArc(arc1, b);
                return angleA.CompareTo(angleB);
            });

            // Check all segments between critical points
            for (int i = 0; i < allPoints.Count - 1; i++)
            {
                var start = allPoints[i];
                var end = allPoints[i + 1];
                var midPoint = GetMidPointOnArc(arc1, start, end);

                if (IsPointOnArc(arc2, midPoint, tolerance))
                {
                    segments.Add(new Tuple<Point2d, Point2d>(start, end));
                }
            }

            return segments;
        }

        private static Point2d GetMidPointOnArc(CircularArc2d arc, Point2d start, Point2d end)
        {
            // Get angles of start and end points relative to center
            double startAngle = GetAngleRelativeToArc(arc, start);
            double endAngle = GetAngleRelativeToArc(arc, end);

            // Calculate mid angle
            double midAngle = (startAngle + endAngle) / 2;

            // Create mid point
            return arc.Center + new Vector2d(
                arc.Radius * System.Math.Cos(midAngle),
                arc.Radius * System.Math.Sin(midAngle));
        }

        private static bool IsPointOnArc(CircularArc2d arc, Point2d pt, double tolerance = 1e-4)
        {
            // First check if point is on the arc's circle
            double distanceToCenter = pt.GetDistanceTo(arc.Center);
            if (System.Math.Abs(distanceToCenter - arc.Radius) > tolerance)
                return false;

            // Then check if point is between start and end angles
            double ptAngle = GetAngleRelativeToArc(arc, pt);
            double startAngle = GetAngleRelativeToArc(arc, arc.StartPoint);
            double endAngle = GetAngleRelativeToArc(arc, arc.EndPoint);

            if (arc.IsClockWise)
            {
                // Angles are measured clockwise from the start and wrapped into [0, 2pi), so
                // arcs that cross the negative X axis are handled.
                return NormalizeAngle(startAngle - ptAngle) <= NormalizeAngle(startAngle - endAngle) + tolerance ||
                       NormalizeAngle(startAngle - ptAngle) >= 2 * System.Math.PI - tolerance;
            }
            else
            {
                return NormalizeAngle(ptAngle - startAngle) <= NormalizeAngle(endAngle - startAngle) + tolerance ||
                       NormalizeAngle(ptAngle - startAngle) >= 2 * System.Math.PI - tolerance;
            }
        }

        private static double GetAngleRelativeToArc(CircularArc2d arc, Point2d pt)
        {
            Vector2d toPt = pt - arc.Center;
            return System.Math.Atan2(toPt.Y, toPt.X);
        }

        private static double NormalizeAngle(double angle)
        {
            double wrapped = angle % (2 * System.Math.PI);
            return wrapped < 0 ? wrapped + 2 * System.Math.PI : wrapped;
        }

        /// <summary>
        /// Get partial arc overlaps based on endpoint coincidence and tangent collinearity
        /// </summary>
        private static List<Curve> GetPartialArcOverlapsByEndpointCoincidence(CircularArc2d arc1, CircularArc2d arc2, double tolerance)
        {
            var overlapSegments = new List<Curve>();
            var coincidingEndpoints = new List<Point2d>();

            // Check endpoints of arc1 against arc2 - only accept if arc2 passes through and tangents are parallel
            var arc1Endpoints = new Point2d[] { arc1.StartPoint, arc1.EndPoint };
            var arc2Endpoints = new Point2d[] { arc2.StartPoint, arc2.EndPoint };

            foreach (var endpoint1 in arc1Endpoints)
            {
                if (IsPointOnArc(arc2, endpoint1, tolerance) && AreTangentsParallel(arc1, arc2, endpoint1, tolerance))
                {
                    coincidingEndpoints.Add(endpoint1);
                }
            }

            // Check endpoints of arc2 against arc1 - only accept if arc1 passes through and tangents are parallel
            foreach (var endpoint2 in arc2Endpoints)
            {
                if (IsPointOnArc(arc1, endpoint2, tolerance) && AreTangentsParallel(arc2, arc1, endpoint2, tolerance))
                {
                    coincidingEndpoints.Add(endpoint2);
                }
            }

            // If we have exactly 2 coinciding endpoints, create the overlap segment
            if (coincidingEndpoints.Count == 2)
            {
                var point1 = coincidingEndpoints[0];
                var point2 = coincidingEndpoints[1];

                // Two coinciding endpoints can be the same shared point. The distance check stops
                // a zero-length overlap from being built.
                if (point1.GetDistanceTo(point2) > tolerance)
                {
                    // Determine which arc to use for determining direction based on which arc the points lie on
                    CircularArc2d referenceArc = null;
                    if (IsPointOnArc(arc1, point1, tolerance) && IsPointOnArc(arc1, point2, tolerance))
                    {
                        referenceArc = arc1;
                    }
                    else if (IsPointOnArc(arc2, point1, tolerance) && IsPointOnArc(arc2, point2, tolerance))
                    {
                        referenceArc = arc2;
                    }
                    else
                    {
                        // Fallback to arc1 if points don't lie on either arc perfectly
                        referenceArc = arc1;
                    }

                    // The points are taken in the reference arc's direction, so the bulge sign
                    // follows that direction whichever arc each point came from.
                    if (referenceArc.GetParameterOf(point1) > referenceArc.GetParameterOf(point2))
                    {
                        (point1, point2) = (point2, point1);
                    }

                    var overlapSegment = CreateArcSegmentCurve(point1, point2, referenceArc.Center, referenceArc.Radius, referenceArc.IsClockWise);
                    overlapSegments.Add(overlapSegment);
                }
            }
            // Handle tangent overlap: one coinciding endpoint with parallel tangents
            else if (coincidingEndpoints.Count == 1)
            {
                var coincidingPoint = coincidingEndpoints[0];
                var tangentOverlapSegment = GetOverlapFromSinglePoint(arc1, arc2, coincidingPoint, tolerance);
                
                if (tangentOverlapSegment != null)
                {
                    if (tangentOverlapSegment.Item1.GetDistanceTo(tangentOverlapSegment.Item2) > tolerance)
                    {
                        overlapSegments.Add(CreateArcSegmentCurve(tangentOverlapSegment.Item1, tangentOverlapSegment.Item2, arc1.Center, arc1.Radius, arc1.IsClockWise));
                    }
                }
            }

            return overlapSegments;
        }

        /// <summary>
        /// Analyze and handle tangent overlap scenarios with parallel tangents
        /// </summary>
        private static Tuple<Point2d, Point2d> AnalyzeTangentOverlap(CircularArc2d sourceArc, CircularArc2d targetArc, 
            Point2d coincidingPoint, double tolerance)
        {
            // Get tangent directions at the coinciding point
            var sourceTangent = GetTangentAtPoint(sourceArc, coincidingPoint);
            var targetTangent = GetTangentAtPoint(targetArc, coincidingPoint);
            
            // Check if tangents are parallel (within small tolerance for questionable arc tip)
            double dotProduct = sourceTangent.DotProduct(targetTangent);
            bool tangentsAreParallel = System.Math.Abs(dotProduct) > 0.9; // Allow for both parallel and anti-parallel
            
            if (tangentsAreParallel)
            {
                // Determine overlap direction based on tangent alignment
                bool sameDirection = dotProduct > 0;
                bool oppositeDirection = dotProduct < 0;
                
                if (sameDirection)
                {
                    return GetOverlapSegmentInDirection(sourceArc, targetArc, coincidingPoint, sourceTangent, tolerance);
                }
                else if (oppositeDirection)
                {
                    return GetOverlapSegmentInDirection(sourceArc, targetArc, coincidingPoint, -sourceTangent, tolerance);
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Get overlap segment by extending in specific direction
        /// </summary>
        private static Tuple<Point2d, Point2d> GetOverlapSegmentInDirection(CircularArc2d sourceArc, CircularArc2d targetArc,
            Point2d coincidingPoint, Vector2d direction, double tolerance)
        {
            double stepSize = tolerance * 2; // Use smaller steps for better precision
            // The walk is capped at one tenth of the larger radius and advances by twice the
            // tolerance each step. Example: tolerance 0.01 and radius 50 give at most 250 steps.
            double maxDistance = System.Math.Max(sourceArc.Radius, targetArc.Radius) * 0.1; // Limit search distance
            
            Point2d currentPoint = coincidingPoint;
            Point2d lastOverlapPoint = coincidingPoint;
            
            // Search outward from the coinciding point
            double currentDistance = 0.0;
            while (currentDistance < maxDistance)
            {
                Point2d nextPoint = GetPointAlongArcAtDistance(sourceArc, currentPoint, stepSize, direction);
                
                // The step helper returns its input when the new point leaves the arc, so equality
                // here means the walk can go no further.
                if (nextPoint == currentPoint) // No position
                    break;
                    
                // Check if this point is still on the target arc
                if (IsPointOnArc(targetArc, nextPoint, tolerance))
                {
                    lastOverlapPoint = nextPoint;
                    currentPoint = nextPoint;
                    currentDistance += stepSize;
                }
                else
                {
                    break; // Point is not on target arc anymore
                }
            }
            
            // Point2d equality is exact. Any successful step therefore yields a segment.
            return lastOverlapPoint != coincidingPoint ? 
                new Tuple<Point2d, Point2d>(coincidingPoint, lastOverlapPoint) : null;
        }
        
        /// <summary>
        /// Get tangent vector at a specific point on an arc
        /// </summary>
        private static Vector2d GetTangentAtPoint(CircularArc2d arc, Point2d point)
        {
            Vector2d toCenter = point - arc.Center;
            Vector2d tangent = new Vector2d(-toCenter.Y, toCenter.X); // Perpendicular to radius
            tangent = tangent.GetNormal();
            
            // Adjust direction based on arc direction
            if (arc.IsClockWise)
            {
                tangent = -tangent; // Flip direction for clockwise arcs
            }
            
            return tangent;
        }
        
        /// <summary>
        /// Get a point at a specific distance along an arc in a given direction
        /// </summary>
        private static Point2d GetPointAlongArcAtDistance(CircularArc2d arc, Point2d startPoint, double distance, Vector2d direction)
        {
            // Calculate angular distance based on arc radius
            double angularDistance = distance / arc.Radius;
            
            // Get current angle
            double currentAngle = GetAngleRelativeToArc(arc, startPoint);
            
            // Calculate new angle based on direction
            double newAngle;
            if (arc.IsClockWise)
            {
                newAngle = currentAngle - angularDistance;
            }
            else
            {
                newAngle = currentAngle + angularDistance;
            }
            
            // Calculate new point
            Point2d newPoint = arc.Center + new Vector2d(
                arc.Radius * System.Math.Cos(newAngle),
                arc.Radius * System.Math.Sin(newAngle));
            
            // Validate the new point is actually on the arc
            if (IsPointOnArc(arc, newPoint, distance * 0.1))
            {
                return newPoint;
            }
            
            return startPoint; // Return start point if something goes wrong
        }

        /// <summary>
        /// Enhanced line segment overlap detection with endpoint analysis
        /// </summary>
        private static LinearEntity2d GetLineSegmentOverlapWithEndpointAnalysis(LineSegment2d seg1, LineSegment2d seg2, double tolerance)
        {
            // First try the standard overlap method
            var standardOverlap = seg1.Overlap(seg2, new Tolerance(tolerance, tolerance));
            // The library overlap is tried first. The stepped walk only runs when it finds
            // nothing.
            if (standardOverlap != null)
            {
                return standardOverlap;
            }
            
            // Enhanced detection: check for endpoint coincidence with tangent matching
            return GetLineSegmentOverlapByEndpointCoincidence(seg1, seg2, tolerance);
        }

        /// <summary>
        /// Get line segment overlap based on endpoint coincidence and tangent collinearity
        /// </summary>
        private static LineSegment2d GetLineSegmentOverlapByEndpointCoincidence(LineSegment2d seg1, LineSegment2d seg2, double tolerance)
        {
            var coincidingEndpoints = new List<Point2d>();

            // Check if any endpoints coincide within tolerance
            var seg1Endpoints = new Point2d[] { seg1.StartPoint, seg1.EndPoint };
            var seg2Endpoints = new Point2d[] { seg2.StartPoint, seg2.EndPoint };

            // Check endpoints of seg1 against seg2
            foreach (var endpoint1 in seg1Endpoints)
            {
                if (IsPointOnLineSegment(seg2, endpoint1, tolerance) && 
                    AreLineTangentsParallel(seg1, seg2, endpoint1, tolerance))
                {
                    coincidingEndpoints.Add(endpoint1);
                }
            }

            // Check endpoints of seg2 against seg1
            foreach (var endpoint2 in seg2Endpoints)
            {
                if (IsPointOnLineSegment(seg1, endpoint2, tolerance) && 
                    AreLineTangentsParallel(seg2, seg1, endpoint2, tolerance))
                {
                    coincidingEndpoints.Add(endpoint2);
                }
            }

            // If we have exactly 2 coinciding endpoints, create overlap segment
            if (coincidingEndpoints.Count == 2)
            {
                var point1 = coincidingEndpoints[0];
                var point2 = coincidingEndpoints[1];
                
                if (point1.GetDistanceTo(point2) > tolerance)
                {
                    return new LineSegment2d(point1, point2);
                }
            }
            // Handle tangent overlap: one coinciding endpoint with parallel tangents
            else if (coincidingEndpoints.Count == 1)
            {
                var coincidingPoint = coincidingEndpoints[0];
                var tangentOverlapSegment = GetLineOverlapFromSinglePoint(seg1, seg2, coincidingPoint, tolerance);
                
                if (tangentOverlapSegment != null)
                {
                    if (tangentOverlapSegment.Item1.GetDistanceTo(tangentOverlapSegment.Item2) > tolerance)
                    {
                        return new LineSegment2d(tangentOverlapSegment.Item1, tangentOverlapSegment.Item2);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Check if a point lies on a line segment
        /// </summary>
        private static bool IsPointOnLineSegment(LineSegment2d segment, Point2d point, double tolerance)
        {
            // Use the segment's distance method
            if (segment.GetDistanceTo(point) > tolerance)
                return false;
                
            // Check if point is within segment bounds
            var segVector = segment.EndPoint - segment.StartPoint;
            var ptVector = point - segment.StartPoint;
            
            double segLengthSq = segVector.LengthSqrd;
            if (segLengthSq == 0)
                return false; // Degenerate segment
                
            double dotProduct = ptVector.DotProduct(segVector);
            double t = dotProduct / segLengthSq;
            
            // t is a fraction of the segment length, but the tolerance is in drawing units. The
            // slack is therefore relative to the length.
            return t >= -tolerance && t <= 1.0 + tolerance;
        }

        /// <summary>
        /// Check if tangents are parallel for line segments at a given point
        /// </summary>
        private static bool AreLineTangentsParallel(LineSegment2d seg1, LineSegment2d seg2, Point2d point, double tolerance)
        {
            var tan1 = GetLineTangent(seg1);
            var tan2 = GetLineTangent(seg2);
            
            double dotProduct = tan1.DotProduct(tan2);
            // |cos| above 0.9 accepts within about 25.8 degrees, in either direction.
            return System.Math.Abs(dotProduct) > 0.9; // Allow for both parallel and anti-parallel
        }

        /// <summary>
        /// Get tangent direction for a line segment
        /// </summary>
        private static Vector2d GetLineTangent(LineSegment2d segment)
        {
            return (segment.EndPoint - segment.StartPoint).GetNormal();
        }

        /// <summary>
        /// Get line overlap from single coinciding point with parallel tangents
        /// </summary>
        private static Tuple<Point2d, Point2d> GetLineOverlapFromSinglePoint(LineSegment2d seg1, LineSegment2d seg2, 
            Point2d coincidingPoint, double tolerance)
        {
            // Get tangent directions at the coinciding point
            var tan1 = GetLineTangent(seg1);
            var tan2 = GetLineTangent(seg2);
            
            // Check if tangents are parallel
            double dotProduct = tan1.DotProduct(tan2);
            if (dotProduct > 0.9) // Same direction
            {
                return GetLineOverlapSegmentInDirection(seg1, seg2, coincidingPoint, tan1, tolerance);
            }
            else if (dotProduct < -0.9) // Opposite direction
            {
                return GetLineOverlapSegmentInDirection(seg1, seg2, coincidingPoint, -tan1, tolerance);
            }
            
            return null;
        }

        /// <summary>
        /// Get line overlap segment by extending in specific direction
        /// </summary>
        private static Tuple<Point2d, Point2d> GetLineOverlapSegmentInDirection(LineSegment2d seg1, LineSegment2d seg2,
            Point2d coincidingPoint, Vector2d direction, double tolerance)
        {
            double stepSize = tolerance * 2; // Use smaller steps for better precision
            // The walk covers at most one tenth of the longer segment, so a long single-point
            // overlap is reported only partly.
            double maxDistance = System.Math.Max(seg1.Length, seg2.Length) * 0.1; // Limit search distance
            
            Point2d currentPoint = coincidingPoint;
            Point2d lastOverlapPoint = coincidingPoint;
            
            // Search outward from the coinciding point
            double currentDistance = 0.0;
            while (currentDistance < maxDistance)
            {
                Point2d nextPoint = currentPoint + direction * stepSize;
                
                // Check if this point is still on the target line segment
                if (IsPointOnLineSegment(seg2, nextPoint, tolerance))
                {
                    lastOverlapPoint = nextPoint;
                    currentPoint = nextPoint;
                    currentDistance += stepSize;
                }
                else
                {
                    break; // Point is not on target segment anymore
                }
            }
            
            return lastOverlapPoint != coincidingPoint ? 
                new Tuple<Point2d, Point2d>(coincidingPoint, lastOverlapPoint) : null;
        }

        /// <summary>
        /// Check if tangents are parallel for arcs at a given point
        /// </summary>
        private static bool AreTangentsParallel(CircularArc2d arc1, CircularArc2d arc2, Point2d point, double tolerance)
        {
            var tan1 = GetTangentAtPoint(arc1, point);
            var tan2 = GetTangentAtPoint(arc2, point);
            
            double dotProduct = tan1.DotProduct(tan2);
            return System.Math.Abs(dotProduct) > 0.9; // Allow for both parallel and anti-parallel
        }

        /// <summary>
        /// Get overlap from a single coinciding point with parallel tangents
        /// </summary>
        private static Tuple<Point2d, Point2d> GetOverlapFromSinglePoint(CircularArc2d arc1, CircularArc2d arc2, 
            Point2d coincidingPoint, double tolerance)
        {
            // Get tangent directions at the coinciding point
            var tan1 = GetTangentAtPoint(arc1, coincidingPoint);
            var tan2 = GetTangentAtPoint(arc2, coincidingPoint);
            
            // Check if tangents are parallel
            double dotProduct = tan1.DotProduct(tan2);
            if (dotProduct > 0.9) // Same direction
            {
                return GetOverlapSegmentInDirection(arc1, arc2, coincidingPoint, tan1, tolerance);
            }
            else if (dotProduct < -0.9) // Opposite direction
            {
                return GetOverlapSegmentInDirection(arc1, arc2, coincidingPoint, -tan1, tolerance);
            }
            
            return null;
        }

        private static Curve CreateArcSegmentCurve(Point2d start, Point2d end, Point2d center, double radius, bool isClockwise)
        {
            // Calculate chord length
            double chordLength = start.GetDistanceTo(end);
            
            // Calculate bulge using the correct formula
            double bulge = (isClockwise ? System.Math.Sqrt(radius * radius - chordLength * chordLength / 4) - radius :
                radius - System.Math.Sqrt(radius * radius - chordLength * chordLength / 4)) * 2 / chordLength;

            Polyline pline = new Polyline();
            pline.AddVertexAt(0, start, bulge, 0, 0);
            pline.AddVertexAt(1, end, 0, 0, 0);
            return pline;
        }

        private static Arc ConvertToDBArc(CircularArc2d arc2d)
        {
            Vector3d normal = Vector3d.ZAxis;
            
            double startAngle = System.Math.Atan2(
                arc2d.StartPoint.Y - arc2d.Center.Y,
                arc2d.StartPoint.X - arc2d.Center.X);

            double endAngle = System.Math.Atan2(
                arc2d.EndPoint.Y - arc2d.Center.Y,
                arc2d.EndPoint.X - arc2d.Center.X);
            

            if (arc2d.IsClockWise)
            {
                // A clockwise arc is given an end angle below its start angle. The Arc constructor
                // still sweeps counter-clockwise from start to end.
                if (endAngle > startAngle)
                {
                    endAngle -= 2 * System.Math.PI;
                }
            }

            return new Arc(
                new Point3d(arc2d.Center.X, arc2d.Center.Y, 0),
                normal,
                arc2d.Radius,
                startAngle,
                endAngle
            );
        }

        // Class to compare points with tolerance
        private class PointComparer : IEqualityComparer<Point2d>
        {
            private double _tolerance;

            public PointComparer(double tolerance)
            {
                _tolerance = tolerance;
            }

            public bool Equals(Point2d a, Point2d b)
            {
                return a.GetDistanceTo(b) < _tolerance;
            }

            public int GetHashCode(Point2d obj)
            {
                // A constant hash code forces Distinct to compare every pair through Equals, which
                // is O(n^2). That is the only way tolerance-based equality can work, because it is
                // not transitive and cannot be hashed consistently.
                return 0; // Force using Equals
            }
        }

        private static bool AreColinear(LineSegment2d s1, LineSegment2d s2, double tol)
        {
            Vector2d d1 = s1.EndPoint - s1.StartPoint;
            Vector2d d2 = s2.EndPoint - s2.StartPoint;

            d1 = d1.GetNormal();
            d2 = d2.GetNormal();

            // Check if vectors are parallel or anti-parallel
            // Use a loose threshold (|cos| >= 0.9) to account for discretization inaccuracies,
            // since arc tangents are approximated by nearby line segments
            return System.Math.Abs(d1.DotProduct(d2)) >= 0.9;
        }

        private static LineSegment2d GetOverlapSegment(LineSegment2d s1, LineSegment2d s2)
        {
            // Calculate the overlap between two colinear line segments
            // First, find the parametric representation of each segment
            double minX1 = System.Math.Min(s1.StartPoint.X, s1.EndPoint.X);
            double maxX1 = System.Math.Max(s1.StartPoint.X, s1.EndPoint.X);
            double minX2 = System.Math.Min(s2.StartPoint.X, s2.EndPoint.X);
            double maxX2 = System.Math.Max(s2.StartPoint.X, s2.EndPoint.X);

            // Find the overlap range in X
            double overlapMinX = System.Math.Max(minX1, minX2);
            double overlapMaxX = System.Math.Min(maxX1, maxX2);

            if (overlapMinX >= overlapMaxX)
            {
                return null; // No overlap
            }

            // Calculate Y values for the overlap range in each segment
            // For segment 1: find Y values at the overlap X range
            double segment1StartY = s1.StartPoint.Y;
            double segment1EndY = s1.EndPoint.Y;
            double segment1StartX = s1.StartPoint.X;
            double segment1EndX = s1.EndPoint.X;

            // Parametric values: t = (x - x1) / (x2 - x1)
            // At overlap points, calculate t values for each segment
            double t1_1, t1_2; // parameter values for segment 1 at overlap points

            // Handle potential division by zero (near-vertical segment)
            if (System.Math.Abs(segment1EndX - segment1StartX) < 1e-10)
            {
                // Use the overlap X range at the start Y of segment 1
                Point2d start1 = new Point2d(overlapMinX, segment1StartY);
                Point2d end1 = new Point2d(overlapMaxX, segment1StartY);
                return new LineSegment2d(start1, end1);
            }

            t1_1 = (overlapMinX - segment1StartX) / (segment1EndX - segment1StartX);
            t1_2 = (overlapMaxX - segment1StartX) / (segment1EndX - segment1StartX);

            // Get Y values at overlap endpoints
            double overlapMinYInSegment1 = segment1StartY + t1_1 * (segment1EndY - segment1StartY);
            double overlapMaxYInSegment1 = segment1StartY + t1_2 * (segment1EndY - segment1StartY);

            // Create the overlap segment using X range from intersection and Y values from segment 1
            Point2d overlapStart = new Point2d(overlapMinX, overlapMinYInSegment1);
            Point2d overlapEnd = new Point2d(overlapMaxX, overlapMaxYInSegment1);

            return new LineSegment2d(overlapStart, overlapEnd);
        }

        private static OverlapErrorType DetermineOverlapType(Curve curveAa, Curve curveBb, 
            Point3d overlapStart, Point3d overlapEnd, double tol)
        {
            try
            {
                // Check if overlap covers entire length of either curve
                double total_len1 = curveAa.GetDistanceAtParameter(curveAa.EndParam) - curveAa.GetDistanceAtParameter(curveAa.StartParam);
                double total_len2 = curveBb.GetDistanceAtParameter(curveBb.EndParam) - curveBb.GetDistanceAtParameter(curveBb.StartParam);
                
                double overlapLength = overlapStart.DistanceTo(overlapEnd);
                double shortestLength = System.Math.Min(total_len1, total_len2);
                double longestLength = System.Math.Max(total_len1, total_len2);
                
                // Check if overlap is fully enclosed (covers entire length of one curve)
                if (System.Math.Abs(overlapLength - shortestLength) <= tol * 10)
                {
                    return OverlapErrorType.FullyEnclosed;
                }

                // Check if the source curves' start or end points are equal to overlap start/end points
                bool match_a_a = curveAa.StartPoint.DistanceTo(overlapStart) <= tol || 
                                 curveAa.StartPoint.DistanceTo(overlapEnd) <= tol;
                bool match_a_s = curveAa.EndPoint.DistanceTo(overlapStart) <= tol || 
                                 curveAa.EndPoint.DistanceTo(overlapEnd) <= tol;
                bool match_b_a = curveBb.StartPoint.DistanceTo(overlapStart) <= tol || 
                                 curveBb.StartPoint.DistanceTo(overlapEnd) <= tol;
                bool match_b_s = curveBb.EndPoint.DistanceTo(overlapStart) <= tol || 
                                 curveBb.EndPoint.DistanceTo(overlapEnd) <= tol;
                
                if (match_a_a && match_a_s || match_b_a && match_b_s)
                {
                    return OverlapErrorType.FullyEnclosed;
                }

                // Check if overlap is very small (indicating a geometry error)
                if (overlapLength / System.Math.Min(total_len1, total_len2) < 0.1 && overlapLength < tol * 100)
                {
                    return OverlapErrorType.GeomtricalError;
                }

                // Check if any of the source curves' start or end points are equal to overlap start point
                bool startPointMatch = match_a_a && match_b_a;

                // Check if any of the source curves' start or end points are equal to overlap end point
                bool endPointMatch = match_a_s && match_b_s;

                if (startPointMatch && endPointMatch || startPointMatch || endPointMatch)
                {
                    return OverlapErrorType.GeomtricalError; // Any overlap start or end point match indicates geometry error
                }

                // Otherwise, it's a partial overlap
                return OverlapErrorType.PartialOverlap;
            }
            catch
            {
                return OverlapErrorType.GeomtricalError;
            }
        }
        
        private static bool EndpointsAbut(Polyline polyA, Polyline polyB, double tolerance)
        {
            if (polyA == null || polyB == null) return false;
            
            try
            {
                Point3d startA = polyA.StartPoint;
                Point3d endA = polyA.EndPoint;
                Point3d startB = polyB.StartPoint;
                Point3d endB = polyB.EndPoint;
                
                // Check if any endpoint of polyA is close to any endpoint of polyB
                return startA.DistanceTo(startB) <= tolerance ||
                       startA.DistanceTo(endB) <= tolerance ||
                       endA.DistanceTo(startB) <= tolerance ||
                       endA.DistanceTo(endB) <= tolerance;
            }
            catch
            {
                return false;
            }
        }
        
        private static bool SharesBothEndpoints(Polyline polyA, Polyline polyB, double tolerance)
        {
            try
            {
                Point3d startA = polyA.StartPoint;
                Point3d endA = polyA.EndPoint;
                Point3d startB = polyB.StartPoint;
                Point3d endB = polyB.EndPoint;
                return (startA.DistanceTo(startB) <= tolerance && endA.DistanceTo(endB) <= tolerance) ||
                       (startA.DistanceTo(endB) <= tolerance && endA.DistanceTo(startB) <= tolerance);
            }
            catch
            {
                return false;
            }
        }

        // Public method for utility function
        public static bool TryJoinPolylines(Polyline polyA, Polyline polyB, double tolerance)
        {
            try
            {
                // Clone polylines to avoid modifying originals
                var clonedPolyA = polyA.Clone() as Polyline;
                var clonedPolyB = polyB.Clone() as Polyline;
                
                if (clonedPolyA != null && clonedPolyB != null)
                {
                    try
                    {
                        return Joiner.TryJoinCurves(clonedPolyA, clonedPolyB, tolerance);
                    }
                    finally
                    {
                        clonedPolyA.Dispose();
                        clonedPolyB.Dispose();
                    }
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in polyline join check: {ex.Message}\n");
            }
            return false;
        }

        public static bool TryJoinCurves(Curve curveA, Curve curveB, double tolerance)
        {
            Polyline polyA = null;
            Polyline polyB = null;
            try
            {
                polyA = Converter.ConvertToPolyline(curveA);
                polyB = Converter.ConvertToPolyline(curveB);
                if (polyA == null || polyB == null) return false;
                
                return TryJoinPolylines(polyA, polyB, tolerance);
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in curve join check: {ex.Message}\n");
                return false;
            }
            finally
            {
                polyA?.Dispose();
                polyB?.Dispose();
            }
        }
        
        /// <summary>
        /// Checks if a NodeWrapper's position is inside an overlap segment
        /// </summary>
        /// <param name="node">NodeWrapper to check</param>
        /// <param name="overlapSegment">OverlapSegmentDto to check against</param>
        /// <param name="tolerance">Tolerance for position comparison</param>
        /// <returns>True if node is inside the overlap segment</returns>
        public static bool IsNodeInsideOverlap(NodeWrapper node, OverlapSegmentDto overlapSegment, double tolerance = 1e-6)
        {
            if (node == null || overlapSegment == null || overlapSegment.OverlapCurve == null)
                return false;
                
            try
            {
                // Get the node's original position
                Point3d nodePoint = node.OriginalPosition.GetAutocadPoint3d();

                // Primary check: Use overlap polyline only
                double curveTolerance = overlapSegment.OverlapType == OverlapErrorType.GeomtricalError
                    ? System.Math.Max(tolerance * 100, 2.0)
                    : System.Math.Max(tolerance * 10, 1.0);

                var param = Checker.IsPointOnCurve(overlapSegment.OverlapCurve, nodePoint, false, curveTolerance);
                if (param.HasValue)
                    return true;

                // Secondary check: Use overlap polyline's closest point
                Point3d closestPoint = overlapSegment.OverlapCurve.GetClosestPointTo(nodePoint, false);
                if (nodePoint.DistanceTo(closestPoint) <= curveTolerance)
                    return true;

                // Tertiary check: Check if node is within any of the polyline segments
                if (overlapSegment.OverlapCurve is Polyline overlapPolyline)
                {
                    for (int i = 0; i < overlapPolyline.NumberOfVertices - 1; i++)
                    {
                        try
                        {
                            LineSegment2d segment = overlapPolyline.GetLineSegment2dAt(i);
                            Point2d nodePoint2d = new Point2d(nodePoint.X, nodePoint.Y);
                            
                            // Check if point is on this segment
                            if (segment.GetDistanceTo(nodePoint2d) <= curveTolerance)
                            {
                                return true;
                            }
                        }
                        catch (System.Exception)
                        {
                            // Skip this segment if there's an issue
                            continue;
                        }
                    }
                }
                
                // Quaternary check: Use start and end points as fallback
                if (IsNodeBetweenOverlapPoints(nodePoint, overlapSegment, curveTolerance))
                {
                    return true;
                }
                
                return false;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError checking if node is inside overlap: {ex.Message}\n");
                return false;
            }
        }
        
        /// <summary>
        /// Checks if a node is between the overlap segment's start and end points
        /// </summary>
        private static bool IsNodeBetweenOverlapPoints(Point3d nodePoint, OverlapSegmentDto overlapSegment, double tolerance)
        {
            try
            {
                if (overlapSegment.Start?.Point == null || overlapSegment.End?.Point == null)
                    return false;
                    
                Point3d startPoint = overlapSegment.Start.Point.GetAutocadPoint3d();
                Point3d endPoint = overlapSegment.End.Point.GetAutocadPoint3d();
                
                // Check if node is collinear with start and end points using robust math
                Vector3d segmentVector = endPoint - startPoint;
                Vector3d nodeVector = nodePoint - startPoint;
                
                // Calculate if node is on the line segment
                double segmentLength = segmentVector.Length;
                // A degenerate start-to-end segment falls back to a point-distance test, so the
                // projection below never divides by zero.
                if (segmentLength <= tolerance)
                {
                    // Degenerate segment, just check distance to start point
                    return startPoint.DistanceTo(nodePoint) <= tolerance;
                }
                
                // Project node onto segment
                double projection = nodeVector.DotProduct(segmentVector) / (segmentLength * segmentLength);
                
                // Check if projection is within segment bounds [0, 1]
                if (projection >= -tolerance && projection <= 1.0 + tolerance)
                {
                    // Calculate distance from node to the projected point on the segment
                    Point3d projectedPoint = startPoint + (segmentVector * projection);
                    double distanceToSegment = nodePoint.DistanceTo(projectedPoint);
                    
                    return distanceToSegment <= tolerance;
                }
                
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Checks if a node is inside any overlap segment of an edge
        /// </summary>
        /// <param name="node">NodeWrapper to check</param>
        /// <param name="edge">EdgeWrapperBase containing overlap segments</param>
        /// <param name="tolerance">Tolerance for position comparison</param>
        /// <returns>True if node is inside any overlap segment</returns>
        public static bool IsNodeInsideAnyOverlap(NodeWrapper node, EdgeWrapperBase edge, double tolerance = 1e-6)
        {
            if (node == null || edge == null || edge.OverlappingSegments == null)
                return false;
                
            foreach (var overlapSegment in edge.OverlappingSegments)
            {
                if (IsNodeInsideOverlap(node, overlapSegment, tolerance))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Clears overlap-derived IsOverlapping / IsMissed flags on all wrapper nodes in the list.
        /// </summary>
        public static int ClearOverlapFlagsOnNodes(List<EdgeWrapperBase> edgeWrappers)
        {
            int cleared = 0;
            if (edgeWrappers == null) return cleared;

            // Dedupe: junction nodes like StartNode can be the same NodeWrapper instance
            // referenced by multiple EdgeWrapper objects, so each instance is cleared only once.
            var seenNodes = new HashSet<NodeWrapper>();

            void ClearNode(NodeWrapper node)
            {
                if (node == null) return;
                // Nodes shared between edges are visited once, so each instance adds to the count
                // only once.
                if (!seenNodes.Add(node)) return;
                if (node.IsOverlapping || node.IsMissed)
                {
                    node.IsOverlapping = false;
                    node.IsMissed = false;
                    cleared++;
                }
            }

            foreach (var edgeWrapper in edgeWrappers)
            {
                if (edgeWrapper == null) continue;
                ClearNode(edgeWrapper.StartNode);
                ClearNode(edgeWrapper.EndNode);
                if (edgeWrapper.Nodes != null)
                {
                    foreach (var node in edgeWrapper.Nodes)
                    {
                        ClearNode(node);
                    }
                }
            }
            return cleared;
        }

        /// <summary>
        /// Flags nodes that lie inside (or very near) any overlap segment on any edge wrapper.
        /// General overlapping needs node flags for downstream error classification.
        /// </summary>
        /// <returns>Tuple of (nodesFlagged, totalNodesChecked)</returns>
        public static (int, int) FlagNodesInsideOverlaps(List<EdgeWrapperBase> edgeWrappers, double tolerance = 1e-6,
            System.Action<string> progressCallback = null)
        {
            try
            {
                progressCallback?.Invoke("Flagging nodes inside overlaps...");

                // Flags are cleared first, so each run reflects only the current overlaps and not
                // stale state.
                ClearOverlapFlagsOnNodes(edgeWrappers);

                int nodesFlagged = 0;
                int nodesChecked = 0;

                // Step 1: Flag nodes from bilateral overlaps (both edges share the overlap)
                int bilateralFlagged = FlagBilateralOverlapNodes(edgeWrappers, tolerance);
                nodesFlagged += bilateralFlagged;

                // Step 2: Flag intermediate overlap nodes using overlap curve geometry
                int overlapFlagged = FlagOverlapNodes(edgeWrappers, tolerance);
                nodesFlagged += overlapFlagged;

                // Track flagged nodes so a node reached via multiple overlaps is only counted once.
                var flaggedNodesSet = new HashSet<NodeWrapper>();

                // Collect all overlap segments from all edges (excluding fully enclosed overlaps)
                var allOverlaps = new List<(EdgeWrapperBase edge, OverlapSegmentDto overlap)>();
                foreach (var edgeWrapper in edgeWrappers)
                {
                    if (edgeWrapper?.OverlappingSegments != null)
                    {
                        foreach (var overlap in edgeWrapper.OverlappingSegments)
                        {
                            // Skip fully enclosed overlaps from node flagging
                            // These are tolerance gaps, not real missed connections
                            if (!IsFullyEnclosedSegment(overlap))
                            {
                                allOverlaps.Add((edgeWrapper, overlap));
                            }
                        }
                    }
                }

                // Collect all nodes (reported as nodesChecked)
                var allNodes = new List<(EdgeWrapperBase edge, NodeWrapper node)>();
                foreach (var edgeWrapper in edgeWrappers)
                {
                    if (edgeWrapper?.Nodes != null)
                    {
                        nodesChecked += edgeWrapper.Nodes.Count;
                        foreach (var node in edgeWrapper.Nodes)
                        {
                            if (node != null && !flaggedNodesSet.Contains(node))
                            {
                                allNodes.Add((edgeWrapper, node));
                            }
                        }
                    }
                }

                // OPTIMIZATION: Create spatial lookup structure for faster node-overlap matching
                // Group overlaps by spatial cells to reduce number of checks.
                var overlapSpatialMap = new Dictionary<string, List<(EdgeWrapperBase edge, OverlapSegmentDto overlap)>>();
                var nodeSpatialMap = new Dictionary<string, List<NodeWrapper>>();

                // Build spatial map for nodes
                foreach (var (cellEdge_sm, cellNode_sm) in allNodes)
                {
                    Point3d nodePoint = cellNode_sm.OriginalPosition.GetAutocadPoint3d();
                    // Cells are 10 units square. Truncation toward zero puts -9.9 and 9.9 both in
                    // cell 0, so cell 0 is twice as wide around the axes.
                    string cellKey = $"{(int)(nodePoint.X / 10.0)},{(int)(nodePoint.Y / 10.0)}";
                    if (!nodeSpatialMap.ContainsKey(cellKey))
                    {
                        nodeSpatialMap[cellKey] = new List<NodeWrapper>();
                    }
                    nodeSpatialMap[cellKey].Add(cellNode_sm);
                }

                // Build spatial map for overlaps
                foreach (var (overlapEdge_sm, overlap) in allOverlaps)
                {
                    if (overlap?.OverlapCurve != null)
                    {
                        try
                        {
                            var extents = overlap.OverlapCurve.GeometricExtents;
                            // Use cell size of 10 feet for spatial grouping
                            int minCellX = (int)(extents.MinPoint.X / 10.0) - 1;
                            int maxCellX = (int)(extents.MaxPoint.X / 10.0) + 1;
                            int minCellY = (int)(extents.MinPoint.Y / 10.0) - 1;
                            int maxCellY = (int)(extents.MaxPoint.Y / 10.0) + 1;

                            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
                            {
                                for (int cellY = minCellY; cellY <= maxCellY; cellY++)
                                {
                                    string cellKey = $"{cellX},{cellY}";
                                    if (!overlapSpatialMap.ContainsKey(cellKey))
                                    {
                                        overlapSpatialMap[cellKey] = new List<(EdgeWrapperBase, OverlapSegmentDto)>();
                                    }
                                    overlapSpatialMap[cellKey].Add((overlapEdge_sm, overlap));
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            // If extents cannot be read, conservatively assign the overlap to every cell that holds nodes.
                            foreach (var cellKey in nodeSpatialMap.Keys)
                            {
                                if (!overlapSpatialMap.ContainsKey(cellKey))
                                {
                                    overlapSpatialMap[cellKey] = new List<(EdgeWrapperBase, OverlapSegmentDto)>();
                                }
                                overlapSpatialMap[cellKey].Add((overlapEdge_sm, overlap));
                            }
                            continue;
                        }
                    }
                }

                // Check only nodes and overlaps in the same spatial cells
                foreach (var cellPair in nodeSpatialMap)
                {
                    string cellKey = cellPair.Key;
                    var nodesInCell = cellPair.Value;

                    if (!overlapSpatialMap.ContainsKey(cellKey))
                        continue; // No overlaps in this cell

                    var overlapsInCell = overlapSpatialMap[cellKey];

                    foreach (var node in nodesInCell)
                    {
                        if (flaggedNodesSet.Contains(node)) continue; // Already flagged

                        bool isNodeInOverlap = false;
                        foreach (var (edge_sm_inner, overlap) in overlapsInCell)
                        {
                            if (IsNodeInsideOverlap(node, overlap, tolerance))
                            {
                                isNodeInOverlap = true;
                                break;
                            }
                        }
                        
                        if (isNodeInOverlap)
                        {
                            node.IsOverlapping = true;
                            node.IsMissed = true;
                            nodesFlagged++;
                            flaggedNodesSet.Add(node);
                        }
                    }
                }

                // Cross-edge overlap node detection: nodes at T-junctions/intersections between edges
                // are checked against overlaps that belong to OTHER edges
                int crossEdgeFlagged = FlagCrossEdgeOverlapNodes(edgeWrappers, allOverlaps, tolerance);
                nodesFlagged += crossEdgeFlagged;
                
                return (nodesFlagged, nodesChecked);
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError flagging nodes inside overlaps: {ex.Message}\n{ex.StackTrace}");
                GradingFeatureLinesLogger.Instance.LogMessage($"Error flagging nodes inside overlaps: {ex.Message}", LogLevel.Warning);
                return (0, 0);
            }
        }


        /// <summary>
        /// Flag nodes that are inside overlaps on OTHER edges (cross-edge intersection overlaps),
        /// such as nodes at T-junctions or edge intersections
        /// </summary>
        private static int FlagCrossEdgeOverlapNodes(List<EdgeWrapperBase> edgeWrappers, 
            List<(EdgeWrapperBase edge, OverlapSegmentDto overlap)> allOverlaps, double tolerance)
        {
            int nodesFlagged = 0;
            
            try
            {
                // For each node, find overlaps from OTHER edges whose area contains it
                foreach (var edgeWrapper in edgeWrappers)
                {
                    if (edgeWrapper?.Nodes == null) continue;
                    
                    foreach (var node in edgeWrapper.Nodes)
                    {
                        if (node == null || node.IsOverlapping) continue; // Skip if already flagged
                        
                        Point3d nodePosition = node.OriginalPosition.GetAutocadPoint3d();
                        
                        // Check against all overlaps that DON'T belong to this edge
                        foreach (var (overlappingEdge, overlap) in allOverlaps)
                        {
                            // Skip if overlap belongs to this edge (handled by existing logic)
                            if (overlappingEdge == edgeWrapper) continue;
                            
                            if (overlap?.OverlapCurve != null)
                            {
                                try
                                {
                                    // For intersection overlaps, use stricter proximity check
                                    Point3d overlapClosestPoint = overlap.OverlapCurve.GetClosestPointTo(nodePosition, false);
                                    double distanceToOverlap = nodePosition.DistanceTo(overlapClosestPoint);
                                    
                                    // For cross-edge overlaps (often intersections), use stricter tolerance
                                    double intersectionTolerance = overlap.OverlapType == OverlapErrorType.GeomtricalError ?
                                        System.Math.Max(tolerance * 50, 1.5) : // Stricter for T-junctions/intersections
                                        System.Math.Max(tolerance * 5, 0.5);
                                    
                                    if (distanceToOverlap <= intersectionTolerance)
                                    {
                                        node.IsOverlapping = true;
                                        node.IsMissed = true;
                                        nodesFlagged++;
                                        
                                        break;
                                    }
                                }
                                catch (System.Exception)
                                {
                                }
                            }
                        }
                    }
                }
                
                return nodesFlagged;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in cross-edge overlap detection: {ex.Message}");
                return nodesFlagged;
            }
        }
        
        
        /// <summary>
        /// Flag nodes from bilateral overlaps (overlaps between two edges)
        /// </summary>
        private static int FlagBilateralOverlapNodes(List<EdgeWrapperBase> edgeWrappers, double tolerance)
        {
            int nodesFlagged = 0;
            var processedOverlaps = new HashSet<string>(); // Track processed overlaps to avoid duplicates
            
            try
            {
                // Find all unique overlaps between edges
                foreach (var edge in edgeWrappers.Where(e => e?.OverlappingSegments != null && e.OverlappingSegments.Count > 0))
                {
                    foreach (var overlap in edge.OverlappingSegments)
                    {
                        if (overlap == null) continue;
                        
                        // Create unique ID for this overlap pair
                        string overlapId = CreateOverlapId(overlap.CurrentCurveHandleId, overlap.TestingCurveHandleId);
                        
                        // Skip if already processed
                        if (processedOverlaps.Contains(overlapId)) continue;
                        processedOverlaps.Add(overlapId);
                        
                        // Find both edges involved in this overlap
                        var currentEdge = FindEdgeByHandleId(edgeWrappers, overlap.CurrentCurveHandleId);
                        var testingEdge = FindEdgeByHandleId(edgeWrappers, overlap.TestingCurveHandleId);
                        
                        // Skip bilateral node flagging for fully enclosed overlaps or missing edges
                        if (IsFullyEnclosedSegment(overlap) || currentEdge == null || testingEdge == null)
                        {
                            continue;
                        }
                        
                        // Flag nodes on both edges involved in this overlap
                        nodesFlagged += FlagEdgeNodes(currentEdge, overlap);
                        nodesFlagged += FlagEdgeNodes(testingEdge, overlap);
                    }
                }
                
                return nodesFlagged;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in bilateral overlap node flagging: {ex.Message}");
                return nodesFlagged;
            }
        }
        
        /// <summary>
        /// Check if overlap segment is fully enclosed
        /// </summary>
        private static bool IsFullyEnclosedSegment(OverlapSegmentDto segment)
        {
            return segment?.OverlapType == OverlapErrorType.FullyEnclosed;
        }
        
        /// <summary>
        /// Create unique ID for an overlap pair
        /// </summary>
        private static string CreateOverlapId(string handleId1, string handleId2)
        {
            // The two handles are put in order before joining, so A_B and B_A map to the same key.
            return string.Compare(handleId1, handleId2, StringComparison.Ordinal) >= 0 ? 
                handleId2 + "_" + handleId1 : 
                handleId1 + "_" + handleId2;
        }
        
        /// <summary>
        /// Find an edge by its handle ID
        /// </summary>
        private static EdgeWrapperBase FindEdgeByHandleId(List<EdgeWrapperBase> edgeWrappers, string handleId)
        {
            if (string.IsNullOrEmpty(handleId)) return null;
            
            return edgeWrappers.FirstOrDefault(edge => 
                edge != null && !string.IsNullOrEmpty(edge.HandleId) && 
                edge.HandleId.Equals(handleId, StringComparison.OrdinalIgnoreCase));
        }
        
        /// <summary>
        /// Flag start and end nodes of an edge that are involved in an overlap
        /// </summary>
        private static int FlagEdgeNodes(EdgeWrapperBase edge, OverlapSegmentDto overlapSegment)
        {
            int flagged = 0;
            
            try
            {
                // Flag start node
                if (edge?.StartNode != null && !edge.StartNode.IsOverlapping)
                {
                    edge.StartNode.IsOverlapping = true;
                    edge.StartNode.IsMissed = true;
                    flagged++;
                }
                
                // Flag end node
                if (edge?.EndNode != null && !edge.EndNode.IsOverlapping)
                {
                    edge.EndNode.IsOverlapping = true;
                    edge.EndNode.IsMissed = true;
                    flagged++;
                }
                
                return flagged;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError flagging edge nodes for edge {edge?.HandleId}: {ex.Message}");
                return flagged;
            }
        }

        /// <summary>
        /// Flag nodes from overlap curve geometry (intermediate overlap nodes)
        /// </summary>
        private static int FlagOverlapNodes(List<EdgeWrapperBase> edgeWrappers, double tolerance = 1e-6)
        {
            int nodesFlagged = 0;
            var processedOverlapNodes = new HashSet<string>();

            try
            {
                // Get all overlaps from all edges
                foreach (var edge in edgeWrappers)
                {
                    if (edge?.OverlappingSegments == null) continue;

                    foreach (var overlap in edge.OverlappingSegments)
                    {
                        if (overlap?.OverlapCurve == null || IsFullyEnclosedSegment(overlap))
                            continue;

                        double searchTolerance = overlap.OverlapType == OverlapErrorType.GeomtricalError ?
                            System.Math.Max(tolerance * 100, 2.0) : // Larger tolerance for geometry errors
                            System.Math.Max(tolerance * 10, 1.0);
                        
                        // Check overlap curve endpoints and key points
                        Point3d overlapStart = overlap.OverlapCurve.StartPoint;
                        Point3d overlapEnd = overlap.OverlapCurve.EndPoint;
                        
                        // Also check start/end of overlap DTOs if they exist
                        Point3d? dtoStart = overlap.Start.Point?.GetAutocadPoint3d();
                        Point3d? dtoEnd = overlap.End.Point?.GetAutocadPoint3d();
                        
                        var keyPoints = new List<Point3d> { overlapStart, overlapEnd };
                        if (dtoStart.HasValue) keyPoints.Add(dtoStart.Value);
                        if (dtoEnd.HasValue) keyPoints.Add(dtoEnd.Value);
                        
                        // Find nodes closest to these key overlap points
                        foreach (var keyPoint in keyPoints)
                        {
                            // Points are keyed to three decimals, so key points within 0.0005 of
                            // each other are looked up only once. The key is recorded only when a
                            // node was flagged.
                            string keyPointId = $"{keyPoint.X:F3},{keyPoint.Y:F3},{keyPoint.Z:F3}";
                            if (processedOverlapNodes.Contains(keyPointId)) continue;
                            
                            NodeWrapper closestNode = FindNodeAtPosition(edgeWrappers, keyPoint, searchTolerance);
                            if (closestNode != null && !closestNode.IsOverlapping)
                            {
                                closestNode.IsOverlapping = true;
                                closestNode.IsMissed = true;
                                nodesFlagged++;
                                processedOverlapNodes.Add(keyPointId);
                            }
                        }

                        // Also check polyline vertices of the overlap
                        if (overlap.OverlapCurve is Polyline overlapPolyline)
                        {
                            for (int i = 1; i < overlapPolyline.NumberOfVertices - 1; i++) // Skip first and last (already checked)
                            {
                                Point3d vertex = overlapPolyline.GetPoint3dAt(i);
                                string vertexId = $"{vertex.X:F3},{vertex.Y:F3},{vertex.Z:F3}";
                                if (processedOverlapNodes.Contains(vertexId)) continue;

                                NodeWrapper closestNode = FindNodeAtPosition(edgeWrappers, vertex, searchTolerance);
                                if (closestNode != null && !closestNode.IsOverlapping)
                                {
                                    closestNode.IsOverlapping = true;
                                    closestNode.IsMissed = true;
                                    nodesFlagged++;
                                    processedOverlapNodes.Add(vertexId);
                                }
                            }
                        }
                    }
                }

                return nodesFlagged;
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError flagging overlap nodes: {ex.Message}");
                return nodesFlagged;
            }
        }

        /// <summary>
        /// Find a node at a specific position within tolerance
        /// </summary>
        private static NodeWrapper FindNodeAtPosition(List<EdgeWrapperBase> edgeWrappers, Point3d position, double tolerance = 1e-6)
        {
            NodeWrapper closestNode = null;
            double minDistance = double.MaxValue;

            // Search through all edges and their nodes
            foreach (var edge in edgeWrappers)
            {
                if (edge?.Nodes == null) continue;

                foreach (var node in edge.Nodes)
                {
                    if (node?.OriginalPosition == null) continue;

                    Point3d nodePosition = node.OriginalPosition.GetAutocadPoint3d();
                    double distance = position.DistanceTo(nodePosition);

                    // The nearest node within the tolerance is chosen. Ties keep the first one
                    // found.
                    if (distance <= tolerance && distance < minDistance)
                    {
                        minDistance = distance;
                        closestNode = node;
                    }
                }
            }

            return closestNode;
        }

    }
}
