/*
 * Runs the real MainForm on its own STA thread at 144 DPI and checks it through its log lines and
 * from inside its message loop. The window size must stay within the 94% working-area bound, and a
 * failed later navigation must be logged without closing the form. After the form closes, nothing
 * may answer on the service port.
 */
using CssLauncherHost;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CssLauncher.Tests
{
    /// <summary>
    /// Tests sharing this collection run one at a time, so they never compete for the fixed service
    /// port.
    /// </summary>
    [Collection("本地服务端口")]
    public class MainFormTests
    {
        [Fact]
        public async Task ShowsServicePageThenStopsStartedServiceOnClose()
        {
            Environment.SetEnvironmentVariable("CSS_LAUNCHER_HEADLESS", "1");
            // 以 150% 缩放（144 DPI）运行：Mono 的 libgdiplus 从 X 资源 Xft.dpi 读取 DPI。
            var resources = Path.Combine(Path.GetTempPath(), "css-launcher-tests.Xresources");
            File.WriteAllText(resources, "Xft.dpi: 144\n");
            Environment.SetEnvironmentVariable("XENVIRONMENT", resources);
            HostLog.Init();
            // Only log text written after this offset is searched, so lines from earlier runs
            // cannot satisfy a wait.
            var logStart = File.Exists(HostLog.LogPath) ? new FileInfo(HostLog.LogPath).Length : 0;

            // 与 Program 一样：新建主窗口并在自己的 STA 线程上运行消息循环。
            MainForm? form = null;
            var loop = new Thread(() =>
            {
                form = new MainForm();
                Application.Run(form);
            });
            loop.SetApartmentState(ApartmentState.STA);
            loop.Start();

            try
            {
                WaitForLog(logStart, "启动器界面加载完成", loop);
                form!.Invoke(new Action(() =>
                {
                    // 最小尺寸不超过按工作区 94% 限定后的窗口尺寸，窗口不会被撑满整个工作区。
                    var workingArea = Screen.FromControl(form).WorkingArea;
                    Assert.InRange(form.Width, form.MinimumSize.Width, (int)(workingArea.Width * 0.94));
                    Assert.InRange(form.Height, form.MinimumSize.Height, (int)(workingArea.Height * 0.94));

                    // 启动后的导航失败只记日志，窗口保持打开。
                    form.Controls.OfType<WebView2>().Single().CoreWebView2!.Navigate(new LocalServerManager().BaseUrl + "missing");
                }));
                WaitForLog(logStart, "启动器界面加载失败", loop);
                // A Join that times out means the message loop is still running, so the failed
                // navigation did not close the form.
                Assert.False(loop.Join(TimeSpan.FromSeconds(2)));
            }
            finally
            {
                // 断言失败时也关闭窗口，停止它启动的服务。
                if (loop.IsAlive)
                {
                    form?.Invoke(new Action(form.Close));
                }
            }

            Assert.True(loop.Join(TimeSpan.FromSeconds(30)));
            // With the window closed and its thread joined, the service the form started must be
            // gone.
            Assert.False(await LocalServerManagerTests.AnswersAsync(new LocalServerManager().BaseUrl));
        }

        private static void WaitForLog(long offset, string text, Thread loop)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // Polls every 200 ms for up to 60 s and stops early if the UI thread has died. The
            // final Contains turns a miss into a failure that shows the log text.
            while (!LogSince(offset).Contains(text) && loop.IsAlive && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }

            Assert.Contains(text, LogSince(offset));
        }

        private static string LogSince(long offset)
        {
            // 新机器上窗口写下第一行日志之前，日志文件还不存在。
            if (!File.Exists(HostLog.LogPath))
            {
                return string.Empty;
            }

            // ReadWrite sharing lets the test read the file while HostLog may be appending to it.
            using var stream = new FileStream(HostLog.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(offset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
