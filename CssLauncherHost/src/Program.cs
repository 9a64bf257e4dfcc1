/*
 * Entry point: initialises logging, sets per-monitor DPI and visual styles, and hooks
 * unhandled-exception handlers. It then runs MainForm's message loop until the window closes. When
 * CSS_LAUNCHER_HEADLESS is "1", fatal-error dialogs are skipped and failures are only logged.
 */
namespace CssLauncherHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            HostLog.Init();

            var headless = Environment.GetEnvironmentVariable("CSS_LAUNCHER_HEADLESS") == "1";
            try
            {
                // 125%/150% 缩放：每显示器 DPI，保证 WebView2 与窗口清晰
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // With this handler attached, a UI-thread exception is logged and shown, and the
                // message loop keeps running.
                Application.ThreadException += (_, args) =>
                {
                    HostLog.Error("UI 线程未捕获异常", args.Exception);
                    if (!headless)
                    {
                        ShowFatal(args.Exception.Message);
                    }
                };

                // Exceptions from other threads can only be logged here. When ExceptionObject is
                // not an Exception, null is passed to the log.
                AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                {
                    HostLog.Error("未捕获异常", args.ExceptionObject as Exception);
                };

                HostLog.Info("创建主窗口…");
                var form = new MainForm();
                HostLog.Info("进入 WinForms 消息循环…");
                Application.Run(form);
                HostLog.Info("消息循环已退出");
            }
            catch (Exception ex)
            {
                HostLog.Error("宿主启动失败", ex);
                if (!headless)
                {
                    ShowFatal(ex.Message + "\n\n日志：" + HostLog.LogPath);
                }

                // Exit code 1 applies only to exceptions thrown out of form construction or the
                // message loop.
                Environment.ExitCode = 1;
            }
        }

        private static void ShowFatal(string detail)
        {
            // A failure to show the message box is swallowed, so ShowFatal never throws from
            // inside a handler.
            try
            {
                MessageBox.Show(
                    "CSS 社区服启动器启动失败：" + detail,
                    "CSS 社区服启动器",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
                // 无 UI 上下文时忽略。
            }
        }
    }
}
