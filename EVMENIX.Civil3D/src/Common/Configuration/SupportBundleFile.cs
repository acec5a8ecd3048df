namespace EVMENIX.Civil3D.Common.Configuration
{
    /// <summary>
    /// A file on disk to put into a support bundle, and the name it gets inside the zip (for
    /// example "cer/report.txt").
    /// </summary>
    public sealed class SupportBundleFile
    {
        public string Path { get; set; }

        public string ArchiveName { get; set; }
    }
}
