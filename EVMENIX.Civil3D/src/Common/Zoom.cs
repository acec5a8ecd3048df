/*
 * Queues a deferred job on the session's command gate that resolves handle strings to entities
 * under a document lock, selects them, and zooms to the requested extents or else to the union of
 * the entities' extents. A fault in the queued job is logged, not rethrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVMENIX.Civil3D.Common.Helpers;

namespace EVMENIX.Civil3D.Common
{
	/// <summary>Selects entities by handle and zooms the view to their extents or to requested extents.</summary>
	public static class Zoom
	{
		internal static void SelectAndZoomHandles(CadDocumentSession session, IEnumerable<string> handles, Extents3d? requestedExtents = null)
		{
			// An empty handle set still zooms when extents are given.
			if (session == null || (handles == null && requestedExtents == null)) return;

			// Snapshot the handles so the deferred job reads a fixed array.
			var capturedHandles = handles == null ? Array.Empty<string>() : handles.ToArray();
			CadCommandGate.EnqueueAsync(session, "export-zoom:" + session.Id, doc =>
			{
				Extents3d? bounds = requestedExtents;
				var ids = new List<ObjectId>();
				using (doc.LockDocument())
				using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
				{
					foreach (var handle in capturedHandles)
					{
						if (ObjectHelpers.TryGetObjectIdFromHandle(session.Database, handle, out var id) &&
							tr.GetObject(id, OpenMode.ForRead, false) is Entity ent)
						{
							ids.Add(id);
							// Requested extents always win; otherwise the first entity seeds the
							// bounds and later ones are unioned.
							if (bounds == null)
								bounds = ent.GeometricExtents;
							else if (requestedExtents == null)
							{
								var combined = bounds.Value;
								combined.AddExtents(ent.GeometricExtents);
								bounds = combined;
							}
						}
					}
				}

				// Unresolved handles with no requested extents leave the view untouched.
				if (ids.Count == 0 && bounds == null)
					return;

				if (ids.Count > 0)
					doc.Editor.SetImpliedSelection(ids.ToArray());
				if (bounds != null)
					ZoomHelpers.ZoomWorldToEye(doc.Editor, bounds.Value);
				doc.Editor.UpdateScreen();
				WindowFocusHelper.FocusAnyC3DWindow();
			}, CancellationToken.None, CadWorkPolicy.RequireQuiescence).ContinueWith(continuation =>
				GradingFeatureLinesLogger.Instance.LogError("Zoom.SelectAndZoomObjectIds", "Deferred export selection/zoom failed", continuation.Exception?.InnerException ?? continuation.Exception), TaskContinuationOptions.OnlyOnFaulted);
		}
	}
}
