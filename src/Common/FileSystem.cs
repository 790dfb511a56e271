using System.IO;

namespace Common.FileSystemUtilities
{
    /// <summary>
    /// File system helpers used by Toolset.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// Returns the full absolute path of the given path.
        /// </summary>
        public static string ResolvePath(string path)
        {
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Deletes the directory with all its files and subdirectories.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            Directory.Delete(path, true);
        }
    }
}
