namespace EVMENIX.Civil3D.Common.Services.Autofix;

using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using EVMENIX.Civil3D.Common.Dtos;

/// <summary>
/// One TRIM/EXTEND request of the bulk-autofix suite.
/// </summary>
public sealed class BulkTrimExtendRequest
{
    public GradingElementPreparationStatus Issue { get; set; } = null!;

    /// <summary>Uppercase with leading underscore: <c>"_EXTEND"</c> or <c>"_TRIM"</c>.</summary>
    public string Command { get; set; } = null!;

    public List<ObjectId> CurveIds { get; set; } = null!;

    public EdgeWrapperBase? AssociatedEdge { get; set; }

    /// <summary>The WCS node the flag named as the hang reference, when known.</summary>
    public Point3d? HangNodeReferenceWcs { get; set; }

    /// <summary>The flag's parsed hang distance.</summary>
    public double OriginalHangDistance { get; set; }

    /// <summary>The issue's lowercased description.</summary>
    public string DescriptionLower { get; set; } = null!;

    /// <summary>Why the request is skipped, when it is.</summary>
    public string? SkipReason { get; set; }
}

public sealed class BulkTrimExtendItemResult
{
    public const string OutcomeResolved = "resolved";
    public const string OutcomeNotResolved = "not_resolved";
    public const string OutcomeSkipped = "skipped";
    public const string OutcomeFaulted = "faulted";
    public const string OutcomeChunkAborted = "chunk_aborted";

    public GradingElementPreparationStatus Issue { get; set; } = null!;

    public EdgeWrapperBase? AssociatedEdge { get; set; }

    public string Command { get; set; } = null!;
    public bool Resolved { get; set; }
    public string Outcome { get; set; } = null!;
    public string? Reason { get; set; }
    public bool CommandSucceeded { get; set; }
    /// <summary>
    /// Null when the line's end coincidence could not be determined, mirroring
    /// TrimExtendVerdictInput.EndsMatched.
    /// </summary>
    public bool? EndsMatched { get; set; }
    public Exception? Exception { get; set; }
    public long DurationMs { get; set; }
}
