using System;
using System.IO;
using System.Text.Json;
using AllaVel.Core.Support;

namespace AllaVel
{
    /// <summary>
    /// settings.json：放在程序目录（跟着程序走）；程序目录写不进去时改放 AppData\Local\AllaVel。
    /// 凭证类字段用 SecretProtector.ProtectField 加密成 "enc:v1:..." 再落盘，读回时解密。
    /// </summary>
    public static class SettingsStore
    {
        private const string FileName = "settings.json";
        private static readonly object Gate = new object();
        private static string _path;

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>设置文件完整路径（进程内只定一次）。</summary>
        public static string FilePath
        {
            get
            {
                lock (Gate)
                {
                    if (_path != null) return _path;
                    string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                    // 程序目录已有设置文件、或程序目录可写，就用程序目录；否则退到 AppData。
                    _path = File.Exists(beside) || Util.IsWritable(AppDomain.CurrentDomain.BaseDirectory)
                        ? beside
                        : Path.Combine(Util.GetLocalAppDataDir(), FileName);
                    return _path;
                }
            }
        }

        /// <summary>设置文件同目录下的另一个数据文件（定不下设置目录时退到 AppData\Local\AllaVel）。</summary>
        internal static string BesideSettings(string fileName)
        {
            try { return Path.Combine(Path.GetDirectoryName(FilePath), fileName); }
            catch { return Path.Combine(Util.GetLocalAppDataDir(), fileName); }
        }

        /// <summary>读不动的数据文件改名留档（同名留档已在就不动），让下次保存盖不掉它；返回留档的文件名。</summary>
        internal static string SetAsideBroken(string path)
        {
            string dest = path + ".broken-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            if (!File.Exists(dest)) File.Move(path, dest);
            return Path.GetFileName(dest);
        }

        /// <summary>读设置；文件不存在或读不动时返回默认设置（读不动的文件改名留档，不被下次保存覆盖）。</summary>
        public static SettingsAccess Load()
        {
            lock (Gate)
            {
                string path = FilePath;
                try
                {
                    if (!File.Exists(path)) return new SettingsAccess();
                    var s = JsonSerializer.Deserialize<SettingsAccess>(File.ReadAllText(path), Json) ?? new SettingsAccess();
                    ConvertSecrets(s, SecretProtector.UnprotectField);
                    return s;
                }
                catch (Exception ex)
                {
                    try
                    {
                        string kept = SetAsideBroken(path);
                        LogStore.Append("[settings] 设置文件读不动（" + ex.GetType().Name + "），已留档为 " + kept + "，按默认设置启动");
                    }
                    catch { }
                    return new SettingsAccess();
                }
            }
        }

        /// <summary>凭证类字段逐个过一遍 convert（落盘加密 / 读回解密）。</summary>
        private static void ConvertSecrets(SettingsAccess s, Func<string, string> convert)
        {
            s.Cookie = convert(s.Cookie);
            s.UcCookie = convert(s.UcCookie);
            s.AliyunRefreshToken = convert(s.AliyunRefreshToken);
            s.AliyunAccessToken = convert(s.AliyunAccessToken);
            s.AliyunDevicePrivateKey = convert(s.AliyunDevicePrivateKey);
            s.XunleiPanToken = convert(s.XunleiPanToken);
            s.XunleiRefreshToken = convert(s.XunleiRefreshToken);
            s.XunleiWebRefreshToken = convert(s.XunleiWebRefreshToken);
            s.XunleiCaptchaToken = convert(s.XunleiCaptchaToken);
        }

        /// <summary>原子写入设置；失败只记日志，不抛给界面。</summary>
        public static void Save(SettingsAccess settings)
        {
            if (settings == null) return;
            lock (Gate)
            {
                try
                {
                    var s = settings.Copy();
                    ConvertSecrets(s, SecretProtector.ProtectField);
                    byte[] data = JsonSerializer.SerializeToUtf8Bytes(s, Json);
                    if (!AllaVel.Core.Storage.AtomicFile.Write(FilePath, fs => fs.Write(data, 0, data.Length), out var failure))
                        LogStore.Append("[settings] 保存失败: " + (failure == null ? "未知原因" : failure.GetType().Name + " " + failure.Message));
                }
                catch (Exception ex)
                {
                    LogStore.Append("[settings] 保存失败: " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }
    }
}
