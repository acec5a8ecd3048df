/*
 * Carries the outcome of a CAD export (status, error details and a verification record with
 * per-category counts and handles) and builds feature lines and polylines from segment data.
 * ExportResult can only be built through its three factory methods, which fix the status, derive
 * the outcome string and always supply a verification record. The geometry helper turns arc data
 * into a signed sweep and then a bulge. AddStartVertexIfFirst must run before AddEndVertex for
 * each polyline, because a bulge is stored on the vertex before the new end point.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Immutable result. Error fields stay null on success, and the stage is fixed to "validation" for
/// validation failures.
/// </summary>
public sealed class ExportResult
{
    public ExportStatus Status { get; }
    public string ErrorCode { get; }
    public string ErrorMessage { get; }
    public string ErrorStage { get; }
    public Exception Exception { get; }
    public string Outcome { get; }
    public CadExportVerification Verification { get; }

    private ExportResult(ExportStatus status, string code, string message, string stage, Exception exception, CadExportVerification verification)
    {
        Status = status;
        ErrorCode = code;
        ErrorMessage = message;
        ErrorStage = stage;
        Exception = exception;
        Outcome = ToOutcome(status);
        // When no verification is passed, one is built from the outcome, code and message with an
        // empty category list, so Verification is never null. For example, Succeeded(null) gives a
        // record with outcome "succeeded" and a null code.
        Verification = verification ?? new CadExportVerification(Outcome, code, message);
    }

    public static ExportResult Succeeded(CadExportVerification verification) => new(ExportStatus.Succeeded, null, null, null, null, verification);
    public static ExportResult ValidationFailed(string code, string message, CadExportVerification verification = null) => new(ExportStatus.ValidationFailed, code, message, "validation", null, verification);
    public static ExportResult Failed(string code, string message, string stage, Exception exception = null, CadExportVerification verification = null) => new(ExportStatus.Failed, code, message, stage, exception, verification);
    /// <summary>
    /// Any status other than the two named ones, including Failed, maps to "failed".
    /// </summary>
    private static string ToOutcome(ExportStatus status) => status switch
    {
        ExportStatus.Succeeded => "succeeded",
        ExportStatus.ValidationFailed => "validation_failed",
        _ => "failed"
    };
}

public sealed class CadExportVerification
{
    public string Outcome { get; }
    public string ErrorCode { get; }
    public string ErrorMessage { get; }
    public IReadOnlyList<CadExportCategory> Categories { get; }

    public CadExportVerification(string outcome, string errorCode, string errorMessage, IReadOnlyList<CadExportCategory> categories = null)
    {
        Outcome = outcome;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        // A null category list becomes an empty list, so callers can enumerate without a null
        // check.
        Categories = categories ?? new List<CadExportCategory>();
    }
}

public sealed class CadExportCategory
{
    public string Name { get; }
    public bool Applicable { get; }
    public int Expected { get; }
    public int Actual { get; }
    public IReadOnlyList<string> ValidHandles { get; }
    public IReadOnlyList<string> Missing { get; }
    public bool RequiresHandleEvidence { get; }

    /// <summary>
    /// Null handle lists become empty lists. Handle evidence is required unless the caller passes
    /// false.
    /// </summary>
    public CadExportCategory(string name, bool applicable, int expected, int actual, IReadOnlyList<string> validHandles, IReadOnlyList<string> missing, bool requiresHandleEvidence = true)
    {
        Name = name;
        Applicable = applicable;
        Expected = expected;
        Actual = actual;
        ValidHandles = validHandles ?? new List<string>();
        Missing = missing ?? new List<string>();
        RequiresHandleEvidence = requiresHandleEvidence;
    }
}

internal sealed class ExportTerminalGuard
{
    private int _completed;
    /// <summary>
    /// Interlocked.Exchange writes 1 and returns the previous value. Only the first caller on any
    /// thread sees 0 and gets true, and every later call returns false. There is no reset.
    /// </summary>
    internal bool TryComplete() => Interlocked.Exchange(ref _completed, 1) == 0;
}

// ── Domain handle types ────────────────────────────────────────────────────
// Opaque value-type wrappers; the Tag carries the underlying object internally,
// so consumers can treat them as opaque references.

/// <summary>Opaque domain handle for a site.</summary>
public readonly struct SiteHandle : IEquatable<SiteHandle>
{
    public object Tag { get; }
    public bool IsNull => Tag == null;
    public SiteHandle(object tag) { Tag = tag; }
    public static SiteHandle Null => default;
    /// <summary>
    /// Equality uses object.Equals on the tags. The default Null value has a null tag, so it equals
    /// new SiteHandle(null), and both hash to 0. The same holds for the two handle types below.
    /// </summary>
    public bool Equals(SiteHandle other) => Equals(Tag, other.Tag);
    public override bool Equals(object obj) => obj is SiteHandle h && Equals(h);
    public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
}

/// <summary>Opaque domain handle for a created feature line.</summary>
public readonly struct FeatureLineHandle : IEquatable<FeatureLineHandle>
{
    public object Tag { get; }
    public bool IsNull => Tag == null;
    public FeatureLineHandle(object tag) { Tag = tag; }
    public static FeatureLineHandle Null => default;
    public bool Equals(FeatureLineHandle other) => Equals(Tag, other.Tag);
    public override bool Equals(object obj) => obj is FeatureLineHandle h && Equals(h);
    public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
}

/// <summary>Opaque domain handle for a created CAD entity (Arc, Polyline, etc.).</summary>
public readonly struct CadEntityHandle : IEquatable<CadEntityHandle>
{
    public object Tag { get; }
    public bool IsNull => Tag == null;
    public CadEntityHandle(object tag) { Tag = tag; }
    public static CadEntityHandle Null => default;
    public bool Equals(CadEntityHandle other) => Equals(Tag, other.Tag);
    public override bool Equals(object obj) => obj is CadEntityHandle h && Equals(h);
    public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
}

// ── FeatureLine geometry helpers ──────────────────────────────────────────
internal static class FeatureLineGeometryHelper
{
    /// <summary>
    /// Needs an open transaction. If siteId does not open as a Site, nothing is erased. Names are
    /// matched ordinally and ignoring case. The loop stops at the first match, so only one
    /// same-named feature line is erased and any further duplicates remain.
    /// </summary>
    internal static ObjectId CreateOrReplace(string name, ObjectId sourceId, ObjectId siteId, Transaction transaction)
    {
        // Single-transaction FeatureLine lifecycle: erase the first same-named FL on the site,
        // then create the new one.
        Site site = transaction.GetObject(siteId, OpenMode.ForRead) as Site;
        if (site != null)
        {
            foreach (ObjectId flId in site.GetFeatureLineIds())
            {
                var fl = transaction.GetObject(flId, OpenMode.ForRead) as FeatureLine;
                if (fl == null) continue;
                if (fl.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    fl.UpgradeOpen(); fl.Erase();
                    WebView2InitLogger.Instance.LogMessage(
                        $"[CAD Export][feature-line-lifecycle] action=replaced name={name} handle={flId.Handle.Value}");
                    break;
                }
            }
        }

        // Create and add the new feature line in one step
        return FeatureLine.Create(name, sourceId, siteId);
    }

    /// <summary>Per-segment bulge with explicit direction.</summary>
    internal static double CalculateBulge(SetbackSegmentModel segment, Position3D start, Position3D end)
        => Math.Tan(CalculateSweep(segment.StartAngle, segment.EndAngle, segment.Center, start, end) / 4.0);

    /// <summary>
    /// Bulge is tan(sweep/4), so a half circle (sweep π) gives 1. When IsClockwise is set, only the
    /// sign is replaced: 0.4 becomes -0.4 for clockwise and stays 0.4 for counterclockwise. The
    /// magnitude still comes from the sweep.
    /// </summary>
    internal static double CalculateBulge(CurbSegmentModel segment, Position3D start, Position3D end)
    {
        double bulge = Math.Tan(CalculateSweep(segment.StartAngle, segment.EndAngle, segment.Center, start, end) / 4.0);
        // Winding override: the explicit clockwise flag decides the bulge sign.
        if (segment.IsClockwise.HasValue)
        {
            double mag = Math.Abs(bulge);
            bulge = segment.IsClockwise.Value ? -mag : mag;
        }
        return bulge;
    }

    /// <summary>
    /// Returns a signed sweep in radians. Explicit angles are used only when both are present and
    /// their difference is finite; otherwise the result comes from geometry alone.
    /// </summary>
    private static double CalculateSweep(double? startAngleDeg, double? endAngleDeg, Position3D center, Position3D start, Position3D end)
    {
        double? rawSigned = null;
        if (startAngleDeg.HasValue && endAngleDeg.HasValue)
        {
            double a0 = DegreesToRadians(startAngleDeg.Value);
            double rawSweep = DegreesToRadians(endAngleDeg.Value) - a0;
            if (!double.IsNaN(rawSweep) && !double.IsInfinity(rawSweep))
            {
                // IEEERemainder gives a remainder in [-π, π], and wraps counts the whole turns
                // taken out. Adding them back keeps the literal turn count and direction.
                double remainder = Math.IEEERemainder(rawSweep, 2 * Math.PI);
                int wraps = (int)Math.Round((rawSweep - remainder) / (2 * Math.PI), MidpointRounding.AwayFromZero);
                // Example: 10°→-200° (literal -210°) gives remainder 5π/6 and wraps -1, so the
                // clockwise -210° is restored; 0°→-360° keeps -2π.
                rawSweep = remainder + wraps * 2 * Math.PI;
                rawSigned = rawSweep; // may be near-zero; guarded below
            }
        }
        double geo = CalculateSweepFromGeometry(center, start, end);
        // A near-zero explicit sweep is ignored in favour of geometry.
        if (rawSigned.HasValue)
        {
            // The explicit signed sweep wins when it exceeds π, when the geometric sweep is
            // effectively zero, or when it is larger in magnitude than the geometric sweep.
            if (Math.Abs(rawSigned.Value) > Math.PI) return rawSigned.Value;          // >π decisive
            // Below 1e-8 rad the geometric sweep is treated as zero, for example when start and
            // end coincide or the center is null.
            if (Math.Abs(geo) < 1e-8) return rawSigned.Value;                        // geometry exhausted → web
            // Example: explicit -0.5 against geometric 0.3 returns -0.5. Explicit 0.2 against
            // geometric -0.3 falls through and returns -0.3, even though the signs differ.
            if (Math.Abs(rawSigned.Value) > Math.Abs(geo)) return rawSigned.Value;   // literal multi-turn
        }
        return geo;
    }

    private static double CalculateSweepFromGeometry(Position3D center, Position3D start, Position3D end)
    {
        // With no center the sweep is 0, which gives a bulge of 0 (a straight segment) unless
        // explicit angles override it.
        if (center == null) return 0;

        // Only X and Y are used. Atan2 returns angles in (-π, π], so their difference lies in
        // (-2π, 2π).
        double angleStart = Math.Atan2(start.Y - center.Y, start.X - center.X);
        double angleEnd = Math.Atan2(end.Y - center.Y, end.X - center.X);
        double sweep = angleEnd - angleStart;

        // Keep the geometric sweep signed instead of forcing every segment counterclockwise.
        if (sweep > Math.PI) sweep -= 2 * Math.PI;
        else if (sweep < -Math.PI) sweep += 2 * Math.PI;

        return sweep;
    }
    internal static double DegreesToRadians(double degrees) => degrees * (Math.PI / 180.0);

    /// <summary>
    /// Only an empty polyline (index 0) gets the start point. Later segments reuse the previous end
    /// vertex as their start. The returned value is the next free index.
    /// </summary>
    internal static int AddStartVertexIfFirst(Polyline poly, int vertexIndex, Position3D start)
    {
        if (vertexIndex == 0)
            poly.AddVertexAt(vertexIndex++, new Point2d(start.X, start.Y), 0, 0, 0);
        return vertexIndex;
    }

    internal static int AddEndVertex(Polyline poly, int vertexIndex, double bulge, Position3D end)
    {
        // The bulge belongs to the segment that starts at the previous vertex, so a start vertex
        // must already exist. A zero bulge needs no call, because vertices are added with bulge 0.
        if (bulge != 0)
        {
            // Any exception from SetBulgeAt is ignored, and the end vertex is still added, leaving
            // that segment straight.
            try { poly.SetBulgeAt(vertexIndex - 1, bulge); } catch { }
        }
        // The new vertex gets bulge 0; the next AddEndVertex call sets it if that segment is an
        // arc.
        poly.AddVertexAt(vertexIndex++, new Point2d(end.X, end.Y), 0, 0, 0);
        return vertexIndex;
    }
}
