/*
 * Encrypts and decrypts sensitive text fields with Windows DPAPI in current-user scope, storing
 * them as the "enc:v1:" prefix plus Base64 ciphertext. Extra entropy comes from a 32-byte random
 * key file created on first use. If that file cannot be read or written, a fixed built-in value is
 * used instead, and decryption tries the loaded entropy first and then the built-in one.
 * ProtectField and UnprotectField sit in front of Protect and Unprotect with two bounded in-memory
 * maps. Encryption failures throw, while decryption failures yield an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace AllaVel.Core.Support
{
    public static class SecretProtector
    {
        /// <summary>旧版固定熵。新格式使用 EntropyFilePath 指向的独立密钥文件。</summary>
        private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("AllaVel.Downloader.Cookie.v1");
        /// <summary>
        /// GetEntropy loads this once and keeps it for the rest of the process, including when it
        /// fell back to the built-in value.
        /// </summary>
        private static byte[] _entropy;
        private static string _entropyPath;
        private static readonly object EntropyLock = new object();

        /// <summary>密钥文件路径（只进程内缓存一次）。</summary>
        public static string EntropyFilePath
        {
            get
            {
                // Computed on first access and cached. The key file sits in an AllaVel folder
                // under local application data, or under roaming application data if resolving the
                // local folder throws.
                if (_entropyPath != null) return _entropyPath;
                string baseDir;
                try { baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaVel"); }
                catch { baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AllaVel"); }
                _entropyPath = Path.Combine(baseDir, "secret.key");
                return _entropyPath;
            }
        }

        private const string Prefix = "enc:v1:";

        // 同一明文/密文的加解密结果缓存，避免重复走 DPAPI。
        private const int MaxMemoEntries = 4096;
        private static readonly object MemoLock = new object();
        private static readonly Dictionary<string, string> MemoPlainToCipher =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> MemoCipherToPlain =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public sealed class SecretProtectionException : Exception
        {
            public SecretProtectionException(string message, Exception inner) : base(message, inner) { }
        }

        public static bool IsProtected(string value)
            => !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>
        /// 加密单个敏感文本字段，输出可序列化的 "enc:v1:&lt;base64&gt;" 字符串。
        /// 空串返回空串；已加密的原样返回（幂等）。作用域：当前 Windows 用户账户，
        /// 同机其它用户账户无法解密，其他机器（含同账户重装系统）也无法解密 —— 这是预期行为。
        /// 加密失败（如 DPAPI 上下文异常）抛 SecretProtectionException，绝不静默回退成明文落盘，
        /// 否则会出现「提示加密、实际仍是明文 JSON」的假象。
        /// </summary>
        public static string ProtectField(string plain)
        {
            // Unlike Protect, a null input comes back as null rather than as an empty string.
            if (string.IsNullOrEmpty(plain)) return plain;
            if (IsProtected(plain)) return plain;
            string hit;
            if (TryMemo(MemoPlainToCipher, plain, out hit)) return hit;
            string cipher = Protect(plain);
            PutMemo(MemoPlainToCipher, plain, cipher);
            return cipher;
        }

        /// <summary>
        /// 解密单个敏感文本字段。非 "enc:v1:" 开头时原样返回，兼容历史明文与测试。
        /// 解密失败（跨用户账户、机器变更、数据损坏、base64 格式被改）返回空串，
        /// 绝不把密文字符串当作明文返回（防止它被拼进任何 URL/HTTP 头/日志）。
        /// </summary>
        public static string UnprotectField(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored;
            string hit;
            if (TryMemo(MemoCipherToPlain, stored, out hit)) return hit;
            string plain = Unprotect(stored);
            // Only non-empty results are cached, so failed decryptions are retried on every call.
            // Input without the prefix comes back unchanged and is cached as mapping to itself.
            if (!string.IsNullOrEmpty(plain)) PutMemo(MemoCipherToPlain, stored, plain);
            return plain;
        }

        private static bool TryMemo(Dictionary<string, string> memo, string key, out string value)
        {
            lock (MemoLock) return memo.TryGetValue(key, out value);
        }

        private static void PutMemo(Dictionary<string, string> memo, string key, string value)
        {
            lock (MemoLock)
            {
                // When a map reaches 4096 entries it is emptied completely before the new entry
                // goes in, so it never holds more than MaxMemoEntries items.
                if (memo.Count >= MaxMemoEntries) memo.Clear();
                memo[key] = value;
            }
        }

        /// <summary>测试专用：清空加解密结果缓存。</summary>
        public static void ClearFieldCache()
        {
            lock (MemoLock)
            {
                MemoPlainToCipher.Clear();
                MemoCipherToPlain.Clear();
            }
        }

        private static byte[] GetEntropy()
        {
            // Double-checked locking: the unlocked read skips the lock once the entropy is loaded,
            // and the second check inside the lock stops two threads from both loading or creating
            // the key file.
            if (_entropy != null) return _entropy;
            lock (EntropyLock)
            {
                if (_entropy != null) return _entropy;
                _entropy = LoadOrCreateEntropy();
                return _entropy;
            }
        }

        /// <summary>
        /// 密钥操作诊断回调（可选）。不接也不影响加解密主流程。
        /// </summary>
        public static Action<string> DiagSink { get; set; }

        private static byte[] LoadOrCreateEntropy()
        {
            string path = EntropyFilePath;
            bool exists;
            // If existence cannot be determined, the file is assumed to be present. That routes to
            // reading it rather than overwriting it with a new key.
            try { exists = File.Exists(path); } catch { exists = true; }
            if (exists)
            {
                try
                {
                    byte[] data = File.ReadAllBytes(path);
                    if (data != null && data.Length >= 32) return data;
                }
                catch { }
                // 文件在但读不出 / 长度不达标：退回内置熵，文件保持原样不删，并通过 DiagSink 报告。
                try { DiagSink?.Invoke("[密钥] 独立密钥文件读不出来或长度不对，已退回内置熵；既有密文仍会尝试用内置熵解密，文件保留未删（" + path + "）"); }
                catch { }
                return LegacyEntropy;
            }
            try
            {
                byte[] fresh = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(fresh);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, fresh);
                // The ACL is tightened after the bytes are written; if hardening fails, the key is
                // still returned and used.
                HardenAcl(path);
                return fresh;
            }
            catch
            {
                // Any failure while generating or writing the key falls back to the built-in
                // entropy, so values encrypted during this run use the legacy value.
                return LegacyEntropy;
            }
        }

        private static void HardenAcl(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                var sec = fi.GetAccessControl();
                // Turns off inheritance and drops the inherited rules, then grants only the
                // current Windows user full control; any exception leaves the file with the ACL it
                // already had.
                sec.SetAccessRuleProtection(true, false);
                var id = WindowsIdentity.GetCurrent();
                if (id != null && id.User != null)
                    sec.AddAccessRule(new FileSystemAccessRule(id.User, FileSystemRights.FullControl, AccessControlType.Allow));
                fi.SetAccessControl(sec);
            }
            catch { }
        }

        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            if (IsProtected(plain)) return plain;
            try
            {
                byte[] raw = Encoding.UTF8.GetBytes(plain);
                byte[] enc = ProtectedData.Protect(raw, GetEntropy(), DataProtectionScope.CurrentUser);
                return Prefix + Convert.ToBase64String(enc);
            }
            catch (Exception ex)
            {
                // 绝不静默返回明文 —— 调用方靠返回值拿持久化字符串，返回明文=密钥落盘。带上原始异常作为根因。
                throw new SecretProtectionException("DPAPI 加密失败，已拒绝保存明文", ex);
            }
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            if (!IsProtected(stored)) return stored;
            byte[] enc;
            // A damaged Base64 payload yields an empty string rather than an exception.
            try { enc = Convert.FromBase64String(stored.Substring(Prefix.Length)); }
            catch { return ""; }
            byte[] primary = GetEntropy();
            byte[] raw;
            if (TryUnprotect(enc, primary, out raw))
                return Encoding.UTF8.GetString(raw);
            // The reference check skips the second attempt when the loaded entropy already is the
            // built-in array. Values written under the legacy entropy therefore still decrypt
            // after a key file appears.
            if (primary != LegacyEntropy && TryUnprotect(enc, LegacyEntropy, out raw))
                return Encoding.UTF8.GetString(raw);
            return "";
        }

        private static bool TryUnprotect(byte[] enc, byte[] entropy, out byte[] raw)
        {
            // Any DPAPI failure, such as a different user, a different entropy or damaged data, is
            // reported as false instead of thrown.
            try { raw = ProtectedData.Unprotect(enc, entropy, DataProtectionScope.CurrentUser); return true; }
            catch { raw = null; return false; }
        }
    }
}
