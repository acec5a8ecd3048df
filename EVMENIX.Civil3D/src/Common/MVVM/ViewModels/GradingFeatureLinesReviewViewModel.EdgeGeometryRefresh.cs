/*
 * Keeps the review panel's cached edge wrappers in step with the drawing and routes messages from
 * the hosted web view. After a fix, SchedulePostFixViewerRefresh increments the shared
 * _pendingDrawingRefreshToken, aborts any earlier pending dispatcher operation and queues
 * RunPostFixManagedViewerRedraw at Background priority. The redraw only flushes graphics while its
 * token is still the latest. The collection helpers match wrappers in _gradingLotLines by HandleId
 * and re-read endpoints from the database through RefreshEdgeGeometry, which reuses the ambient
 * top transaction or opens its own. ProcessWebMessageFromHost deserializes JSON, drops messages
 * during teardown, queues interaction types as commands and handles the rest inline.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Exception = System.Exception;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;
using Commands.Production;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Threading;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
	public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
	{
		/// <summary>
		/// Returns true only when FlushGraphics and UpdateScreen both ran. The gates are checked in
		/// order: disposed, bulk autofix or stale token, then no active document, then a document
		/// name different from _documentTraceKey, then a command in progress. Each skip records its
		/// own trace event and returns false. The first gate reports a bulk autofix as
		/// "superseded".
		/// </summary>
		private bool RunPostFixManagedViewerRedraw(string traceSessionId, string reason, int refreshToken)
		{
			// SchedulePostFixViewerRefresh increments the token for every request. If refreshes 4
			// and 5 are both queued, the call carrying 4 reads 5 here and skips, so only the
			// newest request redraws.
			if (_disposed || _bulkAutofixInProgress || refreshToken != Volatile.Read(ref _pendingDrawingRefreshToken))
			{
				RecordAutofixUiTraceEvent(traceSessionId, "viewer_managed_redraw_skipped", "post_fix_ui", null, "skipped", null, new Dictionary<string, object>
				{
					{ "reason", _disposed ? "disposed" : "superseded" },
					{ "refresh_token", refreshToken }
				});
				return false;
			}

			try
			{
				Document doc = DocumentManager.ActiveDocument;
				if (doc == null || doc.IsDisposed)
				{
					RecordAutofixUiTraceEvent(traceSessionId, "viewer_managed_redraw_skipped", "post_fix_ui", null, "skipped", null, new Dictionary<string, object>
					{
						{ "reason", reason ?? string.Empty },
						{ "refresh_token", refreshToken },
						{ "skip_reason", "no_active_document" }
					});
					return false;
				}

				string activeDocumentName = doc.Name ?? string.Empty;
				// The name is compared case-insensitively. An empty or whitespace trace key also
				// counts as a changed document, so no redraw runs when no document name was
				// recorded.
				if (string.IsNullOrWhiteSpace(_documentTraceKey)
					|| !string.Equals(_documentTraceKey, activeDocumentName, StringComparison.OrdinalIgnoreCase))
				{
					RecordAutofixUiTraceEvent(traceSessionId, "viewer_managed_redraw_skipped", "post_fix_ui", null, "skipped", null, new Dictionary<string, object>
					{
						{ "reason", reason ?? string.Empty },
						{ "refresh_token", refreshToken },
						{ "skip_reason", "active_document_changed" },
						{ "expected_document_name", _documentTraceKey ?? string.Empty },
						{ "active_document_name", activeDocumentName }
					});
					return false;
				}

				// A running command blocks the redraw unless the reason is a manual edge viewer
				// refresh and the command is a manual CAD edit. The completed trace's allowed flag
				// is therefore true exactly when that exception let the redraw through.
				string commandInProgress = doc.CommandInProgress;
				if (!string.IsNullOrWhiteSpace(commandInProgress)
					&& !(IsManualEdgeViewerRefreshReason(reason) && IsManualCadEditCommand(commandInProgress)))
				{
					RecordAutofixUiTraceEvent(traceSessionId, "viewer_managed_redraw_skipped", "post_fix_ui", null, "skipped", null, new Dictionary<string, object>
					{
						{ "reason", reason ?? string.Empty },
						{ "refresh_token", refreshToken },
						{ "skip_reason", "command_in_progress" },
						{ "command_in_progress", commandInProgress }
					});
					return false;
				}

				DocumentManager.FlushGraphics();
				Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
				RecordAutofixUiTraceEvent(traceSessionId, "viewer_managed_redraw_complete", "post_fix_ui", null, "completed", null, new Dictionary<string, object>
				{
					{ "reason", reason ?? string.Empty },
					{ "refresh_token", refreshToken },
					{ "graphics_flush", true },
					{ "screen_update", true },
					{ "refresh_api", "FlushGraphics+UpdateScreen" },
					{ "command_in_progress", commandInProgress ?? string.Empty },
					{ "allowed_during_manual_edit_command", !string.IsNullOrWhiteSpace(commandInProgress) }
				});
				return true;
			}
			catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
			{
				RecordAutofixUiTraceEvent(traceSessionId, "viewer_managed_redraw_fault", "post_fix_ui", null, "faulted", ex, new Dictionary<string, object>
				{
					{ "reason", reason ?? string.Empty },
					{ "refresh_token", refreshToken }
				});
				_logger.LogError("SimplifiedGradingReviewViewModel.RunPostFixManagedViewerRedraw",
					"Failed to run post-fix managed viewer redraw",
					ex,
					new Dictionary<string, object>
					{
						{ "Reason", reason ?? string.Empty },
						{ "RefreshToken", refreshToken }
					});
				return false;
			}
		}

		/// <summary>
		/// onComplete runs at most once, whichever path ends the workflow: after the dispatched
		/// redraw, when no usable dispatcher exists, on a scheduling fault, or through the callback
		/// handed to the registration.
		/// </summary>
		private void SchedulePostFixViewerRefresh(string traceSessionId, string reason, Action onComplete = null)
		{
			string viewerRefreshTraceSessionId = traceSessionId;
			string viewerRefreshReason = reason;
			// Incrementing before queuing makes any redraw still carrying an older token fail its
			// check in RunPostFixManagedViewerRedraw.
			int viewerRefreshToken = Interlocked.Increment(ref _pendingDrawingRefreshToken);
			// Any earlier pending operation is aborted as superseded before the new one is queued.
			Action supersededCompletion = AbortPendingViewerRefreshDispatcherOperation(
				"superseded",
				viewerRefreshTraceSessionId,
				viewerRefreshToken,
				true);
			// This captured local is shared by every closure below and acts as the once-only flag.
			int viewerRefreshCompletionInvoked = 0;

			void CompleteViewWorkflowOnce()
			{
				// CompareExchange flips 0 to 1 only for the first caller. Later calls see 1 and
				// return without invoking onComplete again.
				if (Interlocked.CompareExchange(ref viewerRefreshCompletionInvoked, 1, 0) != 0)
				{
					return;
				}

				onComplete?.Invoke();
			}

			// Runs on the dispatcher: redraws for this refresh's token, then clears the
			// registration and completes the workflow.
			void SubmitViewerRefresh()
			{
				// The finally block clears the registration for this token and completes the
				// workflow even if the redraw throws.
				try
				{
					RunPostFixManagedViewerRedraw(viewerRefreshTraceSessionId, viewerRefreshReason, viewerRefreshToken);
				}
				finally
				{
					CompletePendingViewerRefreshDispatcherOperation(viewerRefreshToken);
					CompleteViewWorkflowOnce();
				}
			}

			RecordAutofixUiTraceEvent(viewerRefreshTraceSessionId, "viewer_refresh_scheduled", "post_fix_ui", null, "scheduled", null, new Dictionary<string, object>
			{
				{ "reason", viewerRefreshReason ?? string.Empty },
				{ "refresh_token", viewerRefreshToken }
			});

			try
			{
				// The captured owning dispatcher is preferred, and the application dispatcher is
				// the fallback. A dispatcher that has begun or finished shutting down is treated
				// as absent.
				Dispatcher dispatcher = _owningUiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
				if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
				{
					RecordAutofixUiTraceEvent(viewerRefreshTraceSessionId, "viewer_refresh_dispatch_queued", "post_fix_ui", null, "queued", null, new Dictionary<string, object>
					{
						{ "reason", viewerRefreshReason ?? string.Empty },
						{ "refresh_token", viewerRefreshToken },
						{ "execution_path", dispatcher.CheckAccess() ? "captured_dispatcher_deferred" : "captured_dispatcher" }
					});
					// Background priority lets pending input and rendering work run before the
					// redraw.
					DispatcherOperation dispatcherOperation = dispatcher.BeginInvoke(new Action(SubmitViewerRefresh), DispatcherPriority.Background);
					RegisterPendingViewerRefreshDispatcherOperation(
						dispatcherOperation,
						viewerRefreshTraceSessionId,
						viewerRefreshReason,
						viewerRefreshToken,
						CompleteViewWorkflowOnce);
				}
				else
				{
					// Without a dispatcher no redraw happens, but the workflow is still completed
					// so the caller is not left waiting.
					RecordAutofixUiTraceEvent(viewerRefreshTraceSessionId, "viewer_refresh_skipped", "post_fix_ui", null, "skipped", null, new Dictionary<string, object>
					{
						{ "reason", viewerRefreshReason ?? string.Empty },
						{ "refresh_token", viewerRefreshToken },
						{ "skip_reason", "no_ui_dispatcher" }
					});
					CompleteViewWorkflowOnce();
				}
			}
			catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
			{
				RecordAutofixUiTraceEvent(viewerRefreshTraceSessionId, "viewer_refresh_fault", "post_fix_ui", null, "faulted", ex, new Dictionary<string, object>
				{
					{ "reason", viewerRefreshReason ?? string.Empty },
					{ "refresh_token", viewerRefreshToken }
				});
				_logger.LogError("SimplifiedGradingReviewViewModel.SchedulePostFixViewerRefresh",
					"Failed to queue deterministic viewer refresh",
					ex,
					new Dictionary<string, object>
					{
						{ "Reason", viewerRefreshReason ?? string.Empty },
						{ "RefreshToken", viewerRefreshToken }
					});
				// A failure while queuing still completes the workflow once.
				CompleteViewWorkflowOnce();
			}
		}

		/// <summary>
		/// Replaces the first entry whose HandleId matches ordinally with the given wrapper
		/// instance. When no entry matches, nothing is added and nothing is logged. Passing
		/// refreshGeometry false skips the database read.
		/// </summary>
		private void UpdateEdgeInCollection(EdgeWrapperBase edge, bool refreshGeometry = true)
		{
			int index = _gradingLotLines.FindIndex(e => e is EdgeWrapperBase edgeWrapper
				&& string.Equals(edgeWrapper.HandleId, edge.HandleId, StringComparison.Ordinal));

			if (index >= 0)
			{
				if (refreshGeometry)
				{
					RefreshEdgeGeometry(edge);
				}

				_gradingLotLines[index] = edge;
				_logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateEdgeInCollection",
					refreshGeometry
						? "Updated edge in collection with refreshed geometry from AutoCAD"
						: "Updated edge in collection without geometry refresh (undo-safe path)",
					new Dictionary<string, object> {
						{ "EdgeId", edge.ObjectId.Handle.ToString() },
						{ "CollectionIndex", index },
						{ "RefreshGeometry", refreshGeometry }
					});
			}
		}

		/// <summary>
		/// Overwrites the wrapper's cached endpoints, node positions and arc or circle fields with
		/// the current database entity. A null, invalid or erased ObjectId returns after logging.
		/// All exceptions, critical ones included, are logged and swallowed, so callers continue
		/// with whatever fields were already written.
		/// </summary>
		private void RefreshEdgeGeometry(EdgeWrapperBase edge)
		{
			if (edge == null || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
			{
				_logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry",
					"Edge is invalid or erased - cannot refresh",
					new Dictionary<string, object> {
						{ "EdgeId", edge?.ObjectId.Handle.ToString() ?? "null" },
						{ "IsValid", edge?.ObjectId.IsValid ?? false },
						{ "IsErased", edge?.ObjectId.IsErased ?? true }
					});
				return;
			}

			// Read CURRENT geometry from AutoCAD entity
			// The wrapper caches geometry, but the AutoCAD entity is single source of truth
			// This is especially important when user manually edits the line
			try
			{
				// The old endpoints are captured before they are overwritten so the success log
				// can show both values.
				Point3dWrapper oldStartPoint = edge.StartPoint;
				Point3dWrapper oldEndPoint = edge.EndPoint;

				void UpdateFromCurve(Curve curve)
				{
					if (curve == null || curve.IsErased)
					{
						_logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry",
							"Current curve is null or erased - cannot refresh geometry",
							new Dictionary<string, object> { { "EdgeId", edge.ObjectId.Handle.ToString() } });
						return;
					}

					// Get current endpoints from AutoCAD entity.
					Point3dWrapper newStartPoint = new Point3dWrapper(
						curve.StartPoint.X,
						curve.StartPoint.Y,
						curve.StartPoint.Z);
					Point3dWrapper newEndPoint = new Point3dWrapper(
						curve.EndPoint.X,
						curve.EndPoint.Y,
						curve.EndPoint.Z);

					// The edge endpoints and the nodes' OriginalPosition are set to the same new
					// instances.
					edge.StartPoint = newStartPoint;
					edge.EndPoint = newEndPoint;

					if (edge.StartNode != null)
					{
						edge.StartNode.OriginalPosition = newStartPoint;
					}

					if (edge.EndNode != null)
					{
						edge.EndNode.OriginalPosition = newEndPoint;
					}

					// Extension distances are normalized against the new endpoints, so an
					// intersection that now sits on an endpoint reads as zero distance.
					NormalizeExtensionInfoDistances(edge, newStartPoint, newEndPoint);

					// Update additional properties for specific curve types
					if (edge is ArcEdgeWrapper arcWrapper && curve is Arc arcCurve)
					{
						arcWrapper.Center = arcCurve.Center;
						arcWrapper.Radius = arcCurve.Radius;
						arcWrapper.StartAngle = arcCurve.StartAngle;
						arcWrapper.EndAngle = arcCurve.EndAngle;
						arcWrapper.StartParam = arcCurve.StartParam;
						arcWrapper.EndParam = arcCurve.EndParam;
					}
					else if (edge is CircleEdgeWrapper circleWrapper && curve is Circle circleCurve)
					{
						circleWrapper.Center = circleCurve.Center;
						circleWrapper.Radius = circleCurve.Radius;
					}

					_logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry",
						"Successfully refreshed edge geometry from AutoCAD",
						new Dictionary<string, object>
						{
							{ "EdgeId", edge.ObjectId.Handle.ToString() },
							{ "OldStartPoint", $"({oldStartPoint.X:F3}, {oldStartPoint.Y:F3}, {oldStartPoint.Z:F3})" },
							{ "NewStartPoint", $"({newStartPoint.X:F3}, {newStartPoint.Y:F3}, {newStartPoint.Z:F3})" },
							{ "OldEndPoint", $"({oldEndPoint.X:F3}, {oldEndPoint.Y:F3}, {oldEndPoint.Z:F3})" },
							{ "NewEndPoint", $"({newEndPoint.X:F3}, {newEndPoint.Y:F3}, {newEndPoint.Z:F3})" }
						});
				}

				// A null transaction or an object that is not a Curve returns silently, leaving
				// the wrapper untouched without a log entry.
				void RefreshFromDb(Transaction tr)
				{
					if (tr == null)
					{
						return;
					}

					// Read CURRENT entity from DB.
					var curveFromDb = tr.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
					if (curveFromDb == null)
					{
						return;
					}

					// The owning record's IsLayout flag separates model or paper space entities
					// from block definition contents.
					var btr = (BlockTableRecord)tr.GetObject(curveFromDb.BlockId, OpenMode.ForRead);
					bool isLayoutSpacePreview = (btr != null && btr.IsLayout);

					// Only apply BlockDefinition->World for block-inserted geometry.
					// Layout preview geometry is already in WCS.
					if (edge.IsGeometryFromBlockInsert && !isLayoutSpacePreview)
					{
						// The transform is applied to a disposable clone, so the entity opened
						// ForRead is never modified. The using block disposes the clone after the
						// wrapper is updated.
						using (var temp = (Curve)curveFromDb.Clone())
						{
							temp.TransformBy(edge.BlockDefinitionToWorld);
							UpdateFromCurve(temp);
						}
					}
					else
					{
						UpdateFromCurve(curveFromDb);
					}
				}

				Document doc = DocumentManager.ActiveDocument;
				// An existing top transaction is reused. Only when none exists does the method
				// start its own through TransactionContext, read its top transaction and complete
				// it.
				Transaction topTransaction = doc?.Database?.TransactionManager?.TopTransaction;
				if (topTransaction == null)
				{
					_logger.LogOperation("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry",
						"Opening owned read transaction for geometry refresh",
						new Dictionary<string, object>
						{
							{ "EdgeId", edge?.ObjectId.Handle.ToString() ?? "null" },
							{ "EdgeType", edge?.GetType().Name ?? "null" }
						});

					using (var readTransactionContext = TransactionContext.StartTransaction(doc, "ReviewManualEdgeRefresh"))
					{
						Transaction readTransaction = doc?.Database?.TransactionManager?.TopTransaction;
						RefreshFromDb(readTransaction);
						readTransactionContext.Complete();
					}
				}
				else
				{
					// Keep geometry refresh on the ambient transaction rather than opening another DB transaction.
					RefreshFromDb(topTransaction);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("SimplifiedGradingReviewViewModel.RefreshEdgeGeometry",
					"Error refreshing edge geometry from AutoCAD",
					ex,
					new Dictionary<string, object>
					{
						{ "EdgeId", edge?.ObjectId.Handle.ToString() ?? "null" },
						{ "EdgeType", edge?.GetType().Name ?? "null" }
					});
			}
		}

		/// <summary>
		/// Sums the updates from ten extension lists and logs only when at least one distance
		/// changed.
		/// </summary>
		private void NormalizeExtensionInfoDistances(EdgeWrapperBase edge, Point3dWrapper startPoint, Point3dWrapper endPoint)
		{
			if (edge == null || startPoint == null || endPoint == null) return;

			int updated =
				NormalizeExtensionInfoDistances(edge.EdgeOfPavementExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.RightOfWaysExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.SidewalkExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.CurbExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.PropertyLineExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.PondTopOfBankExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.LimitOfGradeExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.LimitOfExclusionExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.BasinExtensionInfo, startPoint, endPoint) +
				NormalizeExtensionInfoDistances(edge.CLExtensionInfo, startPoint, endPoint);

			if (updated <= 0) return;

			_logger.LogOperation("SimplifiedGradingReviewViewModel.NormalizeExtensionInfoDistances",
				"Normalized extension distances at refreshed endpoints",
				new Dictionary<string, object>
				{
					{ "EdgeId", edge.ObjectId.Handle.ToString() },
					{ "UpdatedCount", updated }
				});
		}

		/// <summary>
		/// Sets ClosestDistance to 0 for each entry whose closest intersection lies within the
		/// global point tolerance of either endpoint. Example: with tolerance 0.001 and distance
		/// 2.5, a point 0.0004 from the new start becomes 0 and counts as one. Null entries,
		/// entries without an intersection and distances already within tolerance are skipped, so
		/// an entry is never counted twice.
		/// </summary>
		private int NormalizeExtensionInfoDistances(List<ExtensionInfo> extensionInfos, Point3dWrapper startPoint, Point3dWrapper endPoint)
		{
			if (extensionInfos == null) return 0;

			int updated = 0;
			double tolerance = DocumentManager.GlobalEqualPointTolerance;
			var start = startPoint.GetAutocadPoint3d();
			var end = endPoint.GetAutocadPoint3d();

			foreach (ExtensionInfo extensionInfo in extensionInfos)
			{
				var closestPoint = extensionInfo?.ClosestIntersection?.OriginalPosition;
				if (closestPoint == null || extensionInfo.ClosestDistance <= tolerance)
				{
					continue;
				}

				var extensionPoint = closestPoint.GetAutocadPoint3d();
				bool atEndpoint = extensionPoint.DistanceTo(start) <= tolerance
					|| extensionPoint.DistanceTo(end) <= tolerance;

				if (!atEndpoint)
				{
					continue;
				}

				extensionInfo.ClosestDistance = 0;
				updated++;
			}

			return updated;
		}

		private void RemoveEdgeFromCollection(EdgeWrapperBase edge)
		{
			// Every entry with the same HandleId is removed. The log records the count even when
			// it is zero.
			int removed = _gradingLotLines.RemoveAll(e => e is EdgeWrapperBase edgeWrapper
				&& string.Equals(edgeWrapper.HandleId, edge.HandleId, StringComparison.Ordinal));
			_logger.LogOperation("SimplifiedGradingReviewViewModel.RemoveEdgeFromCollection", "Removed edge from collection",
				new Dictionary<string, object> { { "EdgeId", edge.ObjectId.Handle.ToString() }, { "RemovedCount", removed } });
		}

		/// <summary>
		/// An edge already present by HandleId is left as it is and not refreshed. A new edge is
		/// refreshed from the database before it is appended.
		/// </summary>
		private void AddEdgeToCollection(EdgeWrapperBase edge)
		{
			// Only add if not already in collection
			if (!_gradingLotLines.Any(e => e is EdgeWrapperBase edgeWrapper
				&& string.Equals(edgeWrapper.HandleId, edge.HandleId, StringComparison.Ordinal)))
			{
				// Refresh geometry before adding to ensure we have the most current position
				RefreshEdgeGeometry(edge);
				_gradingLotLines.Add(edge);
				_logger.LogOperation("SimplifiedGradingReviewViewModel.AddEdgeToCollection", "Added edge to collection with refreshed geometry",
					new Dictionary<string, object> { { "EdgeId", edge.ObjectId.Handle.ToString() }, { "CollectionSize", _gradingLotLines.Count } });
			}
		}
		/// <summary>
		/// Whitespace messages and JSON that deserializes to null are dropped silently. The JSON
		/// call itself is not guarded, so a deserialization exception reaches the caller.
		/// </summary>
		public override void ProcessWebMessageFromHost(string message)
		{
			if (string.IsNullOrWhiteSpace(message))
				return;

			var eventData = JsonConvert.DeserializeObject<EventData>(message);
			if (eventData == null)
				return;

			if (ShouldIgnoreReviewWebMessage(eventData.Type))
			{
				RecordAutofixUiTraceEvent(null, "review_web_message_ignored", "review_interaction", null, "teardown_or_disposed", null,
					new Dictionary<string, object>
					{
						{ "event_type", eventData.Type ?? string.Empty },
						{ "disposed", _disposed },
						{ "is_cleaning_up", _isCleaningUp },
						{ "entire_panel_closed", GradingStateManager.EntirePanelClosed },
						{ "review_teardown_in_progress", ZoomHelpers.IsReviewTeardownInProgress },
						{ "document_close_or_shutdown_in_progress", DocumentManager.IsDocumentCloseOrShutdownInProgress }
					});
				return;
			}

			RecordAutofixUiTraceEvent(null, "review_web_message_received", "review_interaction", null, "received", null,
				new Dictionary<string, object>
				{
					{ "event_type", eventData.Type ?? string.Empty },
					{ "has_object_payload", eventData.Object != null },
					{ "has_value_payload", eventData.Value }
				});

			// Interaction types are turned into queued commands first, so Focus, AutoFix, Dismiss,
			// DismissAll, AutoFixAll and UpdateIssueOrder never reach the switch below.
			if (TryCreateReviewInteractionCommand(eventData, out ReviewInteractionCommand command))
			{
				LogQueuedReviewInteractionCommand(command);
				QueueReviewInteractionCommand(command);
				return;
			}

			switch (eventData.Type)
			{
				case "Reprocess":
					OnReprocessErrors(eventData.Value);
					break;
				case "Submit":
					// The submit task is handed to QueueBackgroundTask instead of being awaited,
					// so this method returns before the submission finishes.
					QueueBackgroundTask(OnSubmitAsync(eventData.Object), "OnSubmit");
					break;
				case "SetAutoFocus":
					OnSetAutoFocus(eventData.Value);
					break;
				case "Close":
					OnWindowCloseRequested(null, null);
					break;
				case "Clear2DReview":
					// Cleanup runs as a background task without waiting for a pending state
					// publish and disposes the panel when it is a wizard.
					QueueBackgroundTask(
						RunWindowCloseCleanupAsync(waitForPendingStatePublish: false, disposeIfWizard: true),
						"Clear2DReview.WindowCloseCleanup");
					break;
				default:
					// Unrecognized types only clear focus in the web view.
					UnfocusElement("ProcessWebMessageFromHost.Default");
					break;
			}
		}

		/// <summary>
		/// Disposal or document shutdown ignores every message. Close and Clear2DReview still pass
		/// when the entire panel is marked closed, as long as no cleanup or teardown is running.
		/// For example, Close with EntirePanelClosed true and no cleanup is processed, while Focus
		/// in the same state is ignored.
		/// </summary>
		private bool ShouldIgnoreReviewWebMessage(string eventType)
		{
			if (_disposed ||
				DocumentManager.IsDocumentCloseOrShutdownInProgress)
			{
				return true;
			}

			// The comparison here ignores case, unlike the case-sensitive switches that later
			// dispatch the type.
			if ((string.Equals(eventType, "Close", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(eventType, "Clear2DReview", StringComparison.OrdinalIgnoreCase))
				&& !_isCleaningUp
				&& !ZoomHelpers.IsReviewTeardownInProgress)
			{
				return false;
			}

			return _isCleaningUp
				|| ZoomHelpers.IsReviewTeardownInProgress
				|| GradingStateManager.EntirePanelClosed;
		}

		/// <summary>
		/// Checks the same conditions as ShouldIgnoreReviewWebMessage, but with no exception for
		/// Close or Clear2DReview.
		/// </summary>
		internal bool IsReviewInteractionBlocked
		{
			get
			{
				return _disposed ||
					_isCleaningUp ||
					ZoomHelpers.IsReviewTeardownInProgress ||
					GradingStateManager.EntirePanelClosed ||
					DocumentManager.IsDocumentCloseOrShutdownInProgress;
			}
		}

		private static bool TryCreateReviewInteractionCommand(EventData eventData, out ReviewInteractionCommand command)
		{
			command = null;
			if (eventData == null)
			{
				return false;
			}

			ReviewInteractionCommandType type;
			// Matching is exact and case-sensitive, so "focus" is not turned into a command and
			// falls through to the inline switch.
			switch (eventData.Type)
			{
				case "Focus":
					type = ReviewInteractionCommandType.Focus;
					break;
				case "AutoFix":
					type = ReviewInteractionCommandType.AutoFix;
					break;
				case "Dismiss":
					type = ReviewInteractionCommandType.Dismiss;
					break;
				case "DismissAll":
					type = ReviewInteractionCommandType.DismissAll;
					break;
				case "AutoFixAll":
					type = ReviewInteractionCommandType.AutoFixAll;
					break;
				case "UpdateIssueOrder":
					type = ReviewInteractionCommandType.UpdateIssueOrder;
					break;
				default:
					return false;
			}

			// The command carries the event's Object payload, and its Value is not passed on.
			command = new ReviewInteractionCommand(type, eventData.Object);
			return true;
		}

		/// <summary>
		/// Only Focus, AutoFix and Dismiss commands start a focus-flow log entry. The other command
		/// types are queued without one.
		/// </summary>
		private void LogQueuedReviewInteractionCommand(ReviewInteractionCommand command)
		{
			if (command == null)
			{
				return;
			}

			switch (command.Type)
			{
				case ReviewInteractionCommandType.Focus:
				case ReviewInteractionCommandType.AutoFix:
				case ReviewInteractionCommandType.Dismiss:
					LogFocusFlow(
						BeginFocusFlow("WebMessage." + command.EventName),
						"WebMessage.Queued",
						"Queued " + command.EventName + " event from WebView",
						BuildFocusFlowSnapshot(eventType: command.EventName));
					break;
			}
		}
	}
}
