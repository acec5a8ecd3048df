using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Helpers.Core
{
    /// <summary>
    /// Runs work items one at a time per key, in the order they were queued; items of different
    /// keys do not wait for each other. A new item may replace the item still waiting for its key.
    /// </summary>
    public sealed class PerObjectSerializedWorkQueue<TKey, TWork>
    {
        private readonly Func<TWork, Task> _process;
        private readonly Dictionary<TKey, LinkedList<PendingWork>> _pendingByKey = new Dictionary<TKey, LinkedList<PendingWork>>();
        private readonly object _syncRoot = new object();

        public PerObjectSerializedWorkQueue(Func<TWork, Task> process)
        {
            _process = process ?? throw new ArgumentNullException(nameof(process));
        }

        /// <summary>
        /// Queues the work for its key. With <paramref name="replacePending"/> this work takes the
        /// place of the newest item that has not started yet, whose task then ends with false. The
        /// task ends with true once the work has run, or with its exception if it failed.
        /// </summary>
        public Task<bool> EnqueueAsync(TKey key, TWork work, bool replacePending)
        {
            PendingWork item;
            bool startRunner = false;
            lock (_syncRoot)
            {
                if (!_pendingByKey.TryGetValue(key, out var pending))
                {
                    pending = new LinkedList<PendingWork>();
                    _pendingByKey[key] = pending;
                    startRunner = true;
                }

                item = new PendingWork(work);
                if (replacePending && pending.Last != null && !pending.Last.Value.Started)
                {
                    pending.Last.Value.Completion.TrySetResult(false);
                    pending.Last.Value = item;
                }
                else
                {
                    pending.AddLast(item);
                }
            }

            if (startRunner)
            {
                _ = RunKeyAsync(key);
            }

            return item.Completion.Task;
        }

        private async Task RunKeyAsync(TKey key)
        {
            while (true)
            {
                PendingWork next;
                lock (_syncRoot)
                {
                    var pending = _pendingByKey[key];
                    if (pending.First == null)
                    {
                        _pendingByKey.Remove(key);
                        return;
                    }

                    next = pending.First.Value;
                    next.Started = true;
                }

                try
                {
                    await _process(next.Work);
                    next.Completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    next.Completion.TrySetException(ex);
                }

                lock (_syncRoot)
                {
                    _pendingByKey[key].RemoveFirst();
                }
            }
        }

        private sealed class PendingWork
        {
            public PendingWork(TWork work) => Work = work;

            public TWork Work { get; }

            public bool Started { get; set; }

            public TaskCompletionSource<bool> Completion { get; } =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
