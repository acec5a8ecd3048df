/*
 * Helpers for Civil 3D TIN surfaces used by grading. They open a surface for read, sample
 * elevation at an XY, drape a feature line onto a surface, turn off AutoRebuild, create or replace
 * a named surface, merge several surfaces into a new one and erase that merged surface afterwards.
 * Transaction ownership differs by method. GetTinSurfaceForRead uses the caller's transaction,
 * GetSurfaceElevationAtPoint uses the database's top transaction and CreateOrReplaceTinSurface
 * opens objects through ObjectId.GetObject, so the caller must already have a transaction open.
 * TryPinSurfaceAgainstRebuild, CreateCombinedSurface and EraseSurface each run their own. Failures
 * are handled differently too: some methods log and return null, 0, NaN, false or ObjectId.Null,
 * one logs and rethrows, and two throw when no document is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Entity = Autodesk.Civil.DatabaseServices.Entity;

namespace EVMENIX.Civil3D.Common;

/// <summary>
/// Every member shown except Dispose is static and there is no instance state; Dispose only
/// suppresses finalization.
/// </summary>
internal class SurfaceUtils : IDisposable
{
    /// <summary>
    /// One shared logger is used by every method here.
    /// </summary>
    private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    public static TinSurface? GetTinSurfaceForRead(Transaction tr,
        ObjectId id)
    {
        _logger.LogOperation("GetTinSurface", "Retrieving TIN surface for read", new Dictionary<string, object>
        {
            { "SurfaceId", id.Handle.Value }
        });

        try
        {
            // The as-cast gives null for an object that is not a TIN surface. An exception from
            // GetObject is caught below and also gives null, so the caller sees the same result in
            // both cases.
            var item = tr.GetObject(id, OpenMode.ForRead) as TinSurface; //  ForWrite causes exception when opening graded surfaces
            if (item != null)
                _logger.LogOperation("SurfaceAdded", "Surface added to active surfaces", new Dictionary<string, object>
                {
                    { "ActiveSurfaces", 1 },
                    { "SurfaceName", item.Name }
                });

            return item;
        }
        catch (System.Exception ex)
        {
            _logger.LogError("GetTinSurfaceError", "Failed to get TIN surface", ex);
            return null;
        }
    }

    public void Dispose()
    {
        global::System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reads through TopTransaction, so a transaction must already be open on
    /// DocumentManager.DocumentDatabase. Without one, the call on a null transaction throws, is
    /// caught below, is logged and returns 0.
    /// </summary>
    internal static double GetSurfaceElevationAtPoint(ObjectId surfaceId, Point3d testPoint)
    {
        try
        {
            // Get the surface from the ID
            var surface =
                DocumentManager.DocumentDatabase.TransactionManager.TopTransaction.GetObject(surfaceId,
                    OpenMode.ForRead) as TinSurface;
            // A non-TIN id also returns 0, the same value as a real elevation of 0. Only a point
            // outside the surface returns NaN.
            if (surface == null)
            {
                Debug.WriteLine("Surface is null");
                return 0;
            }

            _logger.LogOperation("GetElevation", "Getting surface elevation at point", new Dictionary<string, object>
            {
                { "Point", $"({testPoint.X:F2}, {testPoint.Y:F2}, {testPoint.Z:F2})" },
                { "SurfaceName", surface.Name }
            });

            // Only X and Y of testPoint are used; its Z is ignored.
            var elevation = surface.FindElevationAtXY(testPoint.X, testPoint.Y);
            _logger.LogOperation("ElevationFound", "Surface elevation retrieved", new Dictionary<string, object>
            {
                { "Elevation", elevation }
            });

            return elevation;
        }
        catch (System.Exception ex)
        {
            // Civil 3D throws for a point whose XY falls outside the surface extents.
            // Returning NaN lets the caller skip that point instead of failing the whole operation.
            if ((ex.Message ?? "").IndexOf("Point Outside Surface", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return double.NaN;
            }
            // The outside-surface case is recognised by a case-insensitive match on the message
            // text. Every other exception is logged and returns 0.
            _logger.LogError("ElevationError", "Failed to get surface elevation", ex);
            return 0;
        }
    }

    /// <summary>
    /// Disables AutoRebuild on a TIN surface that was chosen as the grading source, so a later
    /// grading run cannot rebuild it.
    ///
    /// Failure is deliberately non-fatal: a failure to pin must never abort a grading run.
    /// </summary>
    internal static bool TryPinSurfaceAgainstRebuild(ObjectId surfaceId)
    {
        // A null id returns false without logging.
        if (surfaceId.IsNull) return false;

        try
        {
            var document = DocumentManager.ActiveDocument;
            if (document == null)
            {
                _logger.LogOperation("PinSurface.NoDocument",
                    "No active document; surface not pinned", null);
                return false;
            }

            // Runs in its own transaction scope. Every return inside the scope calls Complete
            // first, including those that change nothing. An exception skips Complete and is
            // caught below, which logs it and returns false.
            using (var scope = TransactionContext.StartTransaction(document, "TryPinSurfaceAgainstRebuild"))
            {
                var tr = scope.Transaction;
                if (tr == null)
                {
                    _logger.LogOperation("PinSurface.NoTransaction",
                        "No transaction available; surface not pinned", null);
                    scope.Complete();
                    return false;
                }

                // Opened for write so AutoRebuild can be set. If that open throws, the outer catch
                // logs it and returns false.
                if (tr.GetObject(surfaceId, OpenMode.ForWrite) is not TinSurface surface)
                {
                    _logger.LogOperation("PinSurface.NotATinSurface",
                        "Resolved object is not a TIN surface; nothing pinned",
                        new Dictionary<string, object> { { "SurfaceHandle", surfaceId.Handle.ToString() } });
                    scope.Complete();
                    return false;
                }

                // The old value is kept only so the log can tell a change from a no-op; true is
                // returned in both cases.
                var wasAutoRebuild = surface.AutoRebuild;
                if (wasAutoRebuild)
                {
                    surface.AutoRebuild = false;
                }

                _logger.LogOperation("PinSurface.Pinned",
                    wasAutoRebuild
                        ? "Disabled auto-rebuild on the source surface so grading cannot reshape it"
                        : "Source surface already had auto-rebuild disabled",
                    new Dictionary<string, object>
                    {
                        { "SurfaceName", surface.Name },
                        { "SurfaceHandle", surfaceId.Handle.ToString() },
                        { "AutoRebuildWas", wasAutoRebuild }
                    });

                scope.Complete();
                return true;
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogError("PinSurface.Error",
                "Failed to disable auto-rebuild on the source surface", ex,
                new Dictionary<string, object> { { "SurfaceHandle", surfaceId.Handle.ToString() } });
            return false;
        }
    }

    /// <summary>
    /// checkBInc is passed straight to AssignElevationsFromSurface. Unlike most helpers here, a
    /// failure is logged and then rethrown to the caller.
    /// </summary>
    internal static void AssignFeatureLineAtElevation(ObjectId surfaceId, FeatureLine featureLine, bool checkBInc = false)
    {
        try
        {
            featureLine.AssignElevationsFromSurface(surfaceId, checkBInc);
        }
        catch (System.Exception ex)
        {
            _logger.LogError("AssignElevationError", "Failed to assign feature line elevation", ex,
                new Dictionary<string, object>
                {
                    { "SurfaceId", surfaceId.Handle.Value },
                    { "FeatureLineId", featureLine.ObjectId.Handle.Value }
                });
            throw;
        }
    }

    /// <summary>
    /// Erases the first existing surface whose name matches case-insensitively, then creates a new
    /// one, so "grade" replaces an existing "Grade". Returns ObjectId.Null if creation or the open
    /// fails, with the exception logged.
    /// </summary>
    internal static ObjectId CreateOrReplaceTinSurface(string surfaceName, ObjectId styleId)
    {
        var doc = CivilApplication.ActiveDocument;

        try
        {
            // Find and erase any existing surface with the same name
            foreach (ObjectId id in doc.GetSurfaceIds())
            {
                // Each surface is opened for read to check its name, so this needs a
                // transaction that the caller provides.
                if (id.GetObject(OpenMode.ForRead) is TinSurface existingSurface &&
                    existingSurface.Name.Equals(surfaceName, StringComparison.OrdinalIgnoreCase))
                {
                    existingSurface.UpgradeOpen();
                    existingSurface.Erase();
                    _logger.LogOperation("CreateOrReplaceTinSurface.Deleted", $"Deleted existing surface '{surfaceName}'", new Dictionary<string, object>
                    {
                        { "SurfaceName", surfaceName }
                    });
                    // Records the erased surface's handle in a key=value line, separate from the
                    // structured log entry above.
                    EVMENIX.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage($"[CAD Export][surface-lifecycle] action=deleted name={surfaceName} handle={id.Handle.Value}");
                    // The break means at most one matching surface is erased.
                    break;
                }
            }

            // Create the TinSurface
            var surfaceId = TinSurface.Create(surfaceName, styleId);
            // GetObject on the id uses the open transaction, the same one the name check relies
            // on.
            var surface = surfaceId.GetObject(OpenMode.ForWrite) as TinSurface;
            if (surface == null)
            {
                return ObjectId.Null;
            }

            // Explicitly disable AutoRebuild to prevent the TinSurface from being rebuilt.
            surface.AutoRebuild = false;

            _logger.LogOperation("CreateOrReplaceTinSurface.Created", $"Created TIN surface '{surfaceName}'", new Dictionary<string, object>
            {
                { "SurfaceName", surfaceName }
            });
            EVMENIX.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage($"[CAD Export][surface-lifecycle] action=created name={surfaceName} handle={surfaceId.Handle.Value}");
            return surfaceId; // Return the ID of the created surface
        }
        catch (System.Exception ex)
        {
            _logger.LogError("CreateOrReplaceTinSurface.Error", $"Failed to create surface '{surfaceName}'", ex, new Dictionary<string, object>
            {
                { "SurfaceName", surfaceName }
            });
            return ObjectId.Null;
        }
    }
    
    /// <summary>
    /// Combines multiple TIN surfaces into a single new surface.
    /// Returns both a SurfaceWrapper and the new surface objectID 
    /// Caller MUST dispose the returned SurfaceWrapper by
    /// wrapping it in a using statement
    /// </summary>
    internal static (SurfaceWrapper SurfaceWrapper, ObjectId ObjectId) CreateCombinedSurface(
        List<SurfaceWrapper> wrappers,
        string surfaceName)
    {
        // At least two wrappers are required; a null list throws the same ArgumentException.
        if (wrappers == null || wrappers.Count < 2)
            throw new ArgumentException("At least two surfaces are required to combine.");

        var doc = DocumentManager.ActiveDocument;
        if (doc == null)
        {
            throw new InvalidOperationException("Active document is not available.");
        }

        // Locks the document and uses its own transaction. An exception before Commit leaves the
        // transaction uncommitted when it is disposed, so the new surface is not kept.
        using (doc.LockDocument())
        using (var tr = doc.TransactionManager.StartTransaction())
        {
            var newSurfaceId = TinSurface.Create(doc.Database, surfaceName);
            if (newSurfaceId == ObjectId.Null)
                throw new InvalidOperationException($"Failed to create TIN surface '{surfaceName}'.");

            var newSurface = tr.GetObject(newSurfaceId, OpenMode.ForWrite) as TinSurface;
            if (newSurface == null)
                throw new InvalidOperationException($"Could not open surface '{surfaceName}' for writing.");

            foreach (var wrapper in wrappers)
            {
                // Wrappers whose ObjectId is not a TIN surface are skipped without logging.
                if (tr.GetObject(wrapper.ObjectId, OpenMode.ForRead) is TinSurface sourceSurface)
                {
                    try
                    {
                        // Empty sources are skipped with a log entry, and a paste that throws is
                        // logged while the remaining sources are still pasted. The result can
                        // therefore hold fewer surfaces than were passed in.
                        if (sourceSurface.Triangles.Count > 0)
                        {
                            // Sources are pasted into the new surface in list order.
                            newSurface.PasteSurface(sourceSurface.ObjectId);
                            _logger.LogOperation("CreateCombinedSurface.PastedSurface",
                                $"Pasted surface '{sourceSurface.Name}' with {sourceSurface.Triangles.Count} triangles",
                                new Dictionary<string, object>
                                {
                                    { "SurfaceName", sourceSurface.Name },
                                    { "TriangleCount", sourceSurface.Triangles.Count }
                                });
                        }
                        else
                        {
                            _logger.LogOperation("CreateCombinedSurface.SkippedEmptySurface",
                                $"Skipped surface '{sourceSurface.Name}' - no triangles",
                                new Dictionary<string, object>
                                {
                                    { "SurfaceName", sourceSurface.Name }
                                });
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError("CreateCombinedSurface.PasteError",
                            $"Failed to paste surface '{sourceSurface?.Name ?? "Unknown"}'",
                            ex,
                            new Dictionary<string, object> { { "SurfaceName", sourceSurface?.Name ?? "Unknown" } });
                    }
                }
            }

            tr.Commit();

            // The id is returned alongside the wrapper so the caller can later pass it to
            // EraseSurface.
            return (new SurfaceWrapper(newSurface), newSurfaceId);
        }
    }

    /// <summary>
    /// Erases a surface (returned by CreateCombinedSurface) from the drawing, so the transient
    /// combined surface used for grading feature-line elevation sampling does not linger in the
    /// production drawing after the grading operation completes.
    /// </summary>
    internal static void EraseSurface(ObjectId surfaceId)
    {
        // A null id returns quietly, but a missing document throws.
        if (surfaceId == ObjectId.Null) return;

        var doc = DocumentManager.ActiveDocument;
        if (doc == null)
        {
            throw new InvalidOperationException("Active document is not available.");
        }

        using (doc.LockDocument())
        using (var tr = doc.TransactionManager.StartTransaction())
        {
            // forceOpenOnLockedLayer lets a surface on a locked layer still be opened for write
            // and erased. The change takes effect only when Commit runs below.
            var dbObject = tr.GetObject(surfaceId, OpenMode.ForWrite, openErased: false, forceOpenOnLockedLayer: true);
            dbObject?.Erase();
            tr.Commit();
        }
    }
}
