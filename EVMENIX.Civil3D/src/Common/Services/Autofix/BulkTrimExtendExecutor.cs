using System.Diagnostics;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Resolvers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace EVMENIX.Civil3D.Common.Services.Autofix;

/// <summary>
/// Write boundary for trim/extend autofix: promote → command → verify for one
/// conflict-free chunk.
///
/// <para>
/// <strong>Failure-isolation contract.</strong>
/// If an item faults in a recoverable way, only that item is affected. If an item faults
/// in a way that leaves the transaction stack unusable, the chunk is aborted and every
/// item in it, run or not, is reported as <c>chunk_aborted</c>, so no item is silently dropped.
/// </para>
///
/// <para>
/// The chunk transaction is opened on the <strong>host document</strong> via
/// <c>TransactionContext.StartTransaction(doc, ...)</c>, and each item's transaction is
/// started on that same database, so the whole item sequence shares one database and one
/// transaction manager.
/// </para>
/// </summary>
public static class BulkTrimExtendExecutor
{
  private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

  /// <summary>Skip reason: the issue is no longer active at write time.</summary>
  public const string SkipAlreadyResolved = "already_resolved";

  /// <summary>Skip reason: the two trim/extend curves could not be extracted at write time.</summary>
  public const string SkipCurveExtractionFailed = "curve_extraction_failed";

  /// <summary>Skip reason: one or both mutation curves no longer exist.</summary>
  public const string SkipCurveErased = "curve_erased";

  /// <summary>
  /// Executes trim/extend for <paramref name="issues"/> on the host document's database,
  /// one nested transaction per item. Returns one result per item, in order.
  /// </summary>
  /// <remarks>
  /// <para>
  /// <paramref name="gradingEdges"/> is the promotion reach, resolved once per chunk by the
  /// caller and threaded here so all items read against one population. Pass <c>null</c>
  /// where promotion reach is not needed; an empty list is used instead.
  /// </para>
  /// <para>
  /// <paramref name="onItemComplete"/> fires once per finished item (resolved, not resolved,
  /// or skipped) so callers can stream live progress.
  /// </para>
  /// </remarks>
  /// <param name="doc">The host (foreground) document whose database the chunk runs on.</param>
  /// <param name="issues">Conflict-free chunk of issues to fix.</param>
  /// <param name="buildRequest">Expands one issue into a trim/extend request.</param>
  /// <param name="isIssueStillActive">
  /// Optional write-time validity gate: when supplied and it returns <c>false</c> for an
  /// item, that item is skipped with <see cref="SkipAlreadyResolved"/> and mutates nothing.
  /// When <c>null</c> no gate is applied.
  /// </param>
  public static IReadOnlyList<BulkTrimExtendItemResult> ExecuteChunk(
    Document doc,
    IReadOnlyList<GradingElementPreparationStatus> issues,
    Func<GradingElementPreparationStatus, BulkTrimExtendRequest> buildRequest,
    Func<GradingElementPreparationStatus, bool>? isIssueStillActive,
    IEnumerable<EdgeWrapperBase>? gradingEdges,
    Action<BulkTrimExtendItemResult>? onItemComplete)
  {
    if (doc is null) throw new ArgumentNullException(nameof(doc));
    if (buildRequest is null) throw new ArgumentNullException(nameof(buildRequest));

    var results = new List<BulkTrimExtendItemResult>();
    // A null or empty chunk returns before any transaction is opened, so nothing is committed and
    // the label refresh does not run.
    if (issues is null || issues.Count == 0) return results;

    // When gradingEdges is null, an empty list is used, so promotion always receives a list.
    var edgeList = gradingEdges?.ToList() ?? [];

    // The host document's one database for the whole chunk; every per-item transaction
    // is started on this same database.
    var database = doc.Database;
    if (database?.TransactionManager is null)
      throw new InvalidOperationException(
        "Bulk autofix has no active document database.");

    // True only when the per-item transactions ran to completion. Gates the label-event
    // refresh so a faulted chunk does not trigger it.
    bool chunkCompleted = false;
    using (var commitTr =
      TransactionContext.StartTransaction(doc, "BulkAutofix.TrimExtendChunk"))
    {
      try
      {
        // The chunk transaction is the top transaction on the host document's
        // TransactionManager; it is handed to each item for endpoint reads.
        var currentTransaction = database.TransactionManager.TopTransaction;

        foreach (var issue in issues)
        {
          BulkTrimExtendItemResult itemResult = ExecuteItem(
            doc, database, currentTransaction, issue,
            buildRequest, isIssueStillActive, edgeList);

          results.Add(itemResult);
          onItemComplete?.Invoke(itemResult);
        }

        commitTr.Complete();
        chunkCompleted = true;
      }
      catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
      {
        commitTr.Abort();
        _logger.LogError(
          "BulkTrimExtendExecutor.ExecuteChunk",
          "Chunk aborted after an item fault", ex, null);

        // Re-mark already-returned item results as aborted (they did not persist).
        foreach (var r in results)
        {
          r.Resolved = false;
          r.Outcome = "chunk_aborted";
          r.Reason = ex.Message;
          r.Exception = r.Exception ?? ex;
        }

        // Append results for every remaining (not-yet-run) issue in the chunk.
        foreach (var issue in issues.Skip(results.Count))
        {
          results.Add(new BulkTrimExtendItemResult
          {
            Issue = issue,
            Outcome = "chunk_aborted",
            Reason = ex.Message,
            Exception = ex,
          });
        }
      }
    }

    // Refresh the label-event wiring once for the whole chunk rather than per item.
    if (chunkCompleted)
    {
      try
      {
        LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
      }
      catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
      {
        _logger.LogError(
          "BulkTrimExtendExecutor.ExecuteChunk",
          "Error refreshing label event handlers after bulk chunk", ex, null);
      }
    }

    return results;
  }

  /// <summary>
  /// Promote → command → verify for one issue, isolated in its own nested transaction.
  /// Recoverable faults are captured into <see cref="BulkTrimExtendItemResult"/>; a
  /// transaction that cannot be closed or disposed is rethrown so the chunk aborts.
  /// </summary>
  private static BulkTrimExtendItemResult ExecuteItem(
    Document doc,
    Database database,
    Transaction? hostTr,
    GradingElementPreparationStatus issue,
    Func<GradingElementPreparationStatus, BulkTrimExtendRequest> buildRequest,
    Func<GradingElementPreparationStatus, bool>? isIssueStillActive,
    List<EdgeWrapperBase> edgeList)
  {
    var stopwatch = Stopwatch.StartNew();
    var result = new BulkTrimExtendItemResult { Issue = issue };

    // Write-time validity gate: an issue already healed by an earlier neighbouring
    // trim/extend is skipped untouched.
    if (isIssueStillActive is not null && !isIssueStillActive(issue))
      return Skip(result, SkipAlreadyResolved, stopwatch);

    BulkTrimExtendRequest request;
    try
    {
      request = buildRequest(issue);
    }
    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
    {
      return Fault(result, ex, stopwatch);
    }

    if (request is null)
      return Skip(result, SkipCurveExtractionFailed, stopwatch);

    result.AssociatedEdge = request.AssociatedEdge;
    result.Command = request.Command;

    if (!string.IsNullOrWhiteSpace(request.SkipReason))
      return Skip(result, request.SkipReason, stopwatch);

    // The geometry command indexes exactly two curves, so any other count is treated as a failed
    // extraction rather than an error.
    if (request.CurveIds is null || request.CurveIds.Count != 2)
      return Skip(result, SkipCurveExtractionFailed, stopwatch);

    // Validity is checked before any transaction opens, so an erased curve skips the item without
    // starting a nested transaction.
    if (request.CurveIds.Any(id => id.IsNull || !id.IsValid || id.IsErased))
      return Skip(result, SkipCurveErased, stopwatch);

    // The endpoints are captured before any mutation, so the start and end moves measure only what
    // this item's command changed. If this read fails, both moves become NaN.
    var originalVerificationSucceeded = TryReadEdgeEndpoints(
      database,
      hostTr,
      request.AssociatedEdge,
      out var originalStart,
      out var originalEnd);

    HangingIssueResolver.TrimExtendResult? geometryResult = null;
    Exception? callFailure = null;

    // Open the per-item transaction on the same database as the chunk transaction, so
    // every transaction in this chain shares one TransactionManager.
    var itemTr = database.TransactionManager.StartTransaction();

    // Without a real transaction the document transaction stack is unusable; fail the
    // chunk loudly instead of corrupting it.
    if (itemTr is null)
      throw new InvalidOperationException(
        "AutoCAD did not return a nested transaction for the bulk autofix item; the document " +
        "transaction stack is unusable.");

    // The transaction is always disposed deterministically; close and dispose failures
    // are rethrown below so the chunk aborts.
    Exception? itemCloseFailure = null;
    Exception? itemDisposeFailure = null;
    try
    {
      try
      {
        // Promote curves that are not already project-coded features, then run the
        // geometry command.
        HangingIssueAutofixService.PromoteCurvesInTransaction(
          itemTr, doc, request.CurveIds, edgeList);

        geometryResult = RunGeometryCommand(request);
      }
      catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
      {
        callFailure = ex;
      }

      // A command can return without throwing and still fail, so Success and a PromptStatus of OK
      // are both required before the item's edits are committed; anything short of that rolls the
      // item back.
      if (callFailure is not null || geometryResult is null || !geometryResult.Success ||
          geometryResult.Status != PromptStatus.OK)
      {
        itemTr.Abort();
      }
      else
      {
        itemTr.Commit();
      }
    }
    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
    {
      itemCloseFailure = ex;
    }
    finally
    {
      // Disposal runs even when the commit or abort throws. Its failure is captured here and only
      // rethrown after the close failure has been checked, so the close failure is the one
      // reported when both happen.
      itemDisposeFailure = TransactionDisposal.SafeDispose(itemTr);
    }

    // A close failure is rethrown instead of being recorded as a fault, because a nested
    // transaction that could neither commit nor abort leaves the stack unusable for the next item,
    // so the chunk has to abort.
    if (itemCloseFailure is not null)
      throw new InvalidOperationException(
        "The nested bulk autofix transaction could not be closed.", itemCloseFailure);

    if (itemDisposeFailure is not null)
      throw new InvalidOperationException(
        "Failed to dispose the nested bulk autofix transaction.", itemDisposeFailure);

    // Call failures are reported only after the transaction has been closed and disposed, so a
    // faulted item has already been rolled back before it returns.
    if (callFailure is not null)
      return Fault(result, callFailure, stopwatch);

    result.CommandSucceeded = geometryResult is not null && geometryResult.Success &&
      geometryResult.Status == PromptStatus.OK;
    result.EndsMatched = geometryResult?.EndsMatched;

    Point3d post = default;
    Point3d finalEndpoint = default;
    var reverificationSucceeded = result.CommandSucceeded && TryReadEdgeEndpoints(
      database,
      hostTr,
      request.AssociatedEdge,
      out post,
      out finalEndpoint);

    // The nearest-endpoint reading needs a known hang node and a successful post-command read.
    // Without both, NaN is passed and NakedNodeKnown is false, so the verdict does not use a
    // made-up distance.
    bool reverificationReadback = request.HangNodeReferenceWcs.HasValue &&
      result.CommandSucceeded &&
      reverificationSucceeded;

    TrimExtendVerdict verdict = TrimExtendResolutionVerdict.Decide(
      new TrimExtendVerdictInput
      {
        CommandSuccessful = result.CommandSucceeded,
        EndsMatched = geometryResult?.EndsMatched,
        NakedNodeKnown = reverificationReadback,
        NearestEndpointToNakedNode = reverificationReadback
          ? Math.Min(
              post.DistanceTo(request.HangNodeReferenceWcs!.Value),
              finalEndpoint.DistanceTo(request.HangNodeReferenceWcs!.Value))
          : double.NaN,
        OriginalHangDistance = request.OriginalHangDistance,
        StartEndpointMove = originalVerificationSucceeded && reverificationSucceeded
          ? originalStart.DistanceTo(post)
          : double.NaN,
        EndEndpointMove = originalVerificationSucceeded && reverificationSucceeded
          ? originalEnd.DistanceTo(finalEndpoint)
          : double.NaN,
        EqualPointTolerance = DocumentManager.GlobalEqualPointTolerance,
        VerySmallNodeIssueLength = DocumentManager.VerySmallNodeIssueLengthToFlag,
      });

    stopwatch.Stop();
    result.DurationMs = stopwatch.ElapsedMilliseconds;
    result.Resolved = verdict.Resolved;
    result.Outcome = verdict.Resolved ? "resolved" : "not_resolved";
    // When the command fails, its own error message is preferred over the verdict text, because it
    // explains why nothing changed.
    result.Reason = result.CommandSucceeded
      ? verdict.Reason
      : geometryResult?.ErrorMessage ?? verdict.Reason;

    return result;
  }

  /// <summary>
  /// Runs the geometry command: an underhang (without overhang) is extended to the
  /// intersection, everything else is shortened at the intersection.
  /// </summary>
  private static HangingIssueResolver.TrimExtendResult RunGeometryCommand(
    BulkTrimExtendRequest request)
  {
    string lower = request.DescriptionLower ?? string.Empty;
    // Only a description containing "underhang" and not "overhang" is extended; a null or empty
    // description, or one naming both kinds, falls through to shortening.
    bool isOverhang = lower.Contains("overhang") ||
      !lower.Contains("underhang");

    return isOverhang
      ? HangingIssueResolver.ShortenCurveAtIntersection(
          request.CurveIds![0],
          request.CurveIds[1],
          request.AssociatedEdge,
          request.HangNodeReferenceWcs)
      : HangingIssueResolver.ExtendCurveToIntersection(
          request.CurveIds![0],
          request.CurveIds[1],
          request.AssociatedEdge,
          request.HangNodeReferenceWcs);
  }

  /// <summary>
  /// Reads an edge's world-space endpoints. Returns <c>false</c> when the edge cannot be
  /// read (the caller then treats the move reading as unknown rather than fabricating one).
  /// <para>
  /// For geometry that comes from a block insert, the curve is read from its owner block
  /// and mapped to world space with the edge's <c>BlockDefinitionToWorld</c> matrix,
  /// unless the owner block is a layout.
  /// </para>
  /// <para>
  /// Uses the caller's <paramref name="hostTr"/> when the edge's database matches
  /// <paramref name="hostDatabase"/>; otherwise a short-lived transaction on the edge's
  /// own database is opened and aborted.
  /// </para>
  /// </summary>
  private static bool TryReadEdgeEndpoints(
    Database hostDatabase, Transaction? hostTr, EdgeWrapperBase edge,
    out Point3d startPoint, out Point3d endPoint)
  {
    startPoint = default;
    endPoint = default;

    if (edge is null || edge.ObjectId.IsNull || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
    {
      return false;
    }

    try
    {
      var edgeDatabase = edge.ObjectId.Database;
      if (edgeDatabase is null) return false;

      // Reusing the host transaction lets the read see this chunk's uncommitted edits. A new
      // transaction is opened only for an edge that lives in another database.
      if (ReferenceEquals(edgeDatabase, hostDatabase) && hostTr is not null)
        return TryReadEdgeEndpointsCore(hostTr, edge, out startPoint, out endPoint);

      var tr = edgeDatabase.TransactionManager.StartTransaction();
      try
      {
        bool result = TryReadEdgeEndpointsCore(tr, edge, out startPoint, out endPoint);
        // The read makes no changes, so the transaction is aborted rather than committed.
        tr.Abort();
        return result;
      }
      finally
      {
        TransactionDisposal.SafeDispose(tr);
      }
    }
    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
    {
      _logger.LogError(
        "BulkTrimExtendExecutor.TryReadEdgeEndpoints", "Failed to read edge endpoints", ex, null);
      return false;
    }
  }

  /// <summary>
  /// Returns false when the id does not open as a Curve or the curve is erased, leaving both points
  /// at default.
  /// </summary>
  private static bool TryReadEdgeEndpointsCore(
    Transaction tr, EdgeWrapperBase edge, out Point3d startPoint, out Point3d endPoint)
  {
    startPoint = default;
    endPoint = default;

    if (tr.GetObject(edge.ObjectId, OpenMode.ForRead, false) is not Curve curve ||
        curve.IsErased)
    {
      return false;
    }

    var ownerBlock = tr.GetObject(curve.BlockId, OpenMode.ForRead, false)
      as BlockTableRecord;

    // An owner that is a layout means the curve is already in world space, so applying the block
    // transform again would displace it. A missing owner is treated as block-definition geometry.
    bool useBlockDefinitionMapping =
      edge.IsGeometryFromBlockInsert &&
      (ownerBlock is null || !ownerBlock.IsLayout);

    if (useBlockDefinitionMapping)
    {
      // The transform is applied to a disposable clone so the database curve opened for read is
      // never modified.
      using var curveCopy = (Curve)curve.Clone();
      curveCopy.TransformBy(edge.BlockDefinitionToWorld);
      startPoint = curveCopy.StartPoint;
      endPoint = curveCopy.EndPoint;
      return true;
    }

    startPoint = curve.StartPoint;
    endPoint = curve.EndPoint;
    return true;
  }

  private static BulkTrimExtendItemResult Skip(
    BulkTrimExtendItemResult result, string reason, Stopwatch stopwatch)
  {
    stopwatch.Stop();
    result.DurationMs = stopwatch.ElapsedMilliseconds;
    result.Resolved = false;
    result.Outcome = "skipped";
    result.Reason = reason;
    return result;
  }

  private static BulkTrimExtendItemResult Fault(
    BulkTrimExtendItemResult result, Exception exception, Stopwatch stopwatch)
  {
    stopwatch.Stop();
    result.DurationMs = stopwatch.ElapsedMilliseconds;
    result.Resolved = false;
    result.Outcome = "faulted";
    result.Reason = exception?.Message;
    result.Exception = exception;
    return result;
  }
}
