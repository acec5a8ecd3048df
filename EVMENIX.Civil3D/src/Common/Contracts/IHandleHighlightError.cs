using EVMENIX.Civil3D.Common.Handlers;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// Interface for handling errors that need highlighting in AutoCAD drawings
    /// Provides a contract for highlighting and zooming to error locations in drawings
    /// </summary>
    public interface IHandleHighlightError
    {
        /// <summary>
        /// Adds feature line labels for error highlighting in the drawing
        /// </summary>
        void AddFeatureLineLabelsAction();
    }
}
