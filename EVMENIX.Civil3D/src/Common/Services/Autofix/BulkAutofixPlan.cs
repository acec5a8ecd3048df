namespace EVMENIX.Civil3D.Common.Services.Autofix;

using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Types;

/// <summary>
/// One flagged issue as seen by the bulk-autofix planner. Kept free of AutoCAD so the classification, the
/// ordering and the chunking can be reasoned about and tested without a drawing.
/// </summary>
public sealed class BulkAutofixCandidate
{
    public string IssueId { get; set; } = null!;
    public string LineId { get; set; } = null!;
    public string? FlagId { get; set; }

    /// <summary>The issue class name recorded in the flag: "Node", "Overhang", "Overlap", "Intersection", ….</summary>
    public string LotLineIssueType { get; set; } = null!;

    /// <summary>The flag's description text.</summary>
    public string? Description { get; set; }

    public GradingErrorType GradingErrorType { get; set; }

    /// <summary>The flagged node-hang distance, for classes that carry one in the flag; <c>null</c> when the flag
    /// has no such measurement. The bulk pass only fixes issues whose hang length lies within its configured range.</summary>
    public double? FlaggedHangDistance { get; set; }

    /// <summary>The entity the issue refers to borrows its geometry from a block or xref.</summary>
    public bool IsBlockOrXrefGeometry { get; set; }

    /// <summary>The issue's ordering number (parsed from <see cref="IssueId"/>). A non-numeric id sorts last.</summary>
    public int IssueNumber => int.TryParse(IssueId, out int number) ? number : int.MaxValue;
}

/// <summary>
/// One planned unit of bulk work: the candidate plus the action it needs (dismiss, overlap fix, a TRIM/EXTEND
/// command word, or skip). Skipped work is reported, never silently dropped.
/// </summary>
public sealed class BulkAutofixWorkItem
{
    public BulkAutofixCandidate Candidate { get; set; } = null!;

    public BulkAutofixKind Kind { get; set; }

    /// <summary>The AutoCAD command to run for a <see cref="BulkAutofixKind.TrimExtend"/> item:
    /// <c>"_EXTEND"</c> or <c>"_TRIM"</c>.</summary>
    public string? Command { get; set; }

    /// <summary>Why the work was skipped, when <c>Kind == Skip</c>; one of the
    /// <see cref="BulkAutofixPlanner"/> <c>Skip*</c> constants.</summary>
    public string? SkipReason { get; set; }
}

/// <summary>
/// Knobs for <see cref="BulkAutofixPlanner.Build"/>: the accepted hang-length range and the chunk sizes.
/// </summary>
public sealed class BulkAutofixPlanOptions
{
    public const int DefaultChunkSize = 25;
    public const int DefaultBlockGeometryChunkSize = 10;

    /// <summary>Lower bound of the accepted hang distance, inclusive.</summary>
    public double MinHangLength { get; set; }

    /// <summary>Upper bound of the accepted hang distance, inclusive; unbounded by default.</summary>
    public double MaxHangLength { get; set; } = double.MaxValue;

    /// <summary>Trim/extend commands per chunk, for line-only edits.</summary>
    public int ChunkSize { get; set; } = DefaultChunkSize;

    /// <summary>Smaller trim/extend chunks for issues whose geometry comes from a block or XREF.</summary>
    public int BlockGeometryChunkSize { get; set; } = DefaultBlockGeometryChunkSize;
}

/// <summary>
/// The ordered plan. Dismissals, overlaps and skips are in issue-number order; trim/extends are split into chunks.
/// </summary>
public sealed class BulkAutofixPlan
{
    /// <summary>Dismissals, none of which change geometry.</summary>
    public IReadOnlyList<BulkAutofixWorkItem> Dismissals { get; set; } = null!;

    /// <summary>Overlaps, always <see cref="BulkAutofixKind.Overlap"/>, issue-number order.</summary>
    public IReadOnlyList<BulkAutofixWorkItem> Overlaps { get; set; } = null!;

    /// <summary>Trim/extend work partitioned into chunks of at most
    /// <see cref="BulkAutofixPlanOptions.ChunkSize"/> (or <see cref="BulkAutofixPlanOptions.BlockGeometryChunkSize"/>)
    /// items. <see cref="TrimExtendCount"/> is the total across chunks.</summary>
    public IReadOnlyList<IReadOnlyList<BulkAutofixWorkItem>> TrimExtendChunks { get; set; } = null!;

    /// <summary>Out-of-range / unsupported work, reported but never performed, issue-number order.</summary>
    public IReadOnlyList<BulkAutofixWorkItem> Skipped { get; set; } = null!;

    /// <summary>Total trim/extend commands across all chunks.</summary>
    public int TrimExtendCount => TrimExtendChunks?.Sum(chunk => chunk.Count) ?? 0;

    /// <summary>All planned work, <see cref="Skipped"/> included.</summary>
    public int TotalCount =>
        (Dismissals?.Count ?? 0)
        + (Overlaps?.Count ?? 0)
        + TrimExtendCount
        + (Skipped?.Count ?? 0);

    /// <summary>All planned work except <see cref="Dismissals"/>.</summary>
    public int FixableCount => (Overlaps?.Count ?? 0) + TrimExtendCount + (Skipped?.Count ?? 0);
}

/// <summary>
/// Classifies flagged issues by suitability and partitions the suitable trims/extends into chunks:
/// Node underhang (shorthand) → EXTEND, Node overhang → TRIM.
/// </summary>
public static class BulkAutofixPlanner
{
    public const string CommandTrim = "_TRIM";
    public const string CommandExtend = "_EXTEND";

    /// <summary>The node-hang distance falls outside the bulk pass's configured range.</summary>
    public const string SkipHangLengthOutOfRange = "hang_length_out_of_range";

    /// <summary>The autofix command is not one the bulk pass can run.</summary>
    public const string SkipUnsupportedCommand = "unsupported_command";

    /// <summary>
    /// True for the error types the bulk pass may act on: no error, NodeUnderhang and OverlapFullyEnclosed.
    /// Every other error type is dismissed.
    /// </summary>
    public static bool IsFixableErrorType(GradingErrorType errorType) =>
        errorType == GradingErrorType.Unknown
        || errorType == GradingErrorType.NodeUnderhang
        || errorType == GradingErrorType.OverlapFullyEnclosed;

    /// <summary>
    /// The autofix command for a "Node" or "Overhang" flag, from the flag description:
    /// "shorthand"/"underhang" → <c>"_EXTEND"</c>, "overhang" → <c>"_TRIM"</c>; every other
    /// combination → null (not suitable).
    /// </summary>
    public static string? DetermineCommand(string lotLineIssueType, string? description)
    {
        if (lotLineIssueType is not ("Node" or "Overhang"))
            return null;

        if (string.IsNullOrEmpty(description))
            return null;

        string text = description.ToLowerInvariant();

        if (text.Contains("shorthand") || text.Contains("underhang"))
            return CommandExtend;

        if (text.Contains("overhang"))
            return CommandTrim;

        return null;
    }

    /// <summary>
    /// Order of tests matters. Non-fixable error types are dismissed before the issue class is
    /// looked at, overlaps bypass the hang range, and the range test runs before the command test,
    /// so an out-of-range node reports the range reason even when its description is unsupported.
    /// </summary>
    public static BulkAutofixPlan Build(
        IEnumerable<BulkAutofixCandidate> candidates,
        BulkAutofixPlanOptions options)
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        var dismissals = new List<BulkAutofixWorkItem>();
        var overlaps = new List<BulkAutofixWorkItem>();
        var fixable = new List<BulkAutofixWorkItem>();
        var skipped = new List<BulkAutofixWorkItem>();

        // A null sequence gives an empty plan and null entries are ignored, so neither throws.
        foreach (BulkAutofixCandidate candidate in candidates ?? Enumerable.Empty<BulkAutofixCandidate>())
        {
            if (candidate is null)
                continue;

            if (!IsFixableErrorType(candidate.GradingErrorType))
            {
                dismissals.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.Dismiss });
                continue;
            }

            if (candidate.LotLineIssueType == "Overlap")
            {
                overlaps.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.Overlap });
                continue;
            }

            // A candidate with no flagged distance is never skipped for range; both bounds are
            // inclusive. With Min 0.1 and Max 2.0, a distance of 2.0 is kept and 2.01 is skipped.
            if (candidate.FlaggedHangDistance is { } hangDistance
                && (hangDistance < options.MinHangLength
                    || hangDistance > options.MaxHangLength))
            {
                skipped.Add(new BulkAutofixWorkItem
                {
                    Candidate = candidate,
                    Kind = BulkAutofixKind.Skip,
                    SkipReason = SkipHangLengthOutOfRange
                });
                continue;
            }

            string? command = DetermineCommand(candidate.LotLineIssueType, candidate.Description);
            if (command is null)
            {
                skipped.Add(new BulkAutofixWorkItem
                {
                    Candidate = candidate,
                    Kind = BulkAutofixKind.Skip,
                    SkipReason = SkipUnsupportedCommand
                });
                continue;
            }

            fixable.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.TrimExtend, Command = command });
        }

        var orderedOverlaps = overlaps.OrderBy(item => item.Candidate.IssueNumber).ToList();
        // Line-only geometry sorts ahead of block/XREF geometry, which Chunk relies on. Within
        // each group, items on the same line sit next to each other and are then ordered by issue
        // number.
        var orderedFixable = fixable
            .OrderBy(item => item.Candidate.IsBlockOrXrefGeometry ? 1 : 0)
            .ThenBy(item => item.Candidate.LineId ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(item => item.Candidate.IssueNumber)
            .ToList();

        // Dismissals, overlaps and skips are ordered by issue number only, and all four
        // collections are always non-null.
        return new BulkAutofixPlan
        {
            Dismissals = dismissals.OrderBy(item => item.Candidate.IssueNumber).ToList(),
            Overlaps = orderedOverlaps,
            TrimExtendChunks = Chunk(
                orderedFixable,
                options.ChunkSize,
                options.BlockGeometryChunkSize),
            Skipped = skipped.OrderBy(item => item.Candidate.IssueNumber).ToList()
        };
    }

    /// <summary>
    /// Partitions the ordered trim/extend sequence into consecutive chunks: the line-only items first, in chunks of
    /// at most <paramref name="chunkSize"/>, then the block/XREF items, in chunks of at most
    /// <paramref name="blockGeometryChunkSize"/>. Sizes below one are treated as one.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<BulkAutofixWorkItem>> Chunk(
        IReadOnlyList<BulkAutofixWorkItem> items,
        int chunkSize,
        int blockGeometryChunkSize)
    {
        var chunks = new List<IReadOnlyList<BulkAutofixWorkItem>>();
        if (items is null || items.Count == 0)
            return chunks;

        // Sizes of zero or below become one, so the loops always advance. For example, 60
        // line-only items with size 25 make chunks of 25, 25 and 10.
        int lineThreshold = Math.Max(1, chunkSize);
        int blockThreshold = Math.Max(1, blockGeometryChunkSize);
        // Each group is chunked on its own, so a chunk never mixes line-only and block/XREF items.
        var lineOnly = items.Where(item => !item.Candidate.IsBlockOrXrefGeometry).ToList();
        var blockGeometry = items.Where(item => item.Candidate.IsBlockOrXrefGeometry).ToList();

        for (int offset = 0; offset < lineOnly.Count; offset += lineThreshold)
        {
            chunks.Add(lineOnly.GetRange(offset, Math.Min(lineThreshold, lineOnly.Count - offset)));
        }

        for (int offset = 0; offset < blockGeometry.Count; offset += blockThreshold)
        {
            chunks.Add(blockGeometry.GetRange(offset, Math.Min(blockThreshold, blockGeometry.Count - offset)));
        }

        return chunks;
    }
}
