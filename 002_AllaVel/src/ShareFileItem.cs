using System.ComponentModel;

namespace AllaVel
{
    /// <summary>文件列表的一行（分享里或自己网盘里的一个文件 / 文件夹）。文件夹大小是后台算出来的，算好后通知界面。</summary>
    public sealed class ShareFileItem : INotifyPropertyChanged
    {
        private long _dirSize = -1;
        private bool _dirSizeFailed;

        public string Fid { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public bool IsDir { get; set; }
        public string Token { get; set; }
        /// <summary>相对当前目录的子目录（展开文件夹下载时）。</summary>
        public string RelDir { get; set; }

        /// <summary>文件夹总大小；-1 = 还没算。</summary>
        public long DirSize
        {
            get { return _dirSize; }
            set { _dirSize = value; Raise(nameof(DirSize)); Raise(nameof(SizeText)); }
        }

        public bool DirSizeFailed
        {
            get { return _dirSizeFailed; }
            set { _dirSizeFailed = value; Raise(nameof(DirSizeFailed)); Raise(nameof(SizeText)); }
        }

        /// <summary>大小列显示的文字：文件显示大小；文件夹算好显示总大小，算失败显示"—"，没算显示空。</summary>
        public string SizeText
        {
            get
            {
                if (!IsDir) return Util.FormatSize(Size);
                if (_dirSize >= 0) return Util.FormatSize(_dirSize);
                return _dirSizeFailed ? "—" : "";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
