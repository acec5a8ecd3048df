using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Managers;
using System;

namespace EVMENIX.Civil3D.Common.Handlers
{
	public static class MidPoint
	{
		/// <summary>
		/// Find point on curve at desired distance.
		/// Returns tuple (Point, Parameter).
		/// </summary>
		public static (Point3d Point, double Param) PointAtDistance(Curve c, double distance, double tol = 1e-9, int maxIter = 64)
		{
			if (c == null)
			{
				throw new ArgumentNullException(nameof(c));
			}

			// Total length is read from the end parameter, so the search range is the whole curve.
			double L = c.GetDistanceAtParameter(c.EndParam);
			// Curves no longer than tol have no usable distance to search.
			if (L <= tol)
			{
				throw new InvalidOperationException("Curve has zero length.");
			}

			// Clamp target distance to [0, L]
			double target = Math.Max(0.0, Math.Min(distance, L));
			double a = c.StartParam, b = c.EndParam;

			// Quick ends
			if (target <= tol)
			{
				return (c.GetPointAtParameter(a), a);
			}
			if (Math.Abs(L - target) <= tol)
			{
				return (c.GetPointAtParameter(b), b);
			}

			// Bisection on parameter
			double lo = a, hi = b;
			// Seeded so a maxIter of zero still yields the parameter midpoint.
			double resParam = (lo + hi) * 0.5;

			for (int i = 0; i < maxIter; i++)
			{
				double mid = 0.5 * (lo + hi);
				double dmid = c.GetDistanceAtParameter(mid);

				// Check if we've converged
				if (Math.Abs(dmid - target) <= tol)
				{
					resParam = mid;
					break;
				}

				if (dmid < target)
				{
					lo = mid;
				}
				else
				{
					hi = mid;
				}

				// Keeps the latest estimate so running out of iterations still returns a point
				// near the target.
				resParam = mid;
			}

			var pt = c.GetPointAtParameter(resParam);
			return (pt, resParam);
		}

		/// <summary>
		/// Get the midpoint by arc length (length-based, not geometric).
		/// Uses AutoCAD's GetPointAtDist for efficiency.
		/// </summary>
		public static Point3d GetMidpointByLength(Curve c)
		{
			if (c == null)
			{
				throw new ArgumentNullException(nameof(c));
			}

			double totalLength = c.GetDistanceAtParameter(c.EndParam);
			// Uses the document's point tolerance rather than a caller tolerance, so results can
			// differ from MidPointByLength on very short curves.
			if (totalLength <= DocumentManager.GlobalEqualPointTolerance)
			{
				throw new InvalidOperationException("Curve has zero length.");
			}

			double halfLength = totalLength * 0.5;
			Point3d midpoint = c.GetPointAtDist(halfLength);
			// Snaps the point back onto the curve so later comparisons against it are not thrown
			// off by rounding.
			return c.GetClosestPointTo(midpoint, false);
		}
		/// <summary>
		/// Computes the midpoint of the curve by total length.
		/// </summary>
		/// <param name="c">The curve (Line/Arc/Polyline/Spline).</param>
		/// <param name="tol">Distance tolerance (DWG units).</param>
		/// <param name="maxIter">Maximum bisection iterations.</param>
		/// <exception cref="InvalidOperationException">If curve length ~ 0.</exception>
		public static (Point3d Point, double Param) MidPointByLength(Curve c, double tol = 1e-9, int maxIter = 64)
		{
			(Point3d Point, double Param) mp = PointAtDistance(c, c.GetDistanceAtParameter(c.EndParam) * 0.5, tol, maxIter);
			// The returned point is snapped onto the curve; the parameter is the bisection result
			// and is not recomputed.
			return (c.GetClosestPointTo(mp.Point, false), mp.Param);
		}

		/// <summary>
		/// Try version: desired distance along curve.
		/// </summary>
		public static bool TryPointAtDistance(Curve c,
											  double distance,
											  out Point3d point,
											  out double param,
											  double tol = 1e-9,
											  int maxIter = 64)
		{
			point = Point3d.Origin;
			param = 0.0;

			try
			{
				(Point3d pt, double prm) = PointAtDistance(c, distance, tol, maxIter);
				point = pt;
				param = prm;
				return true;
			}
			catch
			{
				// Any failure, including null or zero-length curves, becomes false with point at
				// the origin and param zero.
				return false;
			}
		}

		/// <summary>
		/// Best-effort overload: works for :
		///   Autodesk.AutoCAD.DatabaseServices.Line, Arc, Polyline, Spline
		/// </summary>
		public static bool TryGetMidpointByLength(Entity e, out Point3d pt)
		{
			pt = Point3d.Origin;

			// Entities that are not curves return false without any work.
			if (e is Curve c)
			{
				try
				{
					double totalLength = c.GetDistanceAtParameter(c.EndParam);
					// Curves at or under the document tolerance count as having no midpoint.
					if (totalLength <= DocumentManager.GlobalEqualPointTolerance)
					{
						return false;
					}

					double halfLength = totalLength * 0.5;
					Point3d midpoint = c.GetPointAtDist(halfLength);
					pt = c.GetClosestPointTo(midpoint, false);
					return true;
				}
				catch
				{
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Gets the midpoint on the original curve that corresponds to the midpoint of an overlap segment.
		/// </summary>
		/// <param name="originalCurve">The original curve.</param>
		/// <param name="overlapCurve">The overlap curve segment (should overlap with originalCurve).</param>
		/// <param name="tolerance">Distance tolerance for point matching.</param>
		/// <returns>The midpoint on the original curve corresponding to the overlap segment's midpoint.</returns>
		/// <exception cref="ArgumentNullException">If either input curve is null.</exception>
		public static Point3d GetOverlapMidpointOnOriginalCurve(Curve originalCurve, Curve overlapCurve, double tolerance = 1e-9)
		{
			if (originalCurve == null)
			{
				throw new ArgumentNullException(nameof(originalCurve));
			}
			if (overlapCurve == null)
			{
				throw new ArgumentNullException(nameof(overlapCurve));
			}

			// Get the closest points on the original curve for both endpoints of the overlap
			Point3d overlapStart = overlapCurve.StartPoint;
			Point3d overlapEnd = overlapCurve.EndPoint;

			Point3d closestOnOriginalStart = originalCurve.GetClosestPointTo(overlapStart, false);
			Point3d closestOnOriginalEnd = originalCurve.GetClosestPointTo(overlapEnd, false);

			// Get parameters on the original curve
			double paramStart = originalCurve.GetParameterAtPoint(closestOnOriginalStart);
			// Both overlap ends are projected first, so overlap ends slightly off the original
			// curve still map to valid parameters.
			double paramEnd = originalCurve.GetParameterAtPoint(closestOnOriginalEnd);

			// Ensure we have the correct order (paramStart should be less than paramEnd)
			if (paramStart > paramEnd)
			{
				double temp = paramStart;
				paramStart = paramEnd;
				paramEnd = temp;
			}

			// Calculate the middle distance along the original curve
			double middleDist = (originalCurve.GetDistanceAtParameter(paramStart) + originalCurve.GetDistanceAtParameter(paramEnd)) * 0.5;

			// Get the point at the middle distance on the original curve
			Point3d midpointOnOriginal = originalCurve.GetPointAtDist(middleDist);

			// Return the closest point on the original curve to ensure accuracy
			return originalCurve.GetClosestPointTo(midpointOnOriginal, false);
		}

		/// <summary>
		/// Try version of GetOverlapMidpointOnOriginalCurve with detailed error handling.
		/// </summary>
		/// <param name="originalCurve">The original curve.</param>
		/// <param name="overlapCurve">The overlap curve segment.</param>
		/// <param name="pt">The calculated midpoint.</param>
		/// <param name="tolerance">Distance tolerance for point matching.</param>
		/// <returns>True if successful, false otherwise.</returns>
		public static bool TryGetOverlapMidpointOnOriginalCurve(Curve originalCurve, Curve overlapCurve, out Point3d pt, double tolerance = 1e-9)
		{
			pt = Point3d.Origin;

			try
			{
				pt = GetOverlapMidpointOnOriginalCurve(originalCurve, overlapCurve, tolerance);
				return true;
			}
			catch
			{
				// Any error, including a null curve, returns false with pt at the origin.
				return false;
			}
		}
	}
}
