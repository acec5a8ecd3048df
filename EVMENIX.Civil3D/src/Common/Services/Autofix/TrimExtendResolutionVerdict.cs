namespace EVMENIX.Civil3D.Common.Services.Autofix;

using System;

/// <summary>
/// The inputs of the single-issue TRIM/EXTEND resolution decision, kept free of AutoCAD so the decision can be
/// reasoned about and tested without a drawing.
/// </summary>
public sealed class TrimExtendVerdictInput
{
    /// <summary>The TRIM/EXTEND command ran without a fault (an ordinary no-op still counts).</summary>
    public bool CommandSuccessful { get; set; }

    /// <summary>Whether the originating line's ends were captured as equal; <c>null</c> when the line could not be
    /// found before or after, which leaves the move test as the deciding evidence.</summary>
    public bool? EndsMatched { get; set; }

    /// <summary>False for a flag that never named a node coordinate.</summary>
    public bool NakedNodeKnown { get; set; }

    /// <summary>The nearest moved endpoint to the recorded naked node; <c>NaN</c> when unknown.</summary>
    public double NearestEndpointToNakedNode { get; set; } = double.NaN;

    /// <summary>Start-endpoint move when the line could be re-found after the fix; <c>NaN</c> when unknown.</summary>
    public double StartEndpointMove { get; set; } = double.NaN;

    /// <summary>End-endpoint move when the line could be re-found after the fix; <c>NaN</c> when unknown.</summary>
    public double EndEndpointMove { get; set; } = double.NaN;

    /// <summary>The node-hang distance the flag recorded.</summary>
    public double OriginalHangDistance { get; set; }

    /// <summary>The equal-point tolerance: the hang distance must exceed it for the half-distance thresholds to apply.</summary>
    public double EqualPointTolerance { get; set; }

    /// <summary>The move threshold used when the hang distance does not exceed the equal-point tolerance.</summary>
    public double VerySmallNodeIssueLength { get; set; }
}

/// <summary>
/// The decision's result together with each intermediate test and threshold it used, so a verdict
/// can be explained after the fact.
/// </summary>
public sealed class TrimExtendVerdict
{
    /// <summary>True when the decision declares the issue resolved.</summary>
    public bool Resolved { get; set; }

    /// <summary>One of the <see cref="TrimExtendResolutionVerdict"/> reason codes.</summary>
    public string Reason { get; set; } = null!;

    /// <summary>The computed <c>EndsMatched ∧ CommandSuccessful</c> product.</summary>
    public bool EndsMatched { get; set; }

    /// <summary>True when the command succeeded and the line's end coincidence is known.</summary>
    public bool CoincidenceKnown { get; set; }

    /// <summary>True when the nearest moved endpoint to the naked node reached <see cref="NakedNodeVacateThreshold"/>.</summary>
    public bool NakedNodeVacated { get; set; }

    /// <summary>True when at least one endpoint moved by at least <see cref="MeaningfulMoveThreshold"/>.</summary>
    public bool MeaningfulEndpointMove { get; set; }

    /// <summary>The vacate threshold this verdict used: 0.5 × original node-hang distance.</summary>
    public double NakedNodeVacateThreshold { get; set; }

    /// <summary>The move threshold this verdict used: 0.5 × original hang distance when that distance
    /// exceeds the equal-point tolerance, else the very-small node issue length.</summary>
    public double MeaningfulMoveThreshold { get; set; }
}

public static class TrimExtendResolutionVerdict
{
    public const string ReasonCommandFailed = "CommandFailed";
    public const string ReasonResolvedTailVacatedNakedNode = "Resolved_TailVacatedNakedNode";
    public const string ReasonNotResolvedTailAtNakedNode = "NotResolved_TailAtNakedNode";
    public const string ReasonResolvedEndsMatchedMeaningfulMove = "Resolved_EndsMatchedMeaningfulMove";
    public const string ReasonNotResolvedEndsNotMatched = "NotResolved_EndsNotMatched";
    public const string ReasonNotResolvedNoMeaningfulMove = "NotResolved_NoMeaningfulMove";
    public const string ReasonResolvedMeaningfulMoveOnly = "Resolved_MeaningfulMoveOnly";
    public const string ReasonNotResolvedNoEvidence = "NotResolved_NoEvidence";

    /// <summary>The nearest moved endpoint must sit at least half the original node-hang distance from the naked node.</summary>
    public static double NakedNodeVacateThreshold(double originalHangDistance) => 0.5 * originalHangDistance;

    /// <summary>
    /// <c>0.5 × original</c> when the original node-hang distance exceeds the equal-point tolerance, else
    /// <paramref name="verySmallNodeIssueLength"/>.
    /// </summary>
    public static double MeaningfulMoveThreshold(
        double originalHangDistance,
        double equalPointTolerance,
        double verySmallNodeIssueLength) =>
        originalHangDistance > equalPointTolerance
            ? 0.5 * originalHangDistance
            : verySmallNodeIssueLength;

    /// <summary>
    /// The decision, in evidence order:
    /// <list type="number">
    /// <item><description>A recorded naked-node coordinate decides alone: the tail must have vacated by at least
    /// 0.5 × the original hang distance.</description></item>
    /// <item><description>Otherwise, when the end coincidence is known, both must hold — endpoints coincide AND there
    /// was a meaningful endpoint move.</description></item>
    /// <item><description>Otherwise the move test alone.</description></item>
    /// </list>
    /// A failed TRIM/EXTEND command returns unresolved regardless of the other evidence.
    /// </summary>
    public static TrimExtendVerdict Decide(TrimExtendVerdictInput input)
    {
        if (input is null)
            throw new ArgumentNullException(nameof(input));

        // Without a successful command, both coincidence flags are false, even if the line's ends
        // were captured as matched.
        bool coincidenceResult = input.CommandSuccessful && (input.EndsMatched ?? false);
        bool coincidenceKnown = input.CommandSuccessful && input.EndsMatched.HasValue;

        double vacateThreshold = NakedNodeVacateThreshold(input.OriginalHangDistance);
        // Vacating also requires the hang distance to exceed the equal-point tolerance. For a tiny
        // hang, a known naked node can never resolve the issue, even though the move test has its
        // own fallback threshold.
        bool nakedNodeVacated = input.NakedNodeKnown
            && input.OriginalHangDistance > input.EqualPointTolerance
            && input.NearestEndpointToNakedNode >= vacateThreshold;

        // For example, a hang of 0.8 with a tolerance of 0.001 gives a threshold of 0.4. A hang of
        // 0.0005 instead uses VerySmallNodeIssueLength.
        double moveThreshold = MeaningfulMoveThreshold(
            input.OriginalHangDistance,
            input.EqualPointTolerance,
            input.VerySmallNodeIssueLength);
        // A NaN move compares false, so an unknown endpoint never counts as a move.
        bool moveResult = input.StartEndpointMove >= moveThreshold || input.EndEndpointMove >= moveThreshold;

        bool resolved;
        string reason;
        if (!input.CommandSuccessful)
        {
            // The command faulted, so no amount of geometric evidence resolves it.
            resolved = false;
            reason = ReasonCommandFailed;
        }
        else if (input.NakedNodeKnown)
        {
            resolved = nakedNodeVacated;
            reason = nakedNodeVacated
                ? ReasonResolvedTailVacatedNakedNode
                : ReasonNotResolvedTailAtNakedNode;
        }
        else if (coincidenceKnown)
        {
            // When the move also failed, the ends-not-matched reason is reported ahead of the
            // no-move reason.
            resolved = coincidenceResult && moveResult;
            reason = resolved
                ? ReasonResolvedEndsMatchedMeaningfulMove
                : !coincidenceResult
                    ? ReasonNotResolvedEndsNotMatched
                    : ReasonNotResolvedNoMeaningfulMove;
        }
        else
        {
            resolved = moveResult;
            reason = moveResult ? ReasonResolvedMeaningfulMoveOnly : ReasonNotResolvedNoEvidence;
        }

        return new TrimExtendVerdict
        {
            Resolved = resolved,
            Reason = reason,
            EndsMatched = coincidenceResult,
            CoincidenceKnown = coincidenceKnown,
            NakedNodeVacated = nakedNodeVacated,
            MeaningfulEndpointMove = moveResult,
            NakedNodeVacateThreshold = vacateThreshold,
            MeaningfulMoveThreshold = moveThreshold
        };
    }
}
