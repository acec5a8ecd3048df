using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace EVMENIX.Civil3D.Common.Environments
{

    /// <summary>
    /// Detects whether the process is an x64 process running under emulation on
    /// Windows on Arm, in which case WebView2 should use software rendering.
    /// </summary>
    public static class EmulatedGraphicsEnvironment
    {
        /// <summary>
        /// Environment variable that overrides detection: "1"/"true"/"on" forces software
        /// rendering on, "0"/"false"/"off" forces it off.
        /// </summary>
        private const string ForceEnvironmentVariable = "EVMENIX_FORCE_SOFTWARE_RENDERING";

        private const ushort ImageFileMachineArm64 = 0xAA64;

        /// <summary>
        /// Detection runs once per process; later changes to the environment variable are not seen.
        /// </summary>
        private static readonly Lazy<bool> ShouldForceSoftwareRenderingLazy = new (Detect, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Gets a value indicating whether WebView2 should initialize with software
        /// rendering (ForceSoftwareRenderingMode) rather than hardware offscreen
        /// rendering.
        /// </summary>
        public static bool ShouldForceSoftwareRendering => ShouldForceSoftwareRenderingLazy.Value;

        /// <summary>
        /// Human-readable reason behind the current decision, for log lines.
        /// </summary>
        public static string DecisionReason { get; private set; } = "not-evaluated";

        private static bool Detect()
        {
            var overrideValue = Environment.GetEnvironmentVariable(ForceEnvironmentVariable);
            // An unrecognized value, such as "yes", falls through to automatic detection instead
            // of being treated as an override.
            if (!String.IsNullOrWhiteSpace(overrideValue))
            {
                var normalized = overrideValue.Trim();
                if (normalized == "1"
                    || normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || normalized.Equals("on", StringComparison.OrdinalIgnoreCase))
                {
                    DecisionReason = $"{ForceEnvironmentVariable}={normalized} (forced on)";
                    return true;
                }

                if (normalized == "0"
                    || normalized.Equals("false", StringComparison.OrdinalIgnoreCase)
                    || normalized.Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    DecisionReason = $"{ForceEnvironmentVariable}={normalized} (forced off)";
                    return false;
                }
            }

            if (IsEmulatedOnArm64())
            {
                DecisionReason = "x64 process on Arm64 OS (Windows-on-ARM emulation)";
                return true;
            }

            DecisionReason = "native host";
            return false;
        }

        /// <summary>
        /// True when this is an x64 process running on an Arm64 operating system,
        /// i.e. the process is being emulated rather than running natively.
        /// </summary>
        private static bool IsEmulatedOnArm64()
        {
            // An Arm64-native or x86 process is never reported as emulated; only x64 counts.
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                return false;
            }

            return RuntimeInformation.OSArchitecture == Architecture.Arm64;
        }
    }
}
