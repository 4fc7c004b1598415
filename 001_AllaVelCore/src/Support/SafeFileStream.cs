using System.IO;

namespace AllaVel.Core.Support
{
    public static class SafeFileStream
    {
        /// <summary>
        /// Opens a FileStream, creating the parent folder first when the mode may create the file.
        /// </summary>
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            if (mode != FileMode.Open && mode != FileMode.Truncate)
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            return new FileStream(path, mode, access, share, bufferSize, options);
        }
    }
}
