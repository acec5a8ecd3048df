using System.IO;
using EVMENIX.Civil3D.Common.Configuration;

namespace EVMENIX.Civil3D.Common.Loggers
{
    /// <summary>
    /// Places the plug-in's log files in the shared logs directory.
    /// </summary>
    public static class LoggerInitializer
    {
        public static string GetBaseLogDirectory()
        {
            return DesktopHostPaths.GetLogsDirectoryPath();
        }

        /// <summary>
        /// Returns the full path of the log file; unless <paramref name="append"/> is set, an existing
        /// file is emptied.
        /// </summary>
        public static string InitializeLogFile(string fileName, bool append)
        {
            string path = Path.Combine(GetBaseLogDirectory(), fileName);
            if (!append && File.Exists(path))
            {
                File.WriteAllText(path, string.Empty);
            }

            return path;
        }
    }
}
