/*
 * Declares the contract for a long-running operation that raises start, progress, end and
 * close-progress events. The file also declares a flags enum that chooses which lot label parts to
 * show.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    public interface ILongProcessingObject
    {
        event LongProcessStarted ProcessingStarted;
        event LongProcessingProgressed ProcessingProgressed;
        event System.EventHandler ProcessingEnded;
        event System.EventHandler CloseProgressUIRequested;
        bool CanRun();
        void Execute();
        void ExecuteAction();
        void OnProcessingStarted(string description, int loopCount, bool canStop);
        void OnProcessingProgressed(string progressDescription);
        void OnProcessingEnded();
    }
}

[System.Flags]
public enum LotLabelOptions
{
    /// <summary>
    /// Values start at 2, so bit value 1 is unused. All combines the five show flags.
    /// </summary>
    None = 0,
    ShowType = 2,
    ShowFinishedFloor = 4,
    ShowLotId = 8,
    ShowPad = 16,
    ShowWallPlaced = 32,
    All = ShowType | ShowFinishedFloor | ShowLotId | ShowPad | ShowWallPlaced,
}
