/*
 * Declares the delegate signatures for long-process start and progress events. Each takes the
 * sender and its own event-args type.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Commands;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Wrappers;
using Concurrent = System.Collections.Concurrent;

namespace EVMENIX.Civil3D.Common
{
    public delegate void LongProcessStarted(object sender, LongProcessStartedEventArgs e);
    public delegate void LongProcessingProgressed(object sender, LongProcessingProgressEventArgs e);
}
