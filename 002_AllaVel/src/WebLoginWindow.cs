using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using AllaVel.Providers.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AllaVel
{
    /// <summary>
    /// 内嵌网页登录（WebView2）：打开网盘的登录页（或给定的注册页），用户登录后取下这家网盘
    /// 的凭证交给 onCaptured，只交一次。
    ///   夸克 / UC：该站整条 Cookie（带上 __pus 与 __puus 才算登录完成）。
    ///   阿里云盘：localStorage「token」里的 refresh_token；只有 access_token 时交 "at:" + access_token。
    ///   迅雷：localStorage 里的登录记录，拼成 "access_token|refresh_token|sub|deviceid|captcha_token"，
    ///         由 XunleiProtocol.TryParseRecord 拆开。
    /// closeOnCapture 为 false 时（屏幕外的自动续期）窗口由调用方关闭。
    /// 浏览数据放在本地数据目录的 WebView2 子目录，登录态下次还在，自动续期靠的就是它。
    /// </summary>
    internal sealed class WebLoginWindow : Window
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(1500);

        private const string XunleiScript =
            "(function(){var r={};for(var i=0;i<localStorage.length;i++){var k=localStorage.key(i);" +
            "if(k.indexOf('credentials_')===0||k.indexOf('captcha_')===0||k==='deviceid')r[k]=localStorage.getItem(k);}" +
            "return JSON.stringify(r);})()";

        private readonly PanKind _kind;
        private readonly Action<string> _onCaptured;
        private readonly Action<string> _log;
        private readonly bool _closeOnCapture;
        private readonly string _startUrl;
        private readonly WebView2 _web;
        private readonly TextBlock _status;
        private readonly DispatcherTimer _poll;
        private bool _captured;
        private bool _checking;

        public WebLoginWindow(PanKind kind, Action<string> onCaptured, Action<string> log, bool closeOnCapture, string startUrl)
        {
            _kind = kind;
            _onCaptured = onCaptured;
            _log = log;
            _closeOnCapture = closeOnCapture;
            _startUrl = string.IsNullOrEmpty(startUrl) ? HomeUrlOf(kind) : startUrl;

            Title = "登录 · " + PanUrlParser.DisplayNameOf(kind);
            DialogChrome.StyleWindow(this, 1000, 720);

            _status = new TextBlock
            {
                Text = "请在下方网页中登录，登录成功后会自动取回凭证并关闭。",
                FontSize = 12,
                Margin = new Thickness(14, 8, 14, 8),
                TextWrapping = TextWrapping.Wrap
            };
            _status.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            DockPanel.SetDock(_status, Dock.Top);

            _web = new WebView2
            {
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(Util.GetLocalAppDataDir(), "WebView2")
                }
            };

            var root = new DockPanel();
            root.Children.Add(_status);
            root.Children.Add(_web);
            Content = root;

            _poll = new DispatcherTimer { Interval = PollInterval };
            _poll.Tick += async (s, e) => await TryCaptureAsync();
            Loaded += OnLoaded;
            Closed += (s, e) =>
            {
                _poll.Stop();
                try { _web.Dispose(); } catch { }
            };
        }

        private static string HomeUrlOf(PanKind kind)
        {
            switch (kind)
            {
                case PanKind.Uc: return "https://drive.uc.cn/";
                case PanKind.Aliyun: return "https://www.alipan.com/drive";
                case PanKind.Xunlei: return "https://pan.xunlei.com/";
                default: return "https://pan.quark.cn/";
            }
        }

        private void Log(string msg)
        {
            try { _log?.Invoke("[网页登录] " + msg); } catch { }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await _web.EnsureCoreWebView2Async();
                _web.CoreWebView2.NavigationCompleted += async (s, args) => await TryCaptureAsync();
                _web.CoreWebView2.Navigate(ServiceHost.Resolve(_startUrl));
                _poll.Start();
            }
            catch (Exception ex)
            {
                Log("内嵌浏览器启动失败：" + ex.Message);
                _status.Text = "内嵌浏览器启动失败：" + ex.Message;
            }
        }

        private async Task TryCaptureAsync()
        {
            if (_captured || _checking || _web.CoreWebView2 == null) return;
            _checking = true;
            string credential = null;
            try
            {
                switch (_kind)
                {
                    case PanKind.Aliyun: credential = await ReadAliyunAsync(); break;
                    case PanKind.Xunlei: credential = await ReadXunleiAsync(); break;
                    default: credential = await ReadCookieAsync(); break;
                }
            }
            catch (Exception ex)
            {
                Log("读取登录状态失败：" + ex.Message);
            }
            finally
            {
                _checking = false;
            }
            if (string.IsNullOrEmpty(credential) || _captured) return;

            _captured = true;
            _poll.Stop();
            Log("已取到" + PanUrlParser.DisplayNameOf(_kind) + "登录凭证。");
            _status.Text = "登录成功，已取回凭证。";
            try { _onCaptured?.Invoke(credential); }
            catch (Exception ex) { Log("保存凭证失败：" + ex.Message); }
            if (_closeOnCapture) Close();
        }

        private async Task<string> ReadCookieAsync()
        {
            var cookies = await _web.CoreWebView2.CookieManager.GetCookiesAsync(ServiceHost.Resolve(HomeUrlOf(_kind)));
            if (!cookies.Any(c => c.Name == "__pus") || !cookies.Any(c => c.Name == "__puus")) return null;
            return string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
        }

        private async Task<string> ReadAliyunAsync()
        {
            string json = ScriptString(await _web.CoreWebView2.ExecuteScriptAsync("localStorage.getItem('token')"));
            if (string.IsNullOrEmpty(json)) return null;
            using (var doc = JsonDocument.Parse(json))
            {
                string rt = Prop(doc.RootElement, "refresh_token");
                if (!string.IsNullOrEmpty(rt)) return rt;
                string at = Prop(doc.RootElement, "access_token");
                return string.IsNullOrEmpty(at) ? null : "at:" + at;
            }
        }

        private async Task<string> ReadXunleiAsync()
        {
            string json = ScriptString(await _web.CoreWebView2.ExecuteScriptAsync(XunleiScript));
            if (string.IsNullOrEmpty(json)) return null;
            string token = "", refresh = "", sub = "", device = "", captcha = "";
            using (var doc = JsonDocument.Parse(json))
            {
                foreach (var item in doc.RootElement.EnumerateObject())
                {
                    string value = item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString() : "";
                    if (item.Name == "deviceid")
                    {
                        device = value ?? "";
                        continue;
                    }
                    if (string.IsNullOrEmpty(value) || !value.TrimStart().StartsWith("{", StringComparison.Ordinal)) continue;
                    using (var inner = JsonDocument.Parse(value))
                    {
                        if (item.Name.StartsWith("credentials_", StringComparison.Ordinal))
                        {
                            token = Prop(inner.RootElement, "access_token");
                            refresh = Prop(inner.RootElement, "refresh_token");
                            sub = Prop(inner.RootElement, "sub");
                        }
                        else
                        {
                            captcha = Prop(inner.RootElement, "captcha_token");
                            if (captcha.Length == 0) captcha = Prop(inner.RootElement, "token");
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(token)) return null;
            return string.Join("|", token, refresh, sub, device, captcha);
        }

        /// <summary>ExecuteScriptAsync 把结果编成 JSON：字符串结果解开成原文，null 等其他结果给 null。</summary>
        private static string ScriptString(string scriptResult)
        {
            if (string.IsNullOrEmpty(scriptResult)) return null;
            using (var doc = JsonDocument.Parse(scriptResult))
            {
                return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : null;
            }
        }

        private static string Prop(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return "";
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        }
    }
}
