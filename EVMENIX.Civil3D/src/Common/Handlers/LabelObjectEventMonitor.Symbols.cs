/*
 * Holds the nested types that carry label tracking data and event state between the monitor's
 * handlers, its work queue and its suppression logic. LabelEventWorkItem is the snapshot that one
 * event hands to the queue. LabelEventSuppressionScope undoes, on disposal, the per-handle counts
 * that suppression added.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers;

public partial class LabelObjectEventMonitor
{
    public class LabelInfo
    {
        public ObjectId EdgeId { get; set; }
        public ProcessType AttributeType { get; set; }
    }

    private enum LabelEventKind
    {
        Erased,
        Goodbye,
        Modified,
        Unappended,
        Reappended
    }

    /// <summary>
    /// Filled when the event fires; processing reads these captured values instead of the live
    /// object.
    /// </summary>
    private sealed class LabelEventWorkItem
    {
        public CadDocumentSession DocumentSession { get; set; }
        public LabelEventKind EventKind { get; set; }
        public bool IsErased { get; set; }
        public bool IsValid { get; set; }
        public ObjectId LabelId { get; set; }
    }

    /// <summary>
    /// Count is how many open scopes cover one handle; the entry is removed when it drops to zero.
    /// </summary>
    private sealed class LabelEventSuppression
    {
        public int Count { get; set; }
        public string Reason { get; set; }
    }

    private sealed class LabelEventSuppressionScope : IDisposable
    {
        private readonly List<string>? _handles;
        private bool _disposed;

        public LabelEventSuppressionScope(List<string>? handles)
        {
            _handles = handles;
        }

        public void Dispose()
        {
            // A second Dispose returns here, so each scope decrements its counters exactly once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_handles == null || _handles.Count == 0)
            {
                return;
            }

            lock (_suppressedLabelEventLock)
            {
                foreach (var handle in _handles)
                {
                    // A handle that has no entry is skipped rather than recreated.
                    if (!_suppressedLabelEventHandles.TryGetValue(handle, out var suppression))
                    {
                        continue;
                    }

                    suppression.Count--;
                    if (suppression.Count <= 0)
                    {
                        _suppressedLabelEventHandles.Remove(handle);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returned when there is nothing to suppress, so callers can always wrap the result in a using
    /// statement.
    /// </summary>
    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();

        private NoopDisposable()
        {
        }

        public void Dispose()
        {
        }
    }
}
