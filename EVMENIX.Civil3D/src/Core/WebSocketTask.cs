#nullable enable
using System;

namespace Core
{
    /// <summary>
    /// Enum-like class for WebSocket messages.
    /// </summary>
    public sealed class WebSocketTask
    {
        /// <summary>A string that is known for regular Progress tasks.</summary>
        public static readonly WebSocketTask Progress = new WebSocketTask("Progress");
        /// <summary>A string that is known for 2D Linework operations.</summary>
        public static readonly WebSocketTask Linework2DStarted = new WebSocketTask("Linework2DStarted");
        /// <summary>A string that is known for 3D Linework operations.</summary>
        public static readonly WebSocketTask Linework3DStarted = new WebSocketTask("Linework3DStarted");
        /// <summary>A string that is known for notifying that 2D Linework is completed.</summary>
        public static readonly WebSocketTask Linework2DCompleted = new WebSocketTask("Linework2DCompleted");
        /// <summary>A string that is known for notifying that 3D Linework is completed.</summary>
        public static readonly WebSocketTask Linework3DCompleted = new WebSocketTask("Linework3DCompleted");
        /// <summary>A string that marks the beginning of a C&F BETA Export.</summary>
        public static readonly WebSocketTask ExportToCadStarted = new WebSocketTask("ExportToCadStarted");
        /// <summary>A string that is known for C&F BETA Export tracing state.</summary>
        public static readonly WebSocketTask ExportToCadTrace = new WebSocketTask("ExportToCadTrace");
        /// <summary>A string that either marks the completion of a C&F BETA Export.</summary>
        public static readonly WebSocketTask ExportToCadComplete = new WebSocketTask("ExportToCadComplete");
        /// <summary>Explicit success terminal status for a C&F BETA Export handoff.</summary>
        public static readonly WebSocketTask ExportToCadSucceeded = new WebSocketTask("ExportToCadSucceeded");
        /// <summary>Terminal failure status for a C&F BETA Export handoff.</summary>
        public static readonly WebSocketTask ExportToCadFailed = new WebSocketTask("ExportToCadFailed");
        /// <summary>A string that is broadcast from the WebView to the AutoCAD (SC).</summary>
        public static readonly WebSocketTask ActivatePaletteTab = new WebSocketTask("ActivatePaletteTab");
        /// <summary>A string that is broadcast from the WebView to the AutoCAD (SC).</summary>
        public static readonly WebSocketTask ActivateDocument = new WebSocketTask("ActivateDocument");
        /// <summary>A string that is broadcast from the WebView to the AutoCAD (SC).</summary>
        public static readonly WebSocketTask OpenDocName = new WebSocketTask("DocumentName");
        /// <summary>A string that is broadcast from the WebView to the AutoCAD (SC).</summary>
        public static readonly WebSocketTask CancelProcess = new WebSocketTask("CancelProcess");
        /// <summary>A string that is broadcast from the AutoCAD (SC) to the WebView.</summary>
        public static readonly WebSocketTask GraphComputed = new WebSocketTask("GraphComputed");
        

        /// <summary>
        /// The underlying message string value.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The constructor is private, so the static fields above are the only instances. Code can
        /// compare them by reference or by Name.
        /// </summary>
        private WebSocketTask(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Returns the Name of the task.
        /// </summary>
        public override string ToString() => Name;
    }
}
