/*
 * Turns a pasted share command into a share link by posting the command's inner text to the Quark
 * command endpoint. It then reads share_url and passcode from the reply. Request failures and
 * unusable replies come back as a ShareCommandResult with Reason set, not as exceptions. The
 * returned Url can be fed to PanUrlParser.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AllaVel.Core.Api;
using AllaVel.Providers.Quark;

namespace AllaVel.Providers.Shared
{
    /// <summary>口令换链的结果：成功时 Url（与提取码）可直接交给分享解析。</summary>
    public sealed class ShareCommandResult
    {
        public bool Success { get; set; }
        public string Url { get; set; }
        public string Passcode { get; set; }
        public PanKind? Kind { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>把粘贴来的夸克口令（/~口令~:/）换成分享链接。</summary>
    public static class ShareCommandResolver
    {
        public static bool LooksLikeCommand(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && ShareUrlParser.KoulingRx.IsMatch(text);
        }

        /// <summary>向夸克口令接口换分享链接；口令失效或网络故障时 Success 为 false，Reason 说明原因。</summary>
        public static async Task<ShareCommandResult> ResolveAsync(string text)
        {
            // Null text is treated as empty, so a missing command yields a Reason instead of an
            // exception.
            var m = ShareUrlParser.KoulingRx.Match(text ?? "");
            if (!m.Success) return new ShareCommandResult { Reason = "没有认出口令" };
            QuarkSession.Reply r;
            try
            {
                r = await QuarkSession.SendAsync(HttpMethod.Post, "https://drive-pc.quark.cn/1/clouddrive/share/sharepage/kouling?pr=ucpro&fr=pc",
                    null, new { kouling = m.Groups[1].Value }, "https://pan.quark.cn/", CancellationToken.None).ConfigureAwait(false);
            }
            catch (QuarkApiException ex)
            {
                return new ShareCommandResult { Reason = "口令解析请求失败：" + ex.Message };
            }
            JsonElement data = QuarkSession.Prop(r.Root, "data");
            string url = QuarkSession.Str(data, "share_url");
            // A nonzero code or an empty share_url counts as failure. The server's message is used
            // as Reason when it has one.
            if (QuarkSession.Num(r.Root, "code") != 0 || string.IsNullOrEmpty(url))
                return new ShareCommandResult { Reason = QuarkSession.Str(r.Root, "message") ?? "这条口令没能解析出分享链接" };
            // The kind is taken from the returned link's host. A link PanUrlParser cannot
            // recognise defaults to Quark.
            return new ShareCommandResult
            {
                Success = true,
                Url = url,
                Passcode = QuarkSession.Str(data, "passcode"),
                Kind = PanUrlParser.Parse(url)?.Kind ?? PanKind.Quark,
            };
        }
    }
}
