using Autodesk.AutoCAD.ApplicationServices;

namespace EVMENIX.Civil3D.Common.Commands.Contracts
{
    /// <summary>
    /// What a grading check runs against: the drawing it checks.
    /// </summary>
    public class CheckCommandContext
    {
        public CheckCommandContext(Document document)
        {
            Document = document;
        }

        /// <summary>
        /// The drawing the check runs on.
        /// </summary>
        public Document Document { get; }
    }
}
