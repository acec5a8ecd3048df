using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Core
{
    /// <summary>
    /// Checks, when a grading work is created, that the drawing it is created for can be worked
    /// on (present, not disposed, with a database), and logs the outcome.
    /// </summary>
    public class GradingFeatureLinesValidationManager
    {
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        public GradingFeatureLinesValidationManager(Document document)
        {
            IsDocumentValid = document != null && !document.IsDisposed && document.Database != null;

            if (IsDocumentValid)
            {
                _logger.LogOperation("GradingFeatureLinesValidationManager", "Drawing validated for grading work",
                    new Dictionary<string, object> { ["DocumentName"] = document.Name });
            }
            else
            {
                _logger.LogMessage("[GradingFeatureLinesValidationManager] The drawing for the grading work is missing or closed.", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Whether the drawing could be worked on when the manager was created.
        /// </summary>
        public bool IsDocumentValid { get; }
    }
}
