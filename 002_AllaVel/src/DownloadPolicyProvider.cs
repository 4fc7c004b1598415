/*
 * Keeps one DownloadPolicy snapshot behind a lock: Current builds it on first use and otherwise
 * returns that same instance, while Rebuild always replaces it with a new one.
 */
using System;
using AllaVel.DownloadEngine.Planning;

namespace AllaVel
{
    /// <summary>
    /// 当前下载策略的持有者：设置变了由 Rebuild 按新修订号重拍一份快照，其余时候 Current 都拿同一份。
    /// 还没拍过时 Current 先拍第一份。
    /// </summary>
    internal sealed class DownloadPolicyProvider
    {
        private readonly object _gate = new object();
        private DownloadPolicy _current;
        private int _revision;

        public DownloadPolicy Current(Func<int, DownloadPolicy> capture)
        {
            lock (_gate)
            {
                // The revision is incremented before every capture, so the first snapshot gets 1
                // and each later rebuild gets a strictly higher number.
                if (_current == null) _current = capture(++_revision);
                return _current;
            }
        }

        public DownloadPolicy Rebuild(Func<int, DownloadPolicy> capture)
        {
            lock (_gate)
            {
                _current = capture(++_revision);
                return _current;
            }
        }
    }
}
