using CssLauncherHost;
using Xunit;

namespace CssLauncher.Tests
{
    [Collection("本地服务端口")]
    public class MainFormTests
    {
        [Fact]
        public async Task ShowsServicePageThenStopsStartedServiceOnClose()
        {
            Environment.SetEnvironmentVariable("CSS_LAUNCHER_HEADLESS", "1");
            HostLog.Init();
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

            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!LogSince(logStart).Contains("启动器界面加载完成") && loop.IsAlive && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }

            Assert.Contains("启动器界面加载完成", LogSince(logStart));
            form!.Invoke(new Action(form.Close));
            Assert.True(loop.Join(TimeSpan.FromSeconds(30)));
            Assert.False(await LocalServerManagerTests.AnswersAsync(new LocalServerManager().BaseUrl));
        }

        private static string LogSince(long offset)
        {
            using var stream = new FileStream(HostLog.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(offset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
