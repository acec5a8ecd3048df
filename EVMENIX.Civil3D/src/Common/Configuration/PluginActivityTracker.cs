using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Configuration
{
    /// <summary>
    /// Records what the plug-in is doing in a small file (<see cref="DesktopHostPaths.GetPluginActivityPath"/>)
    /// so that the desktop companion, a separate process, can tell whether a crash happened while a
    /// plug-in screen or operation was active. The plug-in writes; the companion reads. Writing
    /// never throws into the caller.
    /// </summary>
    public static class PluginActivityTracker
    {
        /// <summary>
        /// How far around a moment a session still counts as active: a crash dump is written a little
        /// after the failure, and a session may close just before it.
        /// </summary>
        public static readonly TimeSpan ActivityWindow = TimeSpan.FromMinutes(2);

        private static readonly object _lock = new object();
        private static readonly string _processSessionId = Guid.NewGuid().ToString("N");
        private static PluginSessionSnapshot _current;

        /// <summary>
        /// A screen opened: records its route, modal, drawing and project and starts a new run.
        /// </summary>
        public static void SetActiveSession(string route, string modalName, string drawingName, string projectId)
        {
            PluginSessionSnapshot snapshot;
            lock (_lock)
            {
                DateTime now = DateTime.UtcNow;
                _current = NewSnapshot();
                _current.RunId = Guid.NewGuid().ToString("N");
                _current.Route = route;
                _current.ModalName = modalName;
                _current.DrawingName = drawingName;
                _current.ProjectId = projectId;
                _current.SessionStartedUtc = now;
                _current.SessionEndedUtc = null;
                _current.LastHeartbeatUtc = now;
                snapshot = _current.Clone();
            }

            Write(snapshot);
        }

        /// <summary>
        /// The screen closed: the session is marked ended; what it was is kept for attribution.
        /// </summary>
        public static void ClearActiveSession()
        {
            PluginSessionSnapshot snapshot;
            lock (_lock)
            {
                if (_current == null || _current.SessionEndedUtc.HasValue)
                {
                    return;
                }

                DateTime now = DateTime.UtcNow;
                _current.SessionEndedUtc = now;
                _current.LastHeartbeatUtc = now;
                snapshot = _current.Clone();
            }

            Write(snapshot);
        }

        /// <summary>
        /// A step of a long operation, e.g. ("cad-export", "transaction-start", drawing, details).
        /// A null drawing name keeps the one recorded before.
        /// </summary>
        public static void RecordOperation(string operation, string stage, string drawingName, IDictionary<string, object> context)
        {
            PluginSessionSnapshot snapshot;
            lock (_lock)
            {
                if (_current == null)
                {
                    _current = NewSnapshot();
                }

                _current.Operation = operation;
                _current.Stage = stage;
                if (!string.IsNullOrWhiteSpace(drawingName))
                {
                    _current.DrawingName = drawingName;
                }

                _current.OperationContext = ToStrings(context);
                _current.LastHeartbeatUtc = DateTime.UtcNow;
                _current.ManagedThreadId = Environment.CurrentManagedThreadId;
                snapshot = _current.Clone();
            }

            Write(snapshot);
        }

        /// <summary>
        /// This process's own record; an empty one (with this process's ids) when nothing was recorded.
        /// </summary>
        public static PluginSessionSnapshot ReadCurrentSnapshot()
        {
            lock (_lock)
            {
                PluginSessionSnapshot snapshot = _current?.Clone() ?? NewSnapshot();
                snapshot.WasActiveNearCrash = IsActiveAt(snapshot, DateTime.UtcNow);
                return snapshot;
            }
        }

        /// <summary>
        /// The last record any plug-in process wrote, judged for now.
        /// </summary>
        public static PluginSessionSnapshot ReadSnapshot()
        {
            return ReadSnapshot(DateTime.UtcNow, 0, true);
        }

        /// <summary>
        /// The last record any plug-in process wrote, with <see cref="PluginSessionSnapshot.WasActiveNearCrash"/>
        /// telling whether its session was open around <paramref name="occurredUtc"/>. Unless
        /// <paramref name="ignoreProcessId"/> is set, a known <paramref name="processId"/> (not 0)
        /// must be the one that wrote the record. With no record an empty, inactive snapshot is returned.
        /// </summary>
        public static PluginSessionSnapshot ReadSnapshot(DateTime occurredUtc, int processId, bool ignoreProcessId)
        {
            PluginSessionSnapshot snapshot = ReadFile() ?? new PluginSessionSnapshot();
            bool processMatches = ignoreProcessId || processId == 0 || snapshot.ProcessId == processId;
            snapshot.WasActiveNearCrash = processMatches && IsActiveAt(snapshot, occurredUtc);
            return snapshot;
        }

        private static bool IsActiveAt(PluginSessionSnapshot snapshot, DateTime momentUtc)
        {
            if (snapshot == null || snapshot.SessionStartedUtc == default)
            {
                return false;
            }

            DateTime moment = momentUtc.Kind == DateTimeKind.Local ? momentUtc.ToUniversalTime() : momentUtc;
            if (snapshot.SessionStartedUtc - ActivityWindow > moment)
            {
                return false;
            }

            return !snapshot.SessionEndedUtc.HasValue || snapshot.SessionEndedUtc.Value + ActivityWindow >= moment;
        }

        private static PluginSessionSnapshot NewSnapshot()
        {
            int processId = 0;
            try
            {
                processId = Process.GetCurrentProcess().Id;
            }
            catch (Exception)
            {
            }

            return new PluginSessionSnapshot
            {
                ProcessId = processId,
                ProcessSessionId = _processSessionId,
                ManagedThreadId = Environment.CurrentManagedThreadId
            };
        }

        private static Dictionary<string, string> ToStrings(IDictionary<string, object> context)
        {
            if (context == null)
            {
                return null;
            }

            var strings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> entry in context)
            {
                strings[entry.Key] = entry.Value == null ? null : Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            return strings;
        }

        private static void Write(PluginSessionSnapshot snapshot)
        {
            try
            {
                string path = DesktopHostPaths.GetPluginActivityPath();
                string temporaryPath = path + "." + snapshot.ProcessId + "." + Environment.CurrentManagedThreadId + ".tmp";
                File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(snapshot, Formatting.Indented));
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch (Exception)
            {
                // Attribution is best effort; the plug-in's work must not fail for it.
            }
        }

        private static PluginSessionSnapshot ReadFile()
        {
            try
            {
                string path = DesktopHostPaths.GetPluginActivityPath();
                if (!File.Exists(path))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<PluginSessionSnapshot>(File.ReadAllText(path));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
