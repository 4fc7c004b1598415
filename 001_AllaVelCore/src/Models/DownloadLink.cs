/*
 * Plain data holder for one resolved download: file id, direct URL, name, byte size, optional
 * MD5/SHA-1/SHA-256 checksums and a stored id.
 */
namespace AllaVel.Core.Models
{
    public class DownloadLink
    {
        public string Fid { get; set; }
        public string DownloadUrl { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        
        // 校验值
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public string Sha256 { get; set; }

        public string StoredId { get; set; }
    }
}
