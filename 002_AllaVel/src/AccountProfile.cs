using System;
using System.Xml.Serialization;

namespace AllaVel
{
    /// <summary>
    /// 一份登录账号档（AccountStore 用 XmlSerializer 存成 accounts\&lt;网盘&gt;\&lt;Key&gt;.xml）。
    /// Cookie 在文件里是 SecretProtector 加密后的文本，LoadAll 读出来时解密。
    /// </summary>
    public sealed class AccountProfile
    {
        public string Key { get; set; }
        public string Nick { get; set; }
        public string Cookie { get; set; }
        /// <summary>0=夸克 1=UC 2=阿里 3=迅雷。</summary>
        public int PanKind { get; set; }
        /// <summary>网盘账号 ID（知道时才有）。</summary>
        public string AccountId { get; set; }
        public DateTime LastUsedUtc { get; set; }
        public bool IsPrimary { get; set; }
        /// <summary>用户给的备注。</summary>
        public string Remark { get; set; }
        public string AvatarUrl { get; set; }

        /// <summary>存的凭证解不开（换了 Windows 账户 / 机器）。只在内存里，不落盘。</summary>
        [XmlIgnore]
        public bool CredentialUnreadable { get; set; }

        /// <summary>显示名：备注优先，其次昵称，最后 Key。</summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Remark)) return Remark;
                if (!string.IsNullOrWhiteSpace(Nick)) return Nick;
                return Key ?? "";
            }
        }
    }
}
