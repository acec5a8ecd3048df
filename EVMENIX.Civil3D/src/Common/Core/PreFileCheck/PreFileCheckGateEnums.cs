using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>Commands gated behind a successful pre-file check this session.</summary>
    public enum GatedCommand { LineWork2D, LineWork3D, Grading }

    /// <summary>
    /// The pre-file-check state of the drawing, governing whether a LineWork/Grading command may
    /// proceed automatically. Distinct from <see cref="PreFileCheckStatus"/>, which is the
    /// neutral inspection result.
    /// </summary>
    public enum PreFileCheckGateStatus
    {
        /// <summary>Current results, all clean: the command proceeds without prompting.</summary>
        Allowed,
        /// <summary>This drawing has never been checked; the hold-up prompt is shown.</summary>
        NeverRun,
        /// <summary>Results exist but the drawing has changed since; re-check suggested.</summary>
        Stale,
        /// <summary>Current results show hard error(s).</summary>
        Blocked,
        /// <summary>The check ran over a narrower r-tree region than this command needs.</summary>
        ScopeExpanded,
        /// <summary>The check's region could not be determined.</summary>
        Indeterminate
    }
}
