/*
 * Declares a single sink for text messages written to the editor.
 */
namespace EVMENIX.Civil3D.Common.Commands
{
    public interface IEditorOutput
    {
        void WriteMessage(string message);
    }
}
