using System;
using System.IO;

namespace AllaVel.Core.Storage
{
    /// <summary>先写同目录的临时文件，写完再整体替换目标；写的过程出错时目标保持原样。</summary>
    public static class AtomicFile
    {
        public static bool Write(string path, Action<Stream> write, out Exception failure)
        {
            failure = null;
            string tmp = path + ".tmp";
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    write(fs);
                    fs.Flush(true);
                }
                File.Move(tmp, path, true);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex;
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }
    }
}
