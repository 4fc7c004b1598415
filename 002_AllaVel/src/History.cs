/*
 * Two serializable record types. HistoryRecord holds one history row with every field as text.
 * ShareHistoryEntry holds a remembered share with its passcode, selected item, pin flag, service
 * kind and expiry. The Order values fix the member sequence in serialized output.
 */
using System.Runtime.Serialization;

namespace AllaVel
{
    [DataContract]
    public class HistoryRecord
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Size and Time are text, so they are stored already formatted and never parsed here.
        /// </summary>
        [DataMember(Order = 2)]
        public string Size { get; set; }

        [DataMember(Order = 3)]
        public string Path { get; set; }

        [DataMember(Order = 4)]
        public string Status { get; set; }

        [DataMember(Order = 5)]
        public string Time { get; set; }
    }

    [DataContract]
    public class ShareHistoryEntry
    {
        [DataMember(Order = 1)]
        public string PwdId { get; set; }

        [DataMember(Order = 2)]
        public string Passcode { get; set; }

        [DataMember(Order = 3)]
        public string StartFid { get; set; }

        // 分享里选中的那一项的名字。
        [DataMember(Order = 4)]
        public string Name { get; set; }

        // 选中项是否文件夹。
        [DataMember(Order = 5)]
        public bool IsFolder { get; set; }

        [DataMember(Order = 6)]
        public string Time { get; set; }

        [DataMember(Order = 7)]
        public bool Pinned { get; set; }

        // 所属网盘。
        [DataMember(Order = 8)]
        public int PanKind { get; set; }

        // 分享有效期类型。
        [DataMember(Order = 9)]
        public int Validity { get; set; }

        // 到期本地时间(yyyy-MM-dd HH:mm)。
        [DataMember(Order = 10)]
        public string ValidityAt { get; set; }

        // 分享原始链接。
        [DataMember(Order = 11)]
        public string Url { get; set; }
    }
}
