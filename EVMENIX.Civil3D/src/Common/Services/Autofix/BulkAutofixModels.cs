using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Services.Autofix
{
    // Item- and reconcile-level outcomes are deliberately separate: a plain
    // enum default cannot distinguish "never processed" from "resolved", and
    // a batch-level "needs rescan" flag would discard per-item outcomes the
    // user needs to see.

    public enum BulkAutofixKind
    {
        /// <summary>
        /// Dismiss changes no source geometry; its outcome is recorded as Dismissed.
        /// </summary>
        Dismiss,            // category-aware: overlap -> review confirm, worm-branch -> accept, others -> suppress-via-log
        TrimExtend,         // GradingError batch applier
        Overlap,            // Overlaps batch applier (Overlapping/MinorOverlap only)
        /// <summary>
        /// Skip makes no edit; items are counted as Skipped after the user confirms.
        /// </summary>
        Skip                // presentation-only (Missing/unmapped): counted as Skipped after confirm
    }

    public enum BulkAutofixItemOutcome
    {
        /// <summary>
        /// Resolved is set only after the single reconcile that follows the batch.
        /// </summary>
        Resolved,           // verified by a single post-batch reconcile
        Failed,             // commit exception, rollback exception, or explicitly rolled back
        /// <summary>
        /// Skipped covers both stale or cancelled items and items that still remain after the
        /// reconcile.
        /// </summary>
        Skipped,            // thread-state stale/cancel or reconcile residual
        Dismissed           // user chose dismiss-with-reason (no source edit)
    }
}
