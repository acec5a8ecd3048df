/*
 * Two read-only records that hold skip details. SurfaceBreaklineSkip names one object by id,
 * handle and name, together with a reason. RingSkipDiagnostic keeps a reason, a list of points and
 * two integers, SegA and SegB. Both classes set all values once in the constructor and expose them
 * through get-only properties.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using Core;
using System.Collections.Generic;
using System.Text.Json;

namespace EVMENIX.Civil3D.Common.Services
{
    internal sealed class SurfaceBreaklineSkip
    {
        internal SurfaceBreaklineSkip(
            ObjectId id,
            string handle,
            string name,
            string reason)
        {
            Id = id;
            Handle = handle;
            Name = name;
            Reason = reason;
        }

        internal ObjectId Id { get; }
        internal string Handle { get; }
        internal string Name { get; }
        internal string Reason { get; }
    }

    /// <summary>
    /// The constructor does not check its arguments, so null or empty points and any SegA and SegB
    /// values are accepted.
    /// </summary>
    internal sealed class RingSkipDiagnostic
    {
        internal RingSkipDiagnostic(
            string reason, List<Point3d> points, int segA, int segB)
        {
            Reason = reason;
            Points = points;
            SegA = segA;
            SegB = segB;
        }

        internal string Reason { get; }
        internal List<Point3d> Points { get; }
        internal int SegA { get; }
        internal int SegB { get; }
    }
}
