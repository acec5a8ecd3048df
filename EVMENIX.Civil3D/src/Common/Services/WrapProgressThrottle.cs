using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Rate limit for progress messages sent while geometry is wrapped: per key (a layer role, or
    /// one fixed key for a whole step) at most one message passes in each interval, and the rest
    /// are dropped, not queued.
    /// </summary>
    public sealed class WrapProgressThrottle
    {
        private readonly TimeSpan _interval;
        private readonly Func<DateTime> _clock;
        private readonly Dictionary<string, DateTime> _lastEmitted = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly object _lock = new object();

        /// <summary>
        /// Creates a throttle letting one message per key through every <paramref name="interval"/>.
        /// <paramref name="clock"/> supplies the current time (UTC now when null).
        /// </summary>
        public WrapProgressThrottle(TimeSpan interval, Func<DateTime>? clock = null)
        {
            _interval = interval < TimeSpan.Zero ? TimeSpan.Zero : interval;
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// True when a message for <paramref name="key"/> may be sent now: the first one for a key
        /// always passes, later ones only once the interval has passed since the last one that
        /// passed. A null key counts as the empty key.
        /// </summary>
        public bool ShouldEmit(string key)
        {
            var now = _clock();
            key ??= string.Empty;
            lock (_lock)
            {
                if (_lastEmitted.TryGetValue(key, out var last) && now - last < _interval)
                {
                    return false;
                }

                _lastEmitted[key] = now;
                return true;
            }
        }
    }
}
