/*
 * Picks which end of an edge a hang belongs to and which object sits at that end, comparing plan X
 * and Y only.
 */
namespace EVMENIX.Civil3D.Common.Handlers.Nodes;

using System;
using System.Collections.Generic;

public static class HangEndpointSelection
{
    /// <summary>
    /// Returns fallback if it matches the endpoint, else the first matching candidate in
    /// enumeration order, else fallback anyway; a null list or selector never matches.
    /// </summary>
    public static T? ResolveAtEndpoint<T>(
        IEnumerable<T?>? candidates,
        T? fallback,
        double endpointX,
        double endpointY,
        Func<T?, PlanPosition?> positionSelector,
        double tolerance) where T : class
    {
        if (Matches(fallback, endpointX, endpointY, positionSelector, tolerance))
        {
            return fallback;
        }

        if (candidates is not null)
        {
            foreach (T? candidate in candidates)
            {
                if (Matches(candidate, endpointX, endpointY, positionSelector, tolerance))
                {
                    return candidate;
                }
            }
        }

        return fallback;
    }

    public static bool SelectEnd(
        bool endEligible,
        bool startEligible,
        double endDistance,
        double startDistance)
    {
        // Chooses the end only when it is eligible and either the start is not or the end is no
        // farther; ties go to the end, e.g. 2.0 vs 2.0 gives true.
        return endEligible && (!startEligible || endDistance <= startDistance);
    }

    private static bool Matches<T>(
        T? candidate,
        double endpointX,
        double endpointY,
        Func<T?, PlanPosition?> positionSelector,
        double tolerance) where T : class
    {
        if (candidate is null || positionSelector is null)
        {
            return false;
        }

        PlanPosition? position = positionSelector(candidate);
        // A per-axis box test, not a Euclidean distance: a point off by exactly tolerance in both
        // X and Y still matches.
        return position.HasValue
            && Math.Abs(position.Value.X - endpointX) <= tolerance
            && Math.Abs(position.Value.Y - endpointY) <= tolerance;
    }

    public struct PlanPosition
    {
        public PlanPosition(double x, double y) { X = x; Y = y; }

        public double X { get; }

        public double Y { get; }
    }
}
