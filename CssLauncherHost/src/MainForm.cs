/*
 * Shows a splash panel while a local service is started or reused through LocalServerManager. It
 * then loads that service's BaseUrl into an embedded WebView2 and swaps the splash for the browser
 * once a navigation succeeds. Startup runs from the Shown event. EnsureRunningAsync reports
 * progress into the splash status, and the WebView2 environment is then created in a data folder
 * proven writable by a probe file. One cancellation source ends the startup awaits and the
 * 12-second slow-load watcher when the window closes; closing also disposes the browser and calls
 * StopOwnedProcess. Startup failures share one path that logs, shows a dialog unless headless,
 * sets exit code 1 and closes the window.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CssLauncherHost
{
    internal sealed class MainForm : Form
    {
        private static readonly Color BackgroundColor = Color.FromArgb(11, 17, 24);
        private static readonly Color AccentColor = Color.FromArgb(240, 162, 58);
        private static readonly Color TextColor = Color.FromArgb(232, 238, 245);
        private static readonly Color MutedColor = Color.FromArgb(139, 155, 180);

        /// <summary>
        /// Supplies the URL the browser loads, reports whether it started the service itself, and
        /// is asked to stop its process when the window closes.
        /// </summary>
        private readonly LocalServerManager _server;
        /// <summary>
        /// Cancelled in OnFormClosing and disposed only later in FormClosed, so startup awaits and
        /// the navigation watcher see cancellation before the source goes away.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        private readonly WebView2 _webView;
        private readonly Panel _splashPanel;
        private readonly Label _splashTitle;
        private readonly Label _splashStatus;
        private readonly PictureBox _splashLogo;
        private readonly ProgressBar _splashProgress;
        /// <summary>
        /// Holds the embedded icon after a successful read; a null result is not cached, so the
        /// next LoadWindowIcon call tries the resource again.
        /// </summary>
        private static byte[]? _iconBytes;
        /// <summary>
        /// Caches the size-0 icon that the form uses, so later size-0 requests return this same
        /// instance instead of building a new one.
        /// </summary>
        private static Icon? _windowIcon;
        /// <summary>
        /// Becomes true on the first successful navigation and stays true; the background watcher
        /// and OnNavigationCompleted read it to decide whether to warn or fail.
        /// </summary>
        private bool _navigationCompleted;
        /// <summary>
        /// Shared by ShowStartupError and OnProcessFailed, so at most one of their dialogs is shown
        /// for the life of the window.
        /// </summary>
        private bool _errorDialogShown;

        public MainForm()
        {
            _server = new LocalServerManager();
            _webView = new WebView2();
            _splashPanel = new Panel();
            _splashTitle = new Label();
            _splashStatus = new Label();
            _splashLogo = new PictureBox();
            _splashProgress = new ProgressBar();

            Text = "CSS 社区服启动器";
            // LoadWindowIcon can return null, in which case the form keeps its default icon.
            Icon = LoadWindowIcon() ?? Icon;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 840);
            MinimumSize = new Size(800, 600);
            BackColor = BackgroundColor;
            ForeColor = TextColor;
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            KeyPreview = true;

            BuildSplash();
            BuildWebView();

            // The splash is added after the browser and brought to front, so it covers the hidden
            // browser until ShowWebView hides it.
            Controls.Add(_webView);
            Controls.Add(_splashPanel);
            _splashPanel.BringToFront();

            // Startup work begins only after the window is first shown, so the splash is on screen
            // while the server starts.
            Shown += OnShownAsync;
            FormClosing += OnFormClosing;
            // Disposal waits until FormClosed, which comes after OnFormClosing has already
            // cancelled the token.
            FormClosed += (_, _) => _lifetime.Dispose();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs once a window handle exists, because the DPI reading and Screen.FromControl
            // both refer to the real window.
            ApplyDpiAwareWindowSize();
        }

        /// <summary>
        /// 150%/200% 缩放下 96 DPI 的固定逻辑像素（1280×840）会占满工作区，界面显得过大拥挤。
        /// 按当前 DPI 缩放窗口与最小尺寸，并限制在屏幕工作区内。
        /// </summary>
        private void ApplyDpiAwareWindowSize()
        {
            try
            {
                // Example: at 144 DPI the scale is 1.5 and the target is 1920×1260. On a 1920×1040
                // work area the 94% cap cuts this to 1804×977. The minimum then becomes
                // min(1536,1804)×min(1050,977), which is 1536×977.
                var scale = CurrentDpi / 96d;
                // A non-positive DPI reading leaves the size set in the constructor unchanged.
                if (scale <= 0)
                {
                    return;
                }

                var workingArea = Screen.FromControl(this).WorkingArea;
                var targetWidth = (int)Math.Round(1280 * scale);
                var targetHeight = (int)Math.Round(840 * scale);
                targetWidth = Math.Min(targetWidth, (int)(workingArea.Width * 0.94));
                targetHeight = Math.Min(targetHeight, (int)(workingArea.Height * 0.94));
                // The 640×480 floor comes after the cap, so on a very small work area the window
                // can be larger than 94% of it.
                targetWidth = Math.Max(targetWidth, 640);
                targetHeight = Math.Max(targetHeight, 480);

                // The minimum size is set before Size so the new size is never clamped by the old,
                // smaller 800×600 minimum; the minimum itself is capped to the target size, so it
                // never pushes the window past the 94% cap.
                MinimumSize = new Size(
                    Math.Min((int)Math.Round(1024 * scale), targetWidth),
                    Math.Min((int)Math.Round(700 * scale), targetHeight));
                Size = new Size(targetWidth, targetHeight);
                CenterToScreen();

                HostLog.Info($"窗口尺寸：dpi={CurrentDpi} scale={scale:0.##} size={targetWidth}x{targetHeight} workingArea={workingArea.Width}x{workingArea.Height}");
            }
            catch (Exception ex)
            {
                // A failure here only logs; the window keeps the 1280×840 size set in the
                // constructor.
                HostLog.Warn("按 DPI 调整窗口尺寸失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Mono 的 WinForms 没有 Control.DeviceDpi：读取放在单独的方法里，缺失时在这里捕获，改用窗口 Graphics 的 DpiX。
        /// </summary>
        private int CurrentDpi
        {
            get
            {
                try
                {
                    return ReadDeviceDpi();
                }
                catch (MissingMethodException)
                {
                    using var graphics = CreateGraphics();
                    // DpiX is a float, so it is rounded to the nearest whole DPI, e.g. 143.9
                    // becomes 144.
                    return (int)Math.Round(graphics.DpiX);
                }
            }
        }

        /// <summary>
        /// NoInlining keeps the DeviceDpi reference in its own method. If that member is missing,
        /// the MissingMethodException is raised when this method is called, where CurrentDpi can
        /// catch it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int ReadDeviceDpi() => DeviceDpi;

        private void BuildSplash()
        {
            _splashPanel.Dock = DockStyle.Fill;
            _splashPanel.BackColor = BackgroundColor;

            // Two 50% spacer rows surround four auto-sized rows, which centres the logo, title,
            // status and progress bar vertically. Anchor None centres each one in its cell.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = BackgroundColor,
                ColumnCount = 1,
                RowCount = 6
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            _splashLogo.SizeMode = PictureBoxSizeMode.Zoom;
            _splashLogo.Size = new Size(128, 128);
            _splashLogo.BackColor = Color.Transparent;
            _splashLogo.Anchor = AnchorStyles.None;
            _splashLogo.Margin = new Padding(0, 0, 0, 18);
            try
            {
                // The 128-pixel icon is disposed when this block ends; only the bitmap copied by
                // ToBitmap is kept.
                using var icon = LoadWindowIcon(128);
                if (icon is not null)
                {
                    _splashLogo.Image = icon.ToBitmap();
                }
            }
            catch (Exception ex)
            {
                HostLog.Warn("启动画面图标加载失败：" + ex.Message);
            }

            _splashTitle.Text = "CSS 社区服启动器";
            _splashTitle.AutoSize = true;
            _splashTitle.Anchor = AnchorStyles.None;
            _splashTitle.ForeColor = AccentColor;
            _splashTitle.Font = new Font("Microsoft YaHei UI", 26f, FontStyle.Bold, GraphicsUnit.Point);
            _splashTitle.Margin = new Padding(0, 0, 0, 10);

            _splashStatus.Text = "正在启动本地服务…";
            _splashStatus.AutoSize = true;
            _splashStatus.Anchor = AnchorStyles.None;
            _splashStatus.ForeColor = MutedColor;
            _splashStatus.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Regular, GraphicsUnit.Point);
            _splashStatus.Margin = new Padding(0, 0, 0, 22);

            // Marquee style animates without a value; ShowWebView sets the speed to 0 to stop the
            // animation.
            _splashProgress.Style = ProgressBarStyle.Marquee;
            _splashProgress.MarqueeAnimationSpeed = 28;
            _splashProgress.Size = new Size(360, 8);
            _splashProgress.Anchor = AnchorStyles.None;
            _splashProgress.Margin = new Padding(0);

            // Rows 0 and 5 are left empty to act as the spacers.
            layout.Controls.Add(_splashLogo, 0, 1);
            layout.Controls.Add(_splashTitle, 0, 2);
            layout.Controls.Add(_splashStatus, 0, 3);
            layout.Controls.Add(_splashProgress, 0, 4);

            _splashPanel.Controls.Add(layout);
        }

        private void BuildWebView()
        {
            _webView.Dock = DockStyle.Fill;
            // Stays hidden until a successful navigation, so the splash is all the user sees
            // during startup.
            _webView.Visible = false;
            try
            {
                // Any exception from setting the colour is swallowed; the view then keeps its
                // default background.
                _webView.DefaultBackgroundColor = BackgroundColor;
            }
            catch
            {
                // 背景色设置失败不影响使用。
            }
        }

        /// <summary>
        /// Being async void, this handler catches its own exceptions and routes them to
        /// ShowStartupError, so none reach the message loop.
        /// </summary>
        private async void OnShownAsync(object? sender, EventArgs e)
        {
            try
            {
                // Progress<T> created on the UI thread posts each report back to that thread. A
                // report arriving after disposal is dropped.
                var progress = new Progress<string>(message =>
                {
                    if (!IsDisposed)
                    {
                        _splashStatus.Text = message;
                    }
                });
                var serverResult = await _server.EnsureRunningAsync(progress, _lifetime.Token);
                // A failed start stops here: an error dialog is shown, the form closes, and the
                // browser is never initialised.
                if (!serverResult.Ok)
                {
                    ShowStartupError("本地服务启动失败", serverResult.Message);
                    return;
                }

                UpdateSplashStatus(serverResult.Reused ? "已连接运行中的本地服务，正在加载界面…" : "本地服务已就绪，正在加载界面…");
                // Both awaits use the lifetime token, so closing the window mid-startup ends in
                // OperationCanceledException, which is swallowed below.
                await InitializeWebViewAsync(_lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                // 应用正在退出。
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                HostLog.Error("未找到 Microsoft Edge WebView2 运行时", ex);
                ShowStartupError(
                    "缺少 WebView2 运行时",
                    "未安装 Microsoft Edge WebView2 运行时，无法显示启动器界面。\n\n请安装后重试：\nhttps://developer.microsoft.com/microsoft-edge/webview2/\n\n（Windows 11 通常已自带该运行时）");
            }
            catch (Exception ex)
            {
                HostLog.Error("启动界面失败", ex);
                ShowStartupError("启动界面失败", ex.Message + "\n\n日志：" + HostLog.LogPath);
            }
        }

        private async Task InitializeWebViewAsync(CancellationToken cancellationToken)
        {
            // 始终使用可写的本地应用数据目录（%LOCALAPPDATA%\CSSLauncher\webview2），
            // 避免 CI 把 WebView2 依赖装到 Program Files（只读）时 CreateCoreWebView2EnvironmentWithOptions 0x80070005。
            var dataFolder = ResolveWebViewDataFolder();
            // The resolver has already created and probed this folder; calling CreateDirectory on
            // an existing folder does nothing.
            Directory.CreateDirectory(dataFolder);
            HostLog.Info("初始化 WebView2：userDataFolder=" + dataFolder);

            // WebView2 构造函数不负责创建环境；必须先显式创建 Environment，再 EnsureCoreWebView2Async。
            // 否则 WinForms 首次/无缓存时可能直接报 0x80070005。
            var environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: dataFolder,
                    options: null)
                .WaitAsync(cancellationToken);

            // WaitAsync only stops waiting when the token is cancelled; it does not abort the
            // environment or control creation underneath.
            await _webView.EnsureCoreWebView2Async(environment).WaitAsync(cancellationToken);
            var core = _webView.CoreWebView2
                       ?? throw new InvalidOperationException("WebView2 初始化失败（CoreWebView2 为空）");

            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // DevTools are enabled only when CSS_LAUNCHER_DEVTOOLS is exactly "1".
            core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("CSS_LAUNCHER_DEVTOOLS") == "1";
            core.Settings.IsZoomControlEnabled = true;
            core.Settings.IsSwipeNavigationEnabled = false;

            // Handlers are attached before Navigate, so the first NavigationCompleted cannot be
            // missed.
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ProcessFailed += OnProcessFailed;

            HostLog.Info("WebView2 初始化完成，加载 " + _server.BaseUrl);
            core.Navigate(_server.BaseUrl);
            // Started after Navigate and not awaited; it can only change the splash text and never
            // fails startup.
            WatchNavigationTimeoutAsync();
        }

        /// <summary>导航迟迟不完成时提示用户（避免只停留在 splash）。</summary>
        private void WatchNavigationTimeoutAsync()
        {
            // Runs on the thread pool and reads the flags without locking. The UI-thread action
            // rechecks them before touching the label.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Closing the window cancels this delay, and the watcher then exits silently.
                    await Task.Delay(TimeSpan.FromSeconds(12), _lifetime.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (IsDisposed || _navigationCompleted)
                {
                    return;
                }

                HostLog.Warn("WebView2 导航 12 秒未完成，仍等待…");
                try
                {
                    // BeginInvoke throws once the window handle is gone; the empty catch absorbs
                    // that.
                    BeginInvoke(new Action(() =>
                    {
                        if (!IsDisposed && !_navigationCompleted)
                        {
                            _splashStatus.Text = "界面加载较慢，请稍候…（若长时间无响应请查看日志）";
                        }
                    }));
                }
                catch
                {
                    // 窗口已关闭
                }
            });
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The flag records the first success only, so a failed navigation before it still
            // lets the slow-load notice appear later.
            _navigationCompleted |= e.IsSuccess;
            // Every successful navigation, including F5 reloads, calls ShowWebView again, which
            // keeps the splash hidden and refocuses the browser.
            if (e.IsSuccess)
            {
                HostLog.Info("启动器界面加载完成");
                ShowWebView();
                return;
            }

            HostLog.Error($"启动器界面加载失败：WebErrorStatus={e.WebErrorStatus}");
            // Once the page has loaded, a failed navigation (e.g. F5 while the service restarts)
            // is only logged and the window stays open.
            if (_navigationCompleted)
            {
                return;
            }

            // Reached only when no navigation has succeeded yet, so a first-load failure ends the
            // app through ShowStartupError.
            var message = $"启动器界面加载失败（{e.WebErrorStatus}）。\n\n" +
                          $"本地服务地址：{_server.BaseUrl}\n" +
                          $"日志：{HostLog.LogPath}";
            ShowStartupError("界面加载失败", message);
        }

        private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening its own window. OpenExternal
            // then decides whether the system browser opens the link.
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            HostLog.Error($"WebView2 进程失败：{e.ProcessFailedKind}");
            // This check runs on the event's thread; the same flags are checked again inside the
            // posted action, because closing or a startup error can happen in between.
            if (_errorDialogShown || IsDisposed)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || _errorDialogShown || IsHeadless)
                    {
                        return;
                    }

                    // Set before the modal dialog opens, so a second process failure while it is
                    // open is ignored. Unlike ShowStartupError, this path leaves the window open.
                    _errorDialogShown = true;
                    MessageBox.Show(
                        this,
                        $"启动器界面进程异常（{e.ProcessFailedKind}）。\n\n可以关闭窗口后重新打开，或查看日志：{HostLog.LogPath}",
                        "CSS 社区服启动器",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }));
            }
            catch
            {
                // 窗口已关闭。
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5 is caught at form level and reloads only once CoreWebView2 exists; before that
            // the key passes through to the base handler.
            if (keyData == Keys.F5 && _webView.CoreWebView2 is not null)
            {
                _webView.CoreWebView2.Reload();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ShowWebView()
        {
            if (IsDisposed)
            {
                return;
            }

            // A speed of 0 stops the marquee animation while the splash is hidden.
            _splashProgress.MarqueeAnimationSpeed = 0;
            _splashPanel.Visible = false;
            _webView.Visible = true;
            _webView.BringToFront();
            _webView.Focus();
        }

        /// <summary>
        /// 解析 WebView2 的 userDataFolder。必须优先使用当前用户可写目录。
        /// 目录存在性并不代表可写：不要盲目选用安装目录/只读目录。
        /// </summary>
        private static string ResolveWebViewDataFolder()
        {
            // Candidates are listed in order of preference, and the first one where a file can be
            // written and then deleted is returned. Example: with no override and a writable
            // LocalAppData, HostLog.DataDir\webview2 wins and no fallback warning is logged.
            var candidates = new List<string>();

            // 1) 显式覆盖（受限环境）
            var overrideDir = Environment.GetEnvironmentVariable("CSS_LAUNCHER_WEBVIEW_DATA");
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                // Trimmed so spaces around the environment value do not become part of the path.
                candidates.Add(overrideDir.Trim());
            }

            // 2) 标准：LocalAppData
            candidates.Add(Path.Combine(HostLog.DataDir, "webview2"));

            // 3) 可写临时目录（无 localappdata 场景）
            candidates.Add(Path.Combine(Path.GetTempPath(), "CSSLauncher", "webview2"));

            // 4) 最后回退：程序同目录（若用户文件夹完全只读）
            try
            {
                candidates.Add(Path.Combine(AppContext.BaseDirectory, "webview2"));
            }
            catch
            {
                // ignored
            }

            foreach (var candidate in candidates)
            {
                try
                {
                    Directory.CreateDirectory(candidate);
                    var probe = Path.Combine(candidate, ".write-probe");
                    File.WriteAllText(probe, "probe");
                    File.Delete(probe);
                    // Compared with candidates[0], which is the override when one is set, so
                    // falling back from the override is also logged.
                    if (!string.Equals(candidate, candidates[0], StringComparison.OrdinalIgnoreCase))
                    {
                        HostLog.Warn("首选 WebView2 数据目录不可写，已回退到：" + candidate);
                    }

                    return candidate;
                }
                catch (Exception ex)
                {
                    HostLog.Warn($"WebView2 数据目录不可写 {candidate}：{ex.GetType().Name}: {ex.Message}");
                }
            }

            // Reached only when every candidate fails. The exception propagates through
            // InitializeWebViewAsync to the general catch in OnShownAsync.
            throw new InvalidOperationException("找不到可写的 WebView2 用户数据目录（已尝试 %LOCALAPPDATA%\\CSSLauncher\\webview2、%TEMP%、exe 目录）");
        }

        private void ShowStartupError(string title, string message)
        {
            // Logged before the dialog guard, so later errors still reach the log even when no
            // dialog is shown for them.
            HostLog.Error(title + "：" + message);
            if (IsDisposed || _errorDialogShown)
            {
                return;
            }

            _errorDialogShown = true;
            // The splash shows the failure title behind the dialog, which blocks until it is
            // dismissed.
            UpdateSplashStatus(title);
            if (!IsHeadless)
            {
                MessageBox.Show(this, message, "CSS 社区服启动器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Exit code 1 marks the failed start. Close then triggers the OnFormClosing cleanup.
            Environment.ExitCode = 1;
            Close();
        }

        /// <summary>
        /// The variable is read on every access rather than cached; only the value "1" suppresses
        /// dialogs.
        /// </summary>
        private static bool IsHeadless =>
            Environment.GetEnvironmentVariable("CSS_LAUNCHER_HEADLESS") == "1";

        private void UpdateSplashStatus(string message)
        {
            if (IsDisposed || _splashStatus.IsDisposed)
            {
                return;
            }

            _splashStatus.Text = message;
        }

        private void OnFormClosing(object? sender, FormClosingEventArgs e)
        {
            HostLog.Info($"窗口关闭，清理资源（reused={!_server.StartedByHost}）");
            // Each cleanup step has its own try, so a failure in one does not stop the next from
            // running.
            try
            {
                // Cancel throws once the source is disposed; that case is ignored.
                _lifetime.Cancel();
            }
            catch
            {
                // 已释放。
            }

            try
            {
                _webView.Dispose();
            }
            catch (Exception ex)
            {
                HostLog.Warn("释放 WebView2 失败：" + ex.Message);
            }

            try
            {
                _server.StopOwnedProcess();
            }
            catch (Exception ex)
            {
                HostLog.Warn("停止本地服务失败：" + ex.Message);
            }
        }

        private static void OpenExternal(string uri)
        {
            // Only absolute http and https URIs are handed to the shell. A relative link or any
            // other scheme, such as mailto:, is logged and dropped.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                HostLog.Warn("拒绝打开非 http(s) 链接：" + uri);
                return;
            }

            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                HostLog.Warn("打开外部链接失败：" + ex.Message);
            }
        }

        private static Icon? LoadWindowIcon(int size = 0)
        {
            try
            {
                // Size 0 means the form icon, which is cached and returned as is. Any other size
                // builds a new icon that the caller owns and must dispose.
                if (_windowIcon is not null && size == 0)
                {
                    return _windowIcon;
                }

                _iconBytes ??= ReadEmbeddedIcon();
                if (_iconBytes is null || _iconBytes.Length == 0)
                {
                    // Without embedded bytes, the executable's associated icon is returned; it is
                    // not cached and the requested size is ignored.
                    return Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
                }

                using var stream = new MemoryStream(_iconBytes);
                var icon = new Icon(stream);
                if (size <= 0)
                {
                    _windowIcon = icon;
                    return icon;
                }

                // Builds an icon of the requested size from the loaded icon, which is then
                // disposed; the splash asks for 128 and disposes the result.
                using (icon)
                {
                    return new Icon(icon, new Size(size, size));
                }
            }
            catch (Exception ex)
            {
                // Any loading failure falls back to the executable's icon, or to null if that also
                // fails; the constructor treats null as keeping the default icon.
                HostLog.Warn("加载自定义图标失败：" + ex.Message);
                try
                {
                    return Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
                }
                catch
                {
                    return null;
                }
            }
        }

        private static byte[]? ReadEmbeddedIcon()
        {
            try
            {
                // If the resource name does not match, the call returns null, which is logged
                // below.
                using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CssLauncherHost.app.ico");
                if (stream is null)
                {
                    HostLog.Warn("未找到内嵌图标资源 CssLauncherHost.app.ico");
                    return null;
                }

                // Copied to a byte array so the data outlives the resource stream and can be read
                // again for each icon size.
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
            catch (Exception ex)
            {
                HostLog.Warn("读取内嵌图标失败：" + ex.Message);
                return null;
            }
        }
    }
}
