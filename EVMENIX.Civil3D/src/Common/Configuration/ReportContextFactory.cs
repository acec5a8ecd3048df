using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using EVMENIX.Civil3D.Common.Environments;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Configuration
{
    /// <summary>
    /// Parts of the context a test or bug report carries: the machine's hardware and software
    /// snapshot, and content hashes.
    /// </summary>
    public static class ReportContextFactory
    {
        /// <summary>
        /// The machine the report comes from: operating system, architectures, processors, memory,
        /// .NET runtime, the web view's rendering decision and the Civil 3D build
        /// (<paramref name="civil3D"/> as <see cref="Civil3DVersionInfo.BuildPayload"/> gives it).
        /// No user or machine name is included.
        /// </summary>
        public static JObject BuildHardwareSnapshot(JObject civil3D, string civil3DBuild)
        {
            return new JObject
            {
                ["os_description"] = RuntimeInformation.OSDescription,
                ["os_architecture"] = RuntimeInformation.OSArchitecture.ToString(),
                ["process_architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["processor_count"] = Environment.ProcessorCount,
                ["total_memory_bytes"] = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
                ["dotnet_runtime"] = RuntimeInformation.FrameworkDescription,
                ["webview2_software_rendering"] = EmulatedGraphicsEnvironment.ShouldForceSoftwareRendering,
                ["webview2_rendering_reason"] = EmulatedGraphicsEnvironment.DecisionReason,
                ["civil3d_build"] = civil3DBuild ?? string.Empty,
                ["civil3d"] = civil3D == null ? new JObject() : (JObject)civil3D.DeepClone()
            };
        }

        /// <summary>
        /// Lower-case hex SHA-256 of <paramref name="content"/>.
        /// </summary>
        public static string ComputeSha256Hex(byte[] content)
        {
            return Convert.ToHexString(SHA256.HashData(content ?? Array.Empty<byte>())).ToLowerInvariant();
        }
    }
}
