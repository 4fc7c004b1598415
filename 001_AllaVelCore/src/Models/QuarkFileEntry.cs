/*
 * Plain data holder for one listed entry: id, name, size, directory flag and a per-file share
 * token.
 */
namespace AllaVel.Core.Models
{
    public class QuarkFileEntry
    {
        public string Fid { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public bool IsDir { get; set; }
        
        // 分享文件下载用到的 token
        public string Token { get; set; }
    }
}
