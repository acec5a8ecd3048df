using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Telemetry
{
    /// <summary>
    /// Thins out progress telemetry: per task, the first update is captured, then only updates that
    /// moved at least <c>minimumPercentDelta</c> points from the last captured one, and the first
    /// that reaches 100 %. A task whose percentage goes back down starts over.
    /// </summary>
    public class ProgressEventThrottler
    {
        private readonly double _minimumPercentDelta;
        private readonly Dictionary<string, double> _lastCaptured = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly object _lock = new object();

        public ProgressEventThrottler(double minimumPercentDelta = 10)
        {
            _minimumPercentDelta = minimumPercentDelta < 0 ? 0 : minimumPercentDelta;
        }

        public bool ShouldCapture(string taskName, double percentage)
        {
            if (double.IsNaN(percentage) || double.IsInfinity(percentage))
            {
                return false;
            }

            string key = taskName ?? string.Empty;
            lock (_lock)
            {
                if (!_lastCaptured.TryGetValue(key, out double last) || percentage < last)
                {
                    _lastCaptured[key] = percentage;
                    return true;
                }

                bool reachedEnd = percentage >= 100 && last < 100;
                if (reachedEnd || percentage - last >= _minimumPercentDelta)
                {
                    _lastCaptured[key] = percentage;
                    return true;
                }

                return false;
            }
        }
    }
}
