namespace EVMENIX.Civil3D.Common.Services
{
    public interface IFileSystem
    {
        /// <summary>
        /// Thin seam over file I/O so it can be replaced in tests.
        /// </summary>
        bool FileExists(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string contents);

        /// <summary>
        /// Writes <paramref name="contents"/> to a temp sibling then atomically
        /// swaps it into <paramref name="path"/>. Purpose-built for the
        /// state.json persistence path where a torn write locks the user out of
        /// the export command on the next AutoCAD launch.
        /// </summary>
        void WriteAllTextAtomic(string path, string contents);

        /// <summary>
        /// Creates the directory.
        /// </summary>
        void CreateDirectory(string path);
    }
}
