using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IEditorOutput using the active AutoCAD document's Editor.
/// </summary>
internal sealed class EditorOutputAdapter : IEditorOutput
{
    /// <summary>
    /// Writes a message to the AutoCAD command line.
    /// </summary>
    public void WriteMessage(string message)
    {
        // With no active document editor the message is silently dropped instead of throwing.
        DocumentManager.DocumentEditor?.WriteMessage(message);
    }
}
