// Stand-in for the Microsoft Edge WebView2 runtime, which exists only on Windows: it downloads a page over HTTP and shows its text and links plainly.
// 只含 MainForm 用到的类型与成员；没有渲染进程，所以 ProcessFailed 只声明、从不触发。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and no browser process starts. WebView2 would start
        /// one for that environment, while here CoreWebView2 is created at once and the task is
        /// already complete.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        /// <summary>
        /// All arguments are ignored and this never fails, whereas WebView2 throws
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder,
            string? userDataFolder,
            CoreWebView2EnvironmentOptions? options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// None of these flags changes anything here, and each starts false, while in WebView2 each
        /// defaults to true.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }

        public bool IsStatusBarEnabled { get; set; }

        public bool AreDevToolsEnabled { get; set; }

        public bool IsZoomControlEnabled { get; set; }

        public bool IsSwipeNavigationEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CannotConnect,
        HostNameNotResolved,
        Timeout,
        HttpError
    }

    public enum CoreWebView2ProcessFailedKind
    {
        RenderProcessExited
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = CoreWebView2ProcessFailedKind.RenderProcessExited;
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly Regex Tokens = new(
            @"<a\b(?<attrs>[^>]*)>(?<label>[\s\S]*?)</a\s*>|<(?<tag>[/!]?\w*)[^>]*>|(?<text>[^<]+)",
            RegexOptions.IgnoreCase);
        private static readonly Regex BlockTag = new(@"^/?(p|div|br|h\d|li|ul|ol|tr|table|section|header|footer|body)$", RegexOptions.IgnoreCase);

        private readonly Control _host;
        private readonly LinkLabel _page;
        private string? _source;

        internal CoreWebView2(Control host)
        {
            _host = host;
            _page = new LinkLabel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                // 背景与文字颜色沿用宿主窗口；链接也用文字颜色（带下划线），在深色背景上可读。
                LinkColor = host.ForeColor
            };
            _page.LinkClicked += OnLinkClicked;
            host.Controls.Add(_page);
        }

        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

#pragma warning disable CS0067 // 替身没有渲染进程，此事件从不触发。
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

        /// <summary>
        /// An invalid URI is not rejected here, whereas WebView2 throws ArgumentException; here it
        /// only surfaces later as a failed NavigationCompleted.
        /// </summary>
        public void Navigate(string uri)
        {
            _source = uri;
            _ = LoadAsync(uri);
        }

        public void Reload()
        {
            if (_source is not null)
            {
                Navigate(_source);
            }
        }

        /// <summary>在 UI 线程上发起，await 之后回到 UI 线程显示页面并触发 NavigationCompleted。</summary>
        private async Task LoadAsync(string uri)
        {
            CoreWebView2NavigationCompletedEventArgs result;
            try
            {
                using var response = await Http.GetAsync(uri);
                var html = await response.Content.ReadAsStringAsync();
                if (_host.IsDisposed)
                {
                    return;
                }

                ShowPage(html, response.RequestMessage.RequestUri);
                result = new(response.IsSuccessStatusCode, response.IsSuccessStatusCode ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.HttpError);
            }
            catch (HttpRequestException ex)
            {
                var notResolved = (ex.InnerException as WebException)?.Status == WebExceptionStatus.NameResolutionFailure;
                result = new(false, notResolved ? CoreWebView2WebErrorStatus.HostNameNotResolved : CoreWebView2WebErrorStatus.CannotConnect);
            }
            catch (TaskCanceledException)
            {
                result = new(false, CoreWebView2WebErrorStatus.Timeout);
            }
            catch (Exception)
            {
                result = new(false, CoreWebView2WebErrorStatus.Unknown);
            }

            if (!_host.IsDisposed)
            {
                NavigationCompleted?.Invoke(this, result);
            }
        }

        /// <summary>去掉标签只留文字；每个 &lt;a&gt; 成为 LinkLabel 中的一个链接。</summary>
        private void ShowPage(string html, Uri baseUri)
        {
            html = Regex.Replace(html, @"<(head|script|style)\b[\s\S]*?</\1\s*>", string.Empty, RegexOptions.IgnoreCase);
            var text = new StringBuilder();
            var links = new List<LinkLabel.Link>();
            foreach (Match token in Tokens.Matches(html))
            {
                if (token.Groups["tag"].Success)
                {
                    if (BlockTag.IsMatch(token.Groups["tag"].Value) && text.Length > 0 && !text.ToString().EndsWith("\n\n"))
                    {
                        text.Append('\n');
                    }

                    continue;
                }

                var isLink = token.Groups["attrs"].Success;
                var plain = WebUtility.HtmlDecode(Regex.Replace(
                    isLink ? Regex.Replace(token.Groups["label"].Value, "<[^>]*>", string.Empty) : token.Groups["text"].Value,
                    @"\s+",
                    " "));
                if (text.Length == 0 || text[text.Length - 1] == '\n')
                {
                    plain = plain.TrimStart();
                }

                if (isLink)
                {
                    var attrs = token.Groups["attrs"].Value;
                    var href = Regex.Match(attrs, @"href\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase).Groups[1].Value;
                    var blank = Regex.IsMatch(attrs, @"target\s*=\s*[""']_blank[""']", RegexOptions.IgnoreCase);
                    links.Add(new LinkLabel.Link(text.Length, plain.Length, (new Uri(baseUri, WebUtility.HtmlDecode(href)).AbsoluteUri, blank)));
                }

                text.Append(plain);
            }

            _page.Text = text.ToString().TrimEnd();
            _page.Links.Clear();
            foreach (var link in links)
            {
                _page.Links.Add(link);
            }
        }

        private void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var (uri, blank) = ((string, bool))e.Link.LinkData;
            if (blank)
            {
                // Only the event is raised. If no handler sets Handled, nothing opens, whereas
                // WebView2 opens the page in a new popup window.
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
                return;
            }

            Navigate(uri);
        }
    }
}
