using System;
using System.Text.RegularExpressions;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// 日志级别。Trace 只进日志文件（界面不显示、从文件恢复时丢弃）；Verbose 是详细行（界面「详细」模式才显示）。
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Verbose,
        Info,
        Warn,
    }

    /// <summary>日志分级与日志文件里的级别前缀（RestoreLogFromDisk 认「[诊] 」「[详] 」两种）。</summary>
    public static class LogClassify
    {
        public static string PrefixOf(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace: return "[诊] ";
                case LogLevel.Verbose: return "[详] ";
                case LogLevel.Warn: return "[警告] ";
                default: return "";
            }
        }

        /// <summary>只给排查用的行：诊断、耗时、调试、不变量检查。</summary>
        public static bool IsDiagnosticOnly(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return false;
            return msg.StartsWith("[诊断]", StringComparison.Ordinal)
                || msg.StartsWith("[诊]", StringComparison.Ordinal)
                || msg.StartsWith("[耗时]", StringComparison.Ordinal)
                || msg.StartsWith("[调试]", StringComparison.Ordinal)
                || msg.StartsWith("[debug]", StringComparison.OrdinalIgnoreCase)
                || msg.IndexOf("不变量]", StringComparison.Ordinal) >= 0;
        }

        /// <summary>界面日志行的级别：排查行 Trace；警告行 Warn；详细行 Verbose；其余 Info。</summary>
        public static LogLevel Of(string msg, bool detail)
        {
            if (IsDiagnosticOnly(msg)) return LogLevel.Trace;
            if (!string.IsNullOrEmpty(msg) && (msg.StartsWith("[警告]", StringComparison.Ordinal) || msg.StartsWith("警告", StringComparison.Ordinal)))
                return LogLevel.Warn;
            return detail ? LogLevel.Verbose : LogLevel.Info;
        }
    }

    /// <summary>写日志文件前遮住凭证：Cookie 整行值、token / 签名 / 提取码类参数的值、Bearer 令牌。</summary>
    public static class LogRedactor
    {
        private const string Mask = "***";

        private static readonly Regex CookieHeader = new Regex(
            @"(?i)\b(cookie\s*[:=]\s*)[^\r\n]+", RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(
            @"(?i)\b(bearer\s+)[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled);
        private static readonly Regex SecretParam = new Regex(
            @"(?i)\b((?:access_token|refresh_token|captcha_token|token|stoken|__puus|__pus|passcode|pwd|sign|signature|x-oss-signature|auth_key|device_private_key)\s*[""']?\s*[=:]\s*[""']?)[^\s&;,""']+",
            RegexOptions.Compiled);

        public static string Redact(string line)
        {
            if (string.IsNullOrEmpty(line)) return line;
            string s = CookieHeader.Replace(line, m => m.Groups[1].Value + Mask);
            s = Bearer.Replace(s, m => m.Groups[1].Value + Mask);
            return SecretParam.Replace(s, m => m.Groups[1].Value + Mask);
        }
    }
}
