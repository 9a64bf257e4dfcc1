/*
 * Exercises LocalServerManager against a real local service. The first test checks three things: a
 * first manager starts the service, a second manager only reuses it and does not own it, and only
 * the owner's stop takes it down. The second test makes node exit at once and checks that the
 * failure message reports the exit code.
 */
using System.Net.Http;
using CssLauncherHost;
using Xunit;

namespace CssLauncher.Tests
{
    // 用到本地服务端口的测试放在同一集合中，依次运行。
    [Collection("本地服务端口")]
    public class LocalServerManagerTests
    {
        [Fact]
        public async Task StartsServiceThenReusesItAndStopsOnlyItsOwnProcess()
        {
            var first = new LocalServerManager();
            try
            {
                var started = await first.EnsureRunningAsync(new Progress<string>(), CancellationToken.None);
                Assert.True(started.Ok, started.Message);
                Assert.False(started.Reused);
                Assert.True(first.StartedByHost);
                Assert.True(await AnswersAsync(first.BaseUrl));

                var second = new LocalServerManager();
                var reused = await second.EnsureRunningAsync(new Progress<string>(), CancellationToken.None);
                Assert.True(reused.Ok, reused.Message);
                Assert.True(reused.Reused);
                Assert.False(second.StartedByHost);
                // The second manager did not start the process, so this call must leave the
                // service running, as the next assertion checks.
                second.StopOwnedProcess();
                Assert.True(await AnswersAsync(first.BaseUrl));
            }
            finally
            {
                first.StopOwnedProcess();
            }

            // Runs after the finally block, so it proves the first manager's stop really ended the
            // service it started.
            Assert.False(await AnswersAsync(first.BaseUrl));
        }

        [Fact]
        public async Task ReportsExitCodeWhenNodeExitsBeforeAnswering()
        {
            // /bin/false exits at once with code 1, so the process ends before the service ever
            // answers. The variable is process-wide and is cleared in the finally block so that
            // later tests use the default node.
            Environment.SetEnvironmentVariable("CSS_NODE_EXE", "/bin/false");
            try
            {
                var result = await new LocalServerManager().EnsureRunningAsync(new Progress<string>(), CancellationToken.None);
                Assert.False(result.Ok);
                Assert.Contains("退出码 1", result.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CSS_NODE_EXE", null);
            }
        }

        /// <summary>
        /// Any exception counts as not answering, including a refused connection or the 2-second
        /// timeout; only a success status gives true.
        /// </summary>
        internal static async Task<bool> AnswersAsync(string url)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                using var response = await http.GetAsync(url);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
