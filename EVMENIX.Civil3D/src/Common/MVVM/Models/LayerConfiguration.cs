using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Layer settings saved for project submission, with design element type names as keys and
    /// layer patterns as values.
    /// </summary>
    public class LayerConfiguration
    {
        /// <summary>
        /// Key is the element type and value is the list of layer patterns for it, for example {
        /// "Curb": ["C-CURB*"] }.
        /// </summary>
        public Dictionary<string, List<string>> Layers { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Still serialized, so older saved configurations keep loading.
        /// </summary>
        [Obsolete("AutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public bool AutoTrimOverhangingLotlines { get; set; }

        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance { get; set; } = 1.2;

        // Project information for API submission
        public string ProjectId { get; set; } = string.Empty;
        /// <summary>
        /// Kept together with ProjectId for the submission request.
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;

        // Submission mode: "create" for new submissions, "modify" for updates
        public string SubmitMode { get; set; } = "create";

        // Content hash for detecting duplicate submissions
        public string ContentHash { get; set; } = string.Empty;

        // Issue detection threshold - flags features under this length with no adjacent connected features
        public double MaxIssueLengthToFlag { get; set; } = 1.5; // Default value

        // Only flag features with length >= this value (feet). Features under this are exempt from flagging.
        public double MinIssueLengthToFlag { get; set; } = DocumentManager.MinIssueLengthToFlag;

        // Maximum overlap tolerance for adjacent feature detection (feet)
        public double MaxOverlapTolerance { get; set; } = 1.0; // Default 1 foot tolerance

        // Surface Selection - Selected surface for grading and polysurface point detection
        public string SelectedSurfaceHandleId { get; set; } = string.Empty;

        // Property Line Surface Mappings - Maps property line layer names to surface handle IDs
        // Format: { "Layer_Name": "SurfaceHandleId" }
        public Dictionary<string, string> PropertyLineSurfaceHandleId { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
