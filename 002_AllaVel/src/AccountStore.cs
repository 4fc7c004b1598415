/*
 * Keeps per-account login profiles as XML files under an accounts folder next to the settings
 * file, with one subfolder per cloud-drive kind; cookies are stored encrypted through
 * SecretProtector and decrypted on read. Save is the main write path: it works out which existing
 * file a login belongs to (by account ID, cookie fingerprint or, for Aliyun and Xunlei, nickname),
 * moves to a suffixed key rather than overwrite a different identity, writes atomically, then
 * deletes duplicate and legacy files. LoadAll first moves legacy root files into subfolders, then
 * reads and decrypts the profiles, drops duplicates and moves the primary flag to the most
 * recently used one. Most methods hold one static lock, rescan the folder on every call, and
 * swallow exceptions or log them to a per-kind log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AllaVel.Core.Api;
using AllaVel.Core.Support;

namespace AllaVel
{
    /// <summary>
    /// 登录账号档案 + 放账号的文件夹。
    ///
    /// 存放：设置文件所在目录下的 accounts 文件夹，按网盘分子目录，每个账号一个 XML 文件：
    ///   <根>\quark\<Key>.xml
    ///   <根>\uc\<Key>.xml
    ///   <根>\aliyun\<Key>.xml
    ///   <根>\xunlei\<Key>.xml
    /// 每份文件 = 一份 XmlSerializer 序列化的 <see cref="AccountProfile"/>，Cookie 经 SecretProtector 加密后保存。
    /// 文件名就是 Key：剔掉文件系统不允许的字符，截断到 40 位；清洗后为空时统一落到 `account.xml`。
    ///
    /// 写文件一律原子覆盖（先写 .tmp 再 File.Replace / File.Move），不留备份文件。
    /// 容错（不崩）：目录不存在就建；读坏文件就跳过那一份；改备注不动 Cookie、不换文件名。
    /// 旧格式（accounts\ 根下的 `<panKind>-<Key>.xml` 或 `<Key>.xml`）在读取时搬进对应子目录。
    /// </summary>
    public static class AccountStore
    {
        /// <summary>
        /// Guards the file operations of most public methods; a C# lock is reentrant, so Remove can
        /// call EnsurePrimaryForKind, which goes through LoadAll and SetPrimary, while already
        /// holding it.
        /// </summary>
        private static readonly object Locker = new object();
        /// <summary>
        /// Built once and shared by every read and write; LoadRaw, WriteRaw and the inline write
        /// blocks all go through this instance.
        /// </summary>
        private static readonly XmlSerializer Ser = new XmlSerializer(typeof(AccountProfile));

        /// <summary>放账号的文件夹（跟着设置文件走：设置文件同目录下的 accounts\）。</summary>
        public static string AccountsDir
        {
            get
            {
                // When the settings path has no directory part, GetDirectoryName gives null and
                // the application base directory is used instead, so the folder always resolves to
                // some absolute location.
                return Path.Combine(Path.GetDirectoryName(SettingsStore.FilePath) ?? AppDomain.CurrentDomain.BaseDirectory, "accounts");
            }
        }

        /// <summary>把昵称/备注等字符串变成合法的文件名片段：剔掉 Windows 文件名不允许的字符，并截到 40 位（和文件名上限一致）。</summary>
        public static string SafeKey(string key)
        {
            // Null or empty input maps to the same fixed name as an input that cleans down to
            // nothing, so such keys all share account.xml.
            if (string.IsNullOrEmpty(key)) return "account";
            var sb = new StringBuilder(key.Length);
            foreach (var c in key)
            {
                // Control characters (below 32) and the nine characters Windows forbids in file
                // names are dropped; everything else, including non-ASCII, is kept.
                if (c >= 32 && c != '\\' && c != '/' && c != ':' && c != '*' && c != '?' && c != '"' && c != '<' && c != '>' && c != '|')
                    sb.Append(c);
            }
            // Example: "a/b:c. " loses '/' and ':' to become "abc. ", the plain Trim gives "abc.",
            // and trimming dots and spaces gives "abc"; an input like "..." ends up empty and
            // falls back to "account".
            var s = sb.ToString().Trim().Trim('.', ' ');
            // The cut counts UTF-16 chars, so a 41-char key keeps its first 40; SuffixedKey relies
            // on this exact limit to keep its suffix visible.
            if (s.Length > 40) s = s.Substring(0, 40);
            return s.Length == 0 ? "account" : s;
        }

        /// <summary>按网盘划子文件夹：0=quark 1=uc 2=aliyun 3=xunlei；未知类型并入 quark 目录避免散落在根下。</summary>
        public static string KindDir(int panKind)
        {
            // Only 1, 2 and 3 have their own folders; 0 and any other value, such as -1 or 7, land
            // in the quark folder, so reading kind 0 also returns profiles saved under unknown
            // kinds.
            switch (panKind)
            {
                case 1: return "uc";
                case 2: return "aliyun";
                case 3: return "xunlei";
                default: return "quark";
            }
        }

        /// <summary>账号文件夹在磁盘上的实际路径（按网盘划分的子文件夹）。</summary>
        public static string KindDirPath(int panKind) { return Path.Combine(AccountsDir, KindDir(panKind)); }

        /// <summary>每份账号一个文件，文件名就是 Key（文件名里不再夹 panKind），放在 accounts\<网盘>\ 下面。</summary>
        private static string ProfilePath(int panKind, string key) { return Path.Combine(KindDirPath(panKind), SafeKey(key) + ".xml"); }

        /// <summary>迁移前的老文件名：`<panKind>-<Key>.xml`（放在 accounts\ 根下）。</summary>
        private static string LegacyPrefixedPath(int panKind, string key) { return Path.Combine(AccountsDir, panKind + "-" + SafeKey(key) + ".xml"); }

        /// <summary>迁移前的更老文件名：`<Key>.xml`（放在 accounts\ 根下、不带 panKind 前缀）。</summary>
        private static string LegacyProfilePath(string key) { return Path.Combine(AccountsDir, SafeKey(key) + ".xml"); }

        /// <summary>
        /// Returns false only when the stem is one or more ASCII digits followed by '-';
        /// "2-foo.xml" gives false, while "foo-bar.xml", "-x.xml" and "nodash.xml" give true and
        /// are treated as the unprefixed layout by MigrateLegacyFiles.
        /// </summary>
        private static bool IsLegacyFileName(string fileName)
        {
            // 带数字网盘前缀（`<数字>-`）的才算带前缀格式；其余都按不带前缀的旧格式处理。
            var stem = Path.GetFileNameWithoutExtension(fileName);
            // Only the first dash matters, so "12-a-b" is read as prefix "12" and the rest is left
            // for the caller to split.
            int dash = stem.IndexOf('-');
            if (dash <= 0) return true;
            for (int i = 0; i < dash; i++) if (stem[i] < '0' || stem[i] > '9') return true;
            return false;
        }

        // ---------- 保存 ----------

        /// <summary>
        /// 一次性清理全部已有 aliyun/xunlei 账号档里的重复档案。
        /// 按昵称归并：同一昵称的多份档案只保留一份，其余删掉。
        /// 保留顺序：有备注 > 有 AccountId > IsPrimary 为真 > LastUsedUtc 最近。
        /// 返回被删除的档案份数。昵称为空的档不动。
        /// </summary>
        public static int DedupeAllProviderAccounts()
        {
            // Counts only deletions that did not throw, so the result is the number of files
            // actually removed across both kinds.
            int removed = 0;
            // Only Aliyun and Xunlei are grouped by nickname; Quark and UC folders are never
            // touched here.
            foreach (int panKind in new[] { (int)PanKind.Aliyun, (int)PanKind.Xunlei })
            {
                // The lock is taken once per kind rather than around both, so another caller can
                // run between the two folders.
                lock (Locker)
                {
                    try
                    {
                        string dir = KindDirPath(panKind);
                        if (!Directory.Exists(dir)) continue;

                        var profiles = new List<AccountProfile>();
                        // Every file is parsed here; ones that fail to parse or have no Key are
                        // left on disk untouched rather than deleted.
                        string[] files = Directory.GetFiles(dir, "*.xml");
                        foreach (string fp in files)
                        {
                            var p = LoadRaw(fp);
                            if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                            profiles.Add(p);
                        }

                        // 按昵称分组（昵称为空的档不动——没名字就无从判断是不是同一个人）。
                        var byNick = new Dictionary<string, List<AccountProfile>>(StringComparer.Ordinal);
                        foreach (var p in profiles)
                        {
                            if (string.IsNullOrEmpty(p.Nick)) continue;
                            List<AccountProfile> list;
                            if (!byNick.TryGetValue(p.Nick, out list))
                            {
                                list = new List<AccountProfile>();
                                byNick[p.Nick] = list;
                            }
                            list.Add(p);
                        }

                        foreach (var kv in byNick)
                        {
                            var group = kv.Value;
                            // A nickname with a single profile has nothing to merge.
                            if (group.Count <= 1) continue;

                            // 有备注 > 有 AccountId > IsPrimary > LastUsedUtc 最近；排第一的保留。
                            group.Sort(delegate (AccountProfile a, AccountProfile b) {
                                // Each comparison puts b before a, so the sort is descending: a
                                // profile with a remark beats one without, then one with an
                                // AccountId, then a primary one, then the later LastUsedUtc.
                                // Example: A has only a remark, B has only an AccountId, so A
                                // stays at index 0 and B is deleted.
                                int c = ((!string.IsNullOrEmpty(b.Remark) ? 1 : 0)).CompareTo(!string.IsNullOrEmpty(a.Remark) ? 1 : 0);
                                if (c != 0) return c;
                                c = ((!string.IsNullOrEmpty(b.AccountId) ? 1 : 0)).CompareTo(!string.IsNullOrEmpty(a.AccountId) ? 1 : 0);
                                if (c != 0) return c;
                                c = b.IsPrimary.CompareTo(a.IsPrimary);
                                if (c != 0) return c;
                                return b.LastUsedUtc.CompareTo(a.LastUsedUtc);
                            });

                            // Index 0 is the survivor; every later entry in the sorted group is
                            // removed.
                            for (int i = 1; i < group.Count; i++)
                            {
                                try
                                {
                                    // The file is located again from the profile's Key through
                                    // ProfilePath rather than from the path it was read from.
                                    File.Delete(ProfilePath(panKind, group[i].Key));
                                    removed++;
                                }
                                catch { /* 删不掉就算了，不影响剩下的 */ }
                            }
                        }
                    }
                    catch { /* 清理是「尽量做」的事，任何异常都吞掉 */ }
                }
            }
            return removed;
        }

        /// <summary>
        /// 按账号身份清理重复档案：保留 <paramref name="keepKey"/>，删掉指向同一账号的其它档。
        /// 删除条件（缺一不可）：
        ///   1) 不是保留档那个文件；
        ///   2) 档案备注为空（带备注的档不删）；
        ///   3) 档案 AccountId 与 <paramref name="stableId"/> 相同；
        ///      或档案没有 AccountId、且昵称与 <paramref name="nick"/> 相同。
        /// 返回被删除的档案份数。
        /// </summary>
        public static int DedupeSameAccount(int panKind, string keepKey, string stableId, string nick)
        {
            // Without a key to keep there is no file to protect, so nothing is deleted.
            if (string.IsNullOrEmpty(keepKey)) return 0;
            int removed = 0;
            lock (Locker)
            {
                try
                {
                    string dir = KindDirPath(panKind);
                    if (!Directory.Exists(dir)) return 0;
                    // Compared by full path and ignoring case, because Windows file names are
                    // case-insensitive and the keep file may be spelled differently in the
                    // listing.
                    string keepPath = ProfilePath(panKind, keepKey);
                    foreach (string f in Directory.GetFiles(dir, "*.xml"))
                    {
                        // This skip is what stops the freshly saved profile from deleting itself.
                        if (string.Equals(Path.GetFullPath(f), Path.GetFullPath(keepPath), StringComparison.OrdinalIgnoreCase)) continue;
                        var p = LoadRaw(f);
                        if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                        if (!string.IsNullOrEmpty(p.Remark)) continue;
                        // An ID match needs both IDs non-empty and equal by ordinal comparison;
                        // two blank IDs never count as the same account.
                        bool sameStable = !string.IsNullOrEmpty(stableId) && !string.IsNullOrEmpty(p.AccountId)
                            && string.Equals(p.AccountId, stableId, StringComparison.Ordinal);
                        // The nickname fallback applies only when the stored profile has no
                        // AccountId, so a profile with a different ID is kept even if its nickname
                        // matches.
                        bool sameNickFallback = string.IsNullOrEmpty(p.AccountId) && !string.IsNullOrEmpty(nick) && !string.IsNullOrEmpty(p.Nick)
                            && string.Equals(p.Nick, nick, StringComparison.Ordinal);
                        // Profiles with a remark were already skipped above, so a user-labelled
                        // file survives even when it points to the same account. The first failing
                        // delete stops the loop; what was deleted before then stays deleted.
                        if (sameStable || sameNickFallback) { File.Delete(f); removed++; }
                    }
                }
                catch (Exception ex) { WriteAccountErrorLog(panKind, keepKey, "清理重复档案", ex); }
            }
            return removed;
        }

        /// <summary>
        /// 记下账号头像 URL，只改已有档案的头像字段；档案不存在或头像没变时什么都不做。
        /// </summary>
        public static void UpdateAvatar(int panKind, string key, string avatarUrl)
        {
            // Empty URLs are ignored, so an avatar can be set or changed here but never cleared.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(avatarUrl)) return;
            lock (Locker)
            {
                try
                {
                    string path = ProfilePath(panKind, key);
                    // Only profiles that already exist are updated; this method never creates a
                    // file.
                    if (!File.Exists(path)) return;
                    var p = LoadRaw(path);
                    // An unchanged URL returns early, so no write happens and the file's timestamp
                    // stays as it was.
                    if (p == null || string.Equals(p.AvatarUrl, avatarUrl, StringComparison.Ordinal)) return;
                    p.AvatarUrl = avatarUrl;
                    // A GUID in the temp name together with FileMode.CreateNew means the temp file
                    // is always new and never clashes with a leftover one.
                    string tmp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
                    using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        Ser.Serialize(fs, p);
                        // Flush(true) pushes the bytes to disk before the swap, so the target is
                        // replaced only by a complete file.
                        fs.Flush(true);
                    }
                    // File.Replace needs the destination to exist, which the check above
                    // guarantees; a null backup name means no backup copy is kept.
                    File.Replace(tmp, path, null);
                }
                catch (Exception ex) { WriteAccountErrorLog(panKind, key, "更新头像", ex); }
            }
        }

        /// <summary>
        /// Defaults to kind 0, so profiles saved through this overload go into the quark folder.
        /// </summary>
        public static void Save(string key, string nick, string cookie)
        {
            Save(key, nick, cookie, 0);
        }

        /// <summary>登录成功后落档。<paramref name="panKind"/> 必须传对应网盘（0=quark 1=uc 2=aliyun 3=xunlei），文件会落到对应 accounts\<网盘>\ 子文件夹。</summary>
        public static void Save(string key, string nick, string cookie, int panKind)
        {
            Save(key, nick, cookie, panKind, null);
        }

        /// <summary>
        /// 登录成功后落档；<paramref name="accountId"/> 是已知的网盘账号 ID（可为空，为空时从 Cookie 里取）。
        /// </summary>
        public static void Save(string key, string nick, string cookie, int panKind, string accountId)
        {
            // The incoming key is only a starting point; the steps below can swap it for an
            // existing profile's key, a fingerprint-suffixed key or a nickname match before
            // anything is written.
            if (string.IsNullOrEmpty(key)) return;
            lock (Locker)
            {
                try
                {
                    // Creates the root folder up front, though the kind subfolder is only created
                    // further down.
                    Directory.CreateDirectory(AccountsDir);

                    // 指向同一账号 → 不新建：沿用已有那一份档的 Key。
                    // 由 StableCookieFingerprint 统一给出稳定键（优先账号 ID，再退 Cookie 指纹）。
                    string fp = StableCookieFingerprint(cookie, accountId);
                    // An explicit account ID wins; otherwise the ID is read out of the cookie, and
                    // a null cookie is passed as "" and yields "".
                    string acctId = !string.IsNullOrEmpty(accountId)
                        ? accountId
                        : AccountIdOf(cookie ?? "");
                    // Step 1: look for a profile in this kind that is already this account,
                    // matched by account ID first and then by cookie fingerprint, and reuse its
                    // Key so the login overwrites it.
                    if (!string.IsNullOrEmpty(fp))
                    {
                        // 同网盘里指向当前账号的档，把 Key 改成那一份的 Key（覆盖同一份档，不新建、不重复）。
                        try
                        {
                            string dir = KindDirPath(panKind);
                            if (Directory.Exists(dir))
                                foreach (string f in Directory.GetFiles(dir, "*.xml"))
                                {
                                    // The first matching file wins and the loop breaks, so with
                                    // several matches the result depends on the order
                                    // Directory.GetFiles returns.
                                    var p = LoadRaw(f);
                                    if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                                    // 账号优先：先按账号 ID 匹配，再按 Cookie 指纹匹配
                                    if (!string.IsNullOrEmpty(acctId) && !string.IsNullOrEmpty(p.AccountId)
                                        && string.Equals(p.AccountId, acctId, StringComparison.Ordinal))
                                    {
                                        key = p.Key;
                                        break;
                                    }
                                    // Stored cookies are encrypted and must be decrypted before
                                    // fingerprinting; a profile whose cookie cannot be decrypted
                                    // gives a different fingerprint and is not matched here.
                                    if (StableCookieFingerprint(SecretProtector.Unprotect(p.Cookie)) == fp)
                                    {
                                        key = p.Key;
                                        break;
                                    }
                                }
                        }
                        catch (Exception ex) { WriteAccountErrorLog(panKind, key, "查重(指纹)", ex); }
                    }

                    // From here on the subfolder must exist, because the write below creates its
                    // temp file inside it.
                    Directory.CreateDirectory(KindDirPath(panKind));
                    string path = ProfilePath(panKind, key);

                    // 同一个昵称在同一家网盘（阿里云/迅雷）只保留一个账号：
                    // 账号 ID 相同的档优先，其次主账号档，再次找到的第一份同昵称（或无昵称）档。
                    if ((panKind == (int)PanKind.Aliyun || panKind == (int)PanKind.Xunlei) && !string.IsNullOrEmpty(nick))
                    {
                        try
                        {
                            // Step 2, for Aliyun and Xunlei with a non-empty nickname: merge into
                            // a profile with the same nickname or with no nickname, which can
                            // override the key chosen in step 1.
                            string dir = KindDirPath(panKind);
                            if (Directory.Exists(dir))
                            {
                                string match = null;
                                bool matchedById = false;
                                foreach (string f in Directory.GetFiles(dir, "*.xml"))
                                {
                                    var p = LoadRaw(f);
                                    if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                                    // Profiles with an empty nickname are not skipped, so they
                                    // also count as candidates for this nickname.
                                    if (!string.IsNullOrEmpty(p.Nick) && !string.Equals(p.Nick, nick, StringComparison.Ordinal))
                                        continue;
                                    // An account-ID match ends the search at once and outranks any
                                    // primary or earlier candidate.
                                    if (!string.IsNullOrEmpty(acctId) && !string.IsNullOrEmpty(p.AccountId) &&
                                        string.Equals(p.AccountId, acctId, StringComparison.Ordinal))
                                    {
                                        match = p.Key;
                                        matchedById = true;
                                        break;
                                    }

                                    // matchedById is still false whenever this line runs, because
                                    // an ID match breaks out first; so the first candidate is
                                    // taken and each later primary candidate replaces it, leaving
                                    // the last primary one seen.
                                    if (match == null || (p.IsPrimary && !matchedById))
                                        match = p.Key;
                                }
                                // With no candidate, the key from step 1 stands.
                                if (!string.IsNullOrEmpty(match))
                                {
                                    key = match;
                                    path = ProfilePath(panKind, key);
                                }
                            }
                        }
                        catch (Exception ex) { WriteAccountErrorLog(panKind, key, "同昵称归并", ex); }
                    }

                    // 同名档已存在但指纹不同、又不能由账号 ID 证明是同一账号 →
                    // 另起一个带指纹短串后缀的 Key，不覆盖别的账号的档。
                    try
                    {
                        // Step 3: if the chosen file exists and belongs to another identity, move
                        // to a new suffixed key instead of overwriting it; an empty fingerprint
                        // skips this check entirely.
                        if (!string.IsNullOrEmpty(fp) && File.Exists(path))
                        {
                            var old = LoadRaw(path);
                            if (old != null)
                            {
                                // An old profile with an unreadable cookie gives an empty
                                // fingerprint, and the empty check below lets it be overwritten
                                // rather than forking a new key.
                                string oldFp = StableCookieFingerprint(SecretProtector.Unprotect(old.Cookie));
                                bool sameAccount = !string.IsNullOrEmpty(acctId) && !string.IsNullOrEmpty(old.AccountId)
                                    && string.Equals(old.AccountId, acctId, StringComparison.Ordinal);
                                // A matching account ID proves the same account even when the two
                                // cookies fingerprint differently, so in that case no new key is
                                // made.
                                if (!sameAccount && !string.IsNullOrEmpty(oldFp) && oldFp != fp)
                                {
                                    // Example: key "Alice" with a fingerprint hashing to 1a2b3c4d
                                    // gives "Alice-1a2b3c4d"; if that file holds another identity,
                                    // the loop tries "Alice-1a2b3c4d-2", then "-3", and so on.
                                    string newKey = SuffixedKey(key, "-" + ShortFingerprint(fp));
                                    int n = 2;
                                    // The loop stops at the first key that is either free or
                                    // already holds this exact fingerprint, so a repeat login
                                    // reuses its earlier suffixed file instead of adding another.
                                    while (File.Exists(ProfilePath(panKind, newKey)))
                                    {
                                        var existing = LoadRaw(ProfilePath(panKind, newKey));
                                        // An existing file that cannot be parsed gives null, does
                                        // not count as a match, and pushes the counter on to the
                                        // next suffix.
                                        if (existing != null &&
                                            StableCookieFingerprint(SecretProtector.Unprotect(existing.Cookie)) == fp)
                                            break; // 同一身份的档已经在这个 Key 下
                                        newKey = SuffixedKey(key, "-" + ShortFingerprint(fp) + "-" + n);
                                        n++;
                                    }
                                    // The final key can be the unsuffixed one plus a counter, or
                                    // the plain suffixed one when it was free.
                                    key = newKey;
                                    path = ProfilePath(panKind, key);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { WriteAccountErrorLog(panKind, key, "查重(设备号)", ex); }

                    // 纯 raw 指纹（没有账号身份）时，阿里云/迅雷按昵称归到已有档，主账号档优先。
                    if (fp.StartsWith("raw:", StringComparison.Ordinal))
                    {
                        // Step 4 runs after the suffix step, so for a "raw:" fingerprint on Aliyun
                        // or Xunlei with a nickname, a suffixed key from step 3 can again be
                        // replaced by a same-nickname profile's key.
                        if ((panKind == (int)PanKind.Aliyun || panKind == (int)PanKind.Xunlei) && !string.IsNullOrEmpty(nick))
                        {
                            try
                            {
                                string dir = KindDirPath(panKind);
                                if (Directory.Exists(dir))
                                {
                                    string match = null;
                                    bool matchIsPrimary = false;
                                    foreach (string f in Directory.GetFiles(dir, "*.xml"))
                                    {
                                        var p = LoadRaw(f);
                                        if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                                        if (!string.IsNullOrEmpty(p.Nick) &&
                                            !string.Equals(p.Nick, nick, StringComparison.Ordinal))
                                            continue;

                                        // The first candidate is taken and is replaced only once,
                                        // by the first primary one seen. An empty nick skips this
                                        // merge, as it skips the nick merge above.
                                        if (match == null || (p.IsPrimary && !matchIsPrimary))
                                        {
                                            // Remembering whether the current match is primary is
                                            // what limits the replacement to the first primary
                                            // candidate, unlike the loop in step 2.
                                            match = p.Key;
                                            matchIsPrimary = p.IsPrimary;
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(match))
                                    {
                                        key = match;
                                        path = ProfilePath(panKind, key);
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    // Loading the existing file keeps fields this method does not set, such as
                    // Remark, AvatarUrl and IsPrimary; a missing or unparsable file starts a fresh
                    // profile.
                    var profile = LoadRaw(path);
                    if (profile == null)
                    {
                        profile = new AccountProfile();
                        profile.Key = key;
                    }
                    // Set again for loaded profiles, so the stored Key always equals the key the
                    // file name was derived from.
                    profile.Key = key;

                    // An empty nickname keeps the stored one instead of blanking it.
                    if (!string.IsNullOrEmpty(nick)) profile.Nick = nick;

                    // The cookie is always replaced, even with an empty string when null is
                    // passed, and is encrypted before it is stored.
                    profile.Cookie = SecretProtector.Protect(cookie ?? "");
                    profile.PanKind = panKind;
                    // Like the nickname, an unknown account ID never clears a stored one.
                    if (!string.IsNullOrEmpty(acctId))
                        profile.AccountId = acctId;
                    // LastUsedUtc drives ordering in LoadAll and the primary choice, so every
                    // successful save makes this the most recent account of its kind.
                    profile.LastUsedUtc = DateTime.UtcNow;

                    // 主账号：该网盘还没有主账号时新档设为主账号。
                    if (!profile.IsPrimary && !HasPrimaryFlag(panKind))
                        profile.IsPrimary = true;

                    // 原子覆盖同一个文件：写完临时文件再 File.Replace，不留备份。
                    string tmp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
                    // HasPrimaryFlag above reads the disk, including this profile's previous
                    // version, so a profile that was primary before keeps the flag and no second
                    // primary is created.
                    using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        Ser.Serialize(fs, profile);
                        fs.Flush(true);
                    }
                    // File.Replace works only onto an existing file, so a new profile is moved
                    // into place instead.
                    if (File.Exists(path))
                        File.Replace(tmp, path, null);
                    else
                        File.Move(tmp, path);

                    // 阿里云/迅雷：收敛同一身份的旧重复档（只删同一账号的档）。
                    if (panKind == (int)PanKind.Aliyun || panKind == (int)PanKind.Xunlei)
                    {
                        // Runs after the write so the kept file already exists with its new
                        // AccountId; duplicates without a remark that share the ID or the nickname
                        // are deleted.
                        int identRemoved = DedupeSameAccount(panKind, key, acctId, nick);
                        if (identRemoved > 0)
                            WriteAccountErrorLog(panKind, key, "重复档案已收敛",
                                new InvalidOperationException("删掉了 " + identRemoved + " 份同一账号的历史档案"));
                    }

                    // 顺手收掉这个账号在旧位置上留下的文件。
                    try
                    {
                        // Both legacy names are derived from the final key, so only files matching
                        // it in the root are considered.
                        foreach (string legacy in new[] { LegacyPrefixedPath(panKind, key), LegacyProfilePath(key) })
                        {
                            if (File.Exists(legacy))
                            {
                                var lp = LoadRaw(legacy);
                                // An unreadable legacy file is deleted outright; a readable one
                                // only when its kind matches or its name carries this kind's
                                // numeric prefix.
                                if (lp == null) { File.Delete(legacy); continue; }
                                // 网盘类型一致，或文件名带的就是这个网盘前缀时才删。
                                if (lp.PanKind == panKind
                                    || string.Equals(Path.GetFileName(legacy), panKind + "-" + SafeKey(key) + ".xml", StringComparison.OrdinalIgnoreCase))
                                    File.Delete(legacy);
                            }
                        }
                    }
                    catch { /* 旧文件删不掉就算了，启动时的迁移会再试 */ }
                }
                catch (Exception ex) { LogSaveFailure(panKind, key, ex); }
            }
        }

        /// <summary>账号的稳定指纹（不带已知账号 ID）。</summary>
        public static string StableCookieFingerprint(string cookie)
        {
            // Passing a null account ID lets AccountIdentity derive the fingerprint from the
            // cookie alone, which is how stored profiles are compared in the lookups here.
            return StableCookieFingerprint(cookie, null);
        }

        /// <summary>
        /// 账号的稳定指纹：由 <see cref="AccountIdentity.Fingerprint"/> 给出，
        /// <paramref name="accountId"/> 是已知的网盘账号 ID（可为空）。
        /// </summary>
        public static string StableCookieFingerprint(string cookie, string accountId)
        {
            // Save compares this two-argument result with the one-argument fingerprints of stored
            // cookies, so the two forms must agree whenever the given ID is also the one found in
            // the cookie.
            return AccountIdentity.Fingerprint(cookie, accountId);
        }

        /// <summary>从凭据里取出网盘账号 ID（没有就是 ""）。</summary>
        public static string AccountIdOf(string credential) { return AccountIdentity.AccountIdFrom(credential) ?? ""; }

        /// <summary>
        /// Passes straight through to AccountIdentity; nothing in this class calls it.
        /// </summary>
        public static string ExtractDeviceIdForDisplay(string credential)
        {
            return AccountIdentity.DeviceIdFrom(credential);
        }

        /// <summary>把指纹压成一个文件名够用的短串。只用于 key 改名。</summary>
        private static string ShortFingerprint(string fingerprint)
        {
            // An empty or null fingerprint gives the fixed suffix "0".
            if (string.IsNullOrEmpty(fingerprint)) return "0";
            // 32 位 FNV-1a
            uint h = 2166136261;
            // Each UTF-16 char is XORed into the hash and then multiplied by the FNV prime, with
            // uint arithmetic wrapping on overflow; the start value is the FNV offset basis.
            foreach (char c in fingerprint)
            {
                h ^= c;
                h *= 16777619;
            }
            // Always eight lowercase hex digits, so a suffix "-" plus the hash is nine characters.
            return h.ToString("x8");
        }

        /// <summary>Key 加上后缀：Key 先截短，让后缀在 SafeKey 截到 40 位后仍留在文件名里。</summary>
        private static string SuffixedKey(string key, string suffix)
        {
            // Example: a 40-char key with a 9-char suffix keeps its first 31 chars, giving exactly
            // 40, which SafeKey then leaves intact; a 10-char key is kept whole.
            int cut = Math.Min(key.Length, 40 - suffix.Length);
            // Stepping back one char avoids ending on half of a surrogate pair, which would leave
            // a lone high surrogate in the file name.
            if (cut > 0 && char.IsHighSurrogate(key[cut - 1])) cut--;
            // SafeKey later strips forbidden characters from this result, which can only make it
            // shorter, so the suffix still survives the 40-char cut.
            return key.Substring(0, cut) + suffix;
        }

        // ---------- 查询 ----------

        /// <summary>用 Cookie 找到对应档案并改昵称。</summary>
        public static void UpdateNickByCookie(int panKind, string cookie, string nick)
        {
            // Both values are required; an empty nickname is never written here.
            if (string.IsNullOrEmpty(cookie) || string.IsNullOrEmpty(nick)) return;
            // The fingerprint is built from the cookie alone, with no account ID, so matching uses
            // only cookie content.
            string fp = StableCookieFingerprint(cookie);
            if (string.IsNullOrEmpty(fp)) return;
            lock (Locker)
            {
                try
                {
                    string dir = KindDirPath(panKind);
                    if (!Directory.Exists(dir)) return;
                    foreach (string f in Directory.GetFiles(dir, "*.xml"))
                    {
                        var p = LoadRaw(f);
                        if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                        // Only the first file whose decrypted cookie fingerprints the same is
                        // changed; any later duplicate is left alone.
                        if (StableCookieFingerprint(SecretProtector.Unprotect(p.Cookie)) != fp) continue;
                        // Returning when the nickname is already equal skips the write entirely.
                        if (string.Equals(p.Nick, nick, StringComparison.Ordinal)) return;
                        p.Nick = nick;
                        // The kind is also written back, so a profile with a wrong stored PanKind
                        // is corrected to this folder's kind.
                        p.PanKind = panKind;
                        string tmp = f + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
                        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            Ser.Serialize(fs, p);
                            fs.Flush(true);
                        }
                        // Any failure in this method is swallowed without a log entry.
                        File.Replace(tmp, f, null);
                        return;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// A null filter reads all four kind folders.
        /// </summary>
        public static List<AccountProfile> LoadAll() { return LoadAll(null); }

        /// <summary>读取账号档（可只读单一网盘子目录）。</summary>
        public static List<AccountProfile> LoadAll(PanKind? only)
        {
            // Filled under the lock; deduplication and primary handling below run after the lock
            // is released.
            var list = new List<AccountProfile>();
            lock (Locker)
            {
                try
                {
                    // Runs on every load, so legacy root files are moved before the subfolders are
                    // read.
                    MigrateLegacyFiles();
                    // An out-of-range kind maps through KindDir to the quark folder, since the
                    // cast is not checked.
                    foreach (int panKind in only.HasValue
                        ? new[] { (int)only.Value }
                        : new[] { 0, 1, 2, 3 })
                    {
                        string dir = KindDirPath(panKind);
                        if (!Directory.Exists(dir)) continue;
                        foreach (string f in Directory.GetFiles(dir, "*.xml"))
                        {
                            var p = LoadRaw(f);
                            if (p == null) continue;
                            // Records whether an encrypted value was stored at all, so a failed
                            // decryption can be told apart from a profile that never had a cookie.
                            bool hadDpapi = !string.IsNullOrEmpty(p.Cookie);
                            p.Cookie = SecretProtector.Unprotect(p.Cookie);
                            // Such profiles are still returned, with an empty cookie and
                            // CredentialUnreadable set, so the caller can show them as needing a
                            // new login.
                            if (hadDpapi && string.IsNullOrEmpty(p.Cookie)) p.CredentialUnreadable = true;
                            // Profiles with neither a cookie nor a key are dropped, since they
                            // cannot be looked up or used.
                            if (string.IsNullOrEmpty(p.Cookie) && string.IsNullOrEmpty(p.Key)) continue;
                            // The folder decides the kind, overriding whatever PanKind is stored
                            // inside the file.
                            p.PanKind = panKind;
                            list.Add(p);
                        }
                    }
                }
                catch { /* 读不到就当没有，不影响正常启动 */ }
            }

            // 按最近登录排序后去重：同网盘下 Key（不分大小写）只留一份，
            // 有 Cookie 的档再按同网盘下的 Cookie 指纹只留一份。
            var seenKeyIndex = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Fingerprints are kept per kind, so the same cookie in two different kinds is not
            // treated as a duplicate.
            var seenFp = new HashSet<string>(StringComparer.Ordinal);
            var deduped = new List<AccountProfile>(list.Count);
            // Iterating newest first means the most recently used profile is the one kept for each
            // duplicate group.
            foreach (AccountProfile p in list.OrderByDescending(x => x.LastUsedUtc))
            {
                string keyNorm = p.PanKind + "\u0001" + p.Key;
                if (!seenKeyIndex.Add(keyNorm)) continue;
                // Key duplicates are dropped before the fingerprint is recorded, so a skipped
                // profile never reserves a fingerprint.
                string fpNorm = p.PanKind + "\u0001" + StableCookieFingerprint(p.Cookie);
                // Profiles with an empty cookie skip the fingerprint check (the Add is not
                // evaluated) and are always kept once their key is unique.
                if (string.IsNullOrEmpty(p.Cookie) || seenFp.Add(fpNorm))
                    deduped.Add(p);
            }
            // Sorted again by LastUsedUtc descending, so index 0 is the newest profile; callers
            // such as GetPrimary and EnsurePrimaryForKind rely on this.
            deduped.Sort(delegate(AccountProfile a, AccountProfile b) { return b.LastUsedUtc.CompareTo(a.LastUsedUtc); });

            // 主账号：列表里最近登录的那份作为主账号；
            // 同一网盘已有别的主账号就把标记转到它身上，没有主账号就直接设它。
            if (deduped.Count > 1)
            {
                // Only the newest profile's own kind is checked, so with several kinds loaded the
                // other kinds' flags are left as they are.
                var existingPrimary = deduped.FirstOrDefault(x => x.IsPrimary && x.PanKind == deduped[0].PanKind);
                // Moves the flag in memory and on disk to the newest profile; this makes loading a
                // write operation too.
                if (existingPrimary != null && !object.ReferenceEquals(existingPrimary, deduped[0]))
                {
                    existingPrimary.IsPrimary = false;
                    deduped[0].IsPrimary = true;
                    try { SetPrimary(deduped[0].PanKind, deduped[0].Key); } catch { }
                }
                else if (existingPrimary == null)
                {
                    // With one profile in the list nothing here runs, so a single unflagged
                    // profile stays unflagged until EnsurePrimaryForKind sets it.
                    deduped[0].IsPrimary = true;
                    try { SetPrimary(deduped[0].PanKind, deduped[0].Key); } catch { }
                }
            }
            return deduped;
        }

        /// <summary>把旧格式账号从 accounts\ 根下搬到对应网盘的子文件夹，并把文件名从 `<网盘>-<Key>.xml` 改成只剩 `<Key>.xml`。</summary>
        private static void MigrateLegacyFiles()
        {
            // Only the top level of the accounts folder is scanned, so files already in the kind
            // subfolders are not touched here.
            string old = AccountsDir;
            if (!Directory.Exists(old)) return;
            string[] oldFiles;
            // A listing failure stops the migration silently, and loading carries on with whatever
            // is already in the subfolders.
            try { oldFiles = Directory.GetFiles(old, "*.xml"); } catch { return; }
            foreach (string of in oldFiles)
            {
                var p = LoadRaw(of);
                if (p == null) continue;
                string stem = Path.GetFileNameWithoutExtension(of);
                // The profile's own PanKind and Key are the defaults; the file name only fills
                // gaps or overrides the kind.
                int panKind = p.PanKind; string key = p.Key ?? "";
                // Prefixed names like "2-foo.xml" take their kind from the prefix when it is 0 to
                // 3; "12-foo" is out of range, so the stored PanKind is kept.
                if (!IsLegacyFileName(of))
                {
                    int dash = stem.IndexOf('-');
                    int pk;
                    // IsLegacyFileName returned false, so dash is at least 1 here and the
                    // substring is never empty.
                    if (int.TryParse(stem.Substring(0, dash), out pk) && pk >= 0 && pk <= 3) panKind = pk;
                    // For "2-foo" with no stored key, the key becomes "foo".
                    if (string.IsNullOrEmpty(key)) key = stem.Substring(dash + 1);
                }
                else if (string.IsNullOrEmpty(key)) key = stem;
                // Unreadable files were already skipped, and a profile with no usable key has
                // nowhere to go, so it stays in the root.
                if (string.IsNullOrEmpty(key)) continue;
                try
                {
                    string target = ProfilePath(panKind, key);
                    // The target lies in a subfolder, so this equality mainly guards against
                    // moving a file onto itself.
                    if (string.Equals(target, of, StringComparison.OrdinalIgnoreCase)) continue; // 已经在新位置
                    Directory.CreateDirectory(KindDirPath(panKind));
                    // If the subfolder already holds this key, that copy wins and the root file is
                    // deleted rather than moved.
                    if (File.Exists(target)) File.Delete(of); else File.Move(of, target);
                }
                catch { /* 搬不动就保留原样、下次启动再试 */ }
            }
        }

        /// <summary>用 Cookie 找这个账号保存时的 Key（文件名 = 那份档案的 Key），找不到返回 ""。</summary>
        public static string FindKeyByCookie(int panKind, string cookie)
        {
            // Without a fingerprint nothing can be matched, so "" is returned before touching the
            // disk.
            string fp = StableCookieFingerprint(cookie);
            if (string.IsNullOrEmpty(fp)) return "";
            try
            {
                string dir = KindDirPath(panKind);
                if (!Directory.Exists(dir)) return "";
                // Runs without taking the lock and returns the first match in listing order.
                foreach (string f in Directory.GetFiles(dir, "*.xml"))
                {
                    var p = LoadRaw(f);
                    if (p != null && !string.IsNullOrEmpty(p.Key) &&
                        StableCookieFingerprint(SecretProtector.Unprotect(p.Cookie)) == fp)
                        return p.Key;
                }
            }
            catch { }
            return "";
        }

        /// <summary>按 Key 直接读一份档案并解出 Cookie（文件名直接就是 Key，不用先枚举）。</summary>
        public static AccountProfile Get(int panKind, string key)
        {
            // Reads exactly one file, whose name comes from SafeKey, so keys that clean to the
            // same name share one profile.
            if (string.IsNullOrEmpty(key)) return null;
            lock (Locker)
            {
                // A missing or corrupt file both give null.
                var p = LoadRaw(ProfilePath(panKind, key));
                if (p == null) return null;
                // Unlike LoadAll, a failed decryption here leaves the cookie empty without setting
                // CredentialUnreadable.
                p.Cookie = SecretProtector.Unprotect(p.Cookie);
                return p;
            }
        }

        /// <summary>
        /// 删除账号档。账号文件夹里的文件就是账号，删什么直接靠路径。
        /// 返回 false 时 <paramref name="error"/> 里带上人话原因（没权限、文件夹没了、文件被占用之类）。
        /// 删掉的是主账号时，自动从剩下的档里指定新的主账号。
        /// </summary>
        public static bool Remove(int panKind, string key, out string error)
        {
            // Reset first so that a successful call always leaves error null.
            error = null;
            if (string.IsNullOrEmpty(key))
            {
                error = "账号标识为空，无法定位要删除的档案。";
                return false;
            }
            lock (Locker)
            {
                // Read before deleting, since the primary flag cannot be checked once the file is
                // gone.
                bool removed = false, wasPrimary = false;
                try
                {
                    // Existence is checked before the read because LoadRaw returns null for a
                    // missing file, which would look the same as a corrupt one.
                    string path = ProfilePath(panKind, key);
                    if (File.Exists(path))
                    {
                        var p = LoadRaw(path);
                        wasPrimary = p != null && p.IsPrimary;
                    }

                    // A missing main file is not an error; the call can still succeed by deleting
                    // a legacy file.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        removed = true;
                    }

                    // 迁移前残留的旧名文件也一并收尾（只删网盘类型对得上的或读不出的）。
                    foreach (string legacy in new[] { LegacyPrefixedPath(panKind, key), LegacyProfilePath(key) })
                    {
                        // Legacy files of another kind are kept, because the unprefixed name can
                        // belong to any kind.
                        if (File.Exists(legacy))
                        {
                            var lp = LoadRaw(legacy);
                            // Any of the three deletes can set removed, so true means at least one
                            // file went away.
                            if (lp == null || lp.PanKind == panKind) { File.Delete(legacy); removed = true; }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // removed can already be true when a later legacy delete throws, so the caller
                    // may get true with an error message.
                    error = DescribeRemoveError(ex);
                    LogRemoveFailure(panKind, key, ex);
                }
                // A new primary is chosen only when a primary profile was actually deleted.
                if (removed && wasPrimary)
                {
                    // The reentrant lock lets this call run LoadAll and SetPrimary while the lock
                    // is still held.
                    try { EnsurePrimaryForKind(panKind); }
                    catch (Exception ex) { LogRemoveFailure(panKind, key, ex); if (string.IsNullOrEmpty(error)) error = "账号已删除，但没能自动指定新的主账号：" + ex.Message; }
                }
                return removed;
            }
        }

        /// <summary>
        /// 把底层异常翻译成「人话」。
        /// </summary>
        private static string DescribeRemoveError(Exception ex)
        {
            // DirectoryNotFoundException and PathTooLongException both derive from IOException, so
            // they must be tested before it or the general IOException message would take over.
            if (ex is UnauthorizedAccessException)
                return "没有权限删除这个文件（可能被系统安全软件保护，或文件是只读的）。";
            if (ex is DirectoryNotFoundException)
                return "账号档案所在的文件夹已经不存在了。";
            if (ex is PathTooLongException)
                return "账号档案的路径太长，Windows 无法处理。";
            // The system message is appended because sharing violations and disk errors share this
            // exception type.
            if (ex is IOException)
                return "文件正被占用或磁盘出问题：" + ex.Message;
            return ex.Message;
        }

        private static void LogRemoveFailure(int panKind, string key, Exception ex)
        {
            WriteAccountErrorLog(panKind, key, "删除", ex);
        }

        private static void LogSaveFailure(int panKind, string key, Exception ex)
        {
            WriteAccountErrorLog(panKind, key, "保存", ex);
        }

        /// <summary>
        /// 账号档操作失败时，把动作、网盘、Key 和异常写进对应网盘子目录下的 <c>account-errors.log</c>。
        /// </summary>
        private static void WriteAccountErrorLog(int panKind, string key, string action, Exception ex)
        {
            try
            {
                // One line per failure, e.g. "<local time>  保存账号档案失败 kind=2 key=Alice :
                // IOException - <message>".
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + "  " + action + "账号档案失败 kind=" + panKind + " key=" + key + " : "
                    + ex.GetType().Name + " - " + ex.Message + Environment.NewLine;
                // The log goes into the kind folder given by KindDirPath, so each kind keeps its
                // own account-errors.log; a null key still resolves through SafeKey.
                string logDir = Path.GetDirectoryName(ProfilePath(panKind, key));
                if (!string.IsNullOrEmpty(logDir))
                {
                    Directory.CreateDirectory(logDir);
                    File.AppendAllText(Path.Combine(logDir, "account-errors.log"), line, System.Text.Encoding.UTF8);
                }
            }
            catch { /* 日志也写不了就算了、不影响正常流程 */ }
        }

        /// <summary>
        /// 把某网盘下 Key 为 <paramref name="key"/> 的档设为主账号（IsPrimary=true），其他档清为 false。
        /// </summary>
        public static void SetPrimary(int panKind, string key)
        {
            // The match ignores case, so "alice" and "Alice" refer to the same profile here.
            if (string.IsNullOrEmpty(key)) return;
            lock (Locker)
            {
                try
                {
                    string dir = KindDirPath(panKind);
                    if (!Directory.Exists(dir)) return;
                    foreach (string f in Directory.GetFiles(dir, "*.xml"))
                    {
                        var p = LoadRaw(f);
                        if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                        // Every other profile in the kind has its flag cleared, so at most one
                        // file in the folder stays primary after a full pass.
                        bool want = string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase);
                        // Only files whose flag changes are rewritten; a failed WriteRaw returns
                        // false and is ignored.
                        if (p.IsPrimary != want) { p.IsPrimary = want; WriteRaw(f, p); }
                    }
                }
                catch (Exception ex) { WriteAccountErrorLog(panKind, key, "设主账号", ex); }
            }
        }

        /// <summary>某网盘的主账号（IsPrimary 为真者，否则取该网盘最近登录 LastUsedUtc 的一个；都没有则 null）。</summary>
        public static AccountProfile GetPrimary(int panKind)
        {
            // LoadAll has already moved the primary flag to the newest profile when there is more
            // than one, so the loop below usually finds it at index 0.
            List<AccountProfile> all;
            try { all = LoadAll((PanKind)panKind); }
            catch { return null; }
            if (all == null || all.Count == 0) return null;
            foreach (AccountProfile p in all) if (p.IsPrimary) return p;
            // With no flagged profile, the newest one is returned without being marked primary.
            return all[0];
        }

        /// <summary>给档案设/清备注（只改备注字段，不动 Cookie、不换文件名）。返回是否真的改到了。</summary>
        public static bool SetRemark(int panKind, string key, string remark)
        {
            // Returns false, rather than throwing, for an empty key, a missing or corrupt file, or
            // a failed write.
            if (string.IsNullOrEmpty(key)) return false;
            lock (Locker)
            {
                try
                {
                    string path = ProfilePath(panKind, key);
                    var p = LoadRaw(path);
                    if (p == null) return false;
                    // Null and whitespace become an empty remark, which clears it; a remark keeps
                    // a profile from being deleted by DedupeSameAccount.
                    p.Remark = (remark ?? "").Trim();
                    // The result is that of the write, so true means the file on disk was
                    // replaced.
                    return WriteRaw(path, p);
                }
                catch (Exception ex) { WriteAccountErrorLog(panKind, key, "改备注", ex); return false; }
            }
        }

        /// <summary>
        /// 给每个网盘补上主账号标记：没有任何账号是主账号时，把 LastUsedUtc 最新的那个设为主账号。
        /// </summary>
        public static void EnsurePrimaryFlags()
        {
            // Each kind is handled in its own try, so a failure in one does not stop the others.
            foreach (PanKind pk in new[] { PanKind.Quark, PanKind.Uc, PanKind.Aliyun, PanKind.Xunlei })
            {
                try { EnsurePrimaryForKind((int)pk); }
                catch { /* 补不回来就算了，不影响启动 */ }
            }
        }

        /// <summary>
        /// Reads the disk without taking the lock; Save calls it while already holding it.
        /// </summary>
        private static bool HasPrimaryFlag(int panKind)
        {
            try
            {
                string dir = KindDirPath(panKind);
                if (!Directory.Exists(dir)) return false;
                foreach (string f in Directory.GetFiles(dir, "*.xml"))
                {
                    // Corrupt files are skipped, so a primary flag inside an unreadable file is
                    // not seen.
                    var p = LoadRaw(f);
                    if (p != null && p.IsPrimary) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// LoadAll has already assigned a primary when there are two or more profiles, so this
        /// mainly covers a single unflagged profile.
        /// </summary>
        private static void EnsurePrimaryForKind(int panKind)
        {
            List<AccountProfile> all;
            try { all = LoadAll((PanKind)panKind); }
            catch { return; }
            if (all == null || all.Count == 0) return;
            // Any flagged profile is enough; the flag is not moved to a newer one here.
            foreach (AccountProfile p in all) if (p.IsPrimary) return;
            // SetPrimary is given the profile's key, which points to its file through ProfilePath.
            SetPrimary(panKind, all[0].Key); // 列表已经按最近登录排好了
        }

        /// <summary>
        /// Shared atomic write used by SetPrimary and SetRemark; every exception becomes false, so
        /// callers learn only whether it worked.
        /// </summary>
        private static bool WriteRaw(string path, AccountProfile p)
        {
            try
            {
                // A GUID temp name with CreateNew cannot reuse or overwrite an existing temp file.
                string tmp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    Ser.Serialize(fs, p);
                    // Flushing to disk before the swap means an interruption leaves either the old
                    // file or the new one, never a half-written target.
                    fs.Flush(true);
                }
                // Replace needs an existing destination and Move needs a missing one, so the check
                // picks the call that fits; the null backup name means no backup is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The single read path: missing files, locked files and XML that fails to parse all give
        /// null, so callers skip them instead of aborting the scan.
        /// </summary>
        private static AccountProfile LoadRaw(string path)
        {
            try
            {
                // Checked first so that a missing file returns null without raising and catching
                // an exception.
                if (!File.Exists(path)) return null;
                using (var fs = File.OpenRead(path))
                    return Ser.Deserialize(fs) as AccountProfile;
            }
            catch { return null; } // 坏文件就跳过这一份，不炸整个读的过程
        }
    }
}
