/*
 * Makes sure an HTTP service answers on a fixed loopback port, either by finding one already
 * listening or by launching server/index.js under Node and polling until it responds.
 * EnsureRunningAsync reports progress, logs each failure and returns whether it succeeded and
 * whether the service was reused. Only a process it launched is kept, so StopOwnedProcess never
 * touches a reused service.
 */
using System.Diagnostics;
using System.Net.Http;

namespace CssLauncherHost
{
    internal sealed class LocalServerResult
    {
        public LocalServerResult(bool ok, bool reused, string message)
        {
            Ok = ok;
            Reused = reused;
            Message = message;
        }

        public bool Ok { get; }

        public bool Reused { get; }

        public string Message { get; }
    }

    /// <summary>
    /// 本地 Web 服务：已在运行则复用，否则用 Node（CSS_NODE_EXE 或 PATH 中的 node）启动 exe 目录下的 server/index.js。
    /// </summary>
    internal sealed class LocalServerManager
    {
        private const int Port = 38765;
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Each probe gives up after two seconds, so a port that accepts but never answers cannot
        /// stall the wait loop.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

        /// <summary>
        /// Non-null only after this instance launched Node. It stays set when startup later fails
        /// or times out, so StopOwnedProcess can still end that process.
        /// </summary>
        private Process? _process;

        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        public bool StartedByHost => _process is not null;

        public async Task<LocalServerResult> EnsureRunningAsync(IProgress<string> progress, CancellationToken cancellationToken)
        {
            progress.Report("正在检查本地服务…");
            if (await IsAnsweringAsync(cancellationToken))
            {
                HostLog.Info("复用已在运行的本地服务：" + BaseUrl);
                return new LocalServerResult(true, true, "已连接运行中的本地服务");
            }

            var script = Path.Combine(AppContext.BaseDirectory, "server", "index.js");
            if (!File.Exists(script))
            {
                return Fail($"找不到本地服务脚本：{script}\n\n启动器文件不完整，请重新解压/安装。");
            }

            var bundledNode = Environment.GetEnvironmentVariable("CSS_NODE_EXE");
            // Falls back to node resolved from PATH when CSS_NODE_EXE is unset, blank or names a
            // missing file.
            var node = !string.IsNullOrWhiteSpace(bundledNode) && File.Exists(bundledNode) ? bundledNode! : "node";
            // The script path is quoted so that an install folder containing spaces stays a single
            // argument.
            var startInfo = new ProcessStartInfo(node, "\"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(script)
            };
            startInfo.EnvironmentVariables["PORT"] = Port.ToString();

            progress.Report("正在启动本地服务…");
            try
            {
                _process = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                return Fail($"无法启动 Node（{node}）：{ex.Message}\n\n请安装 Node.js，或使用带 node 目录的便携版。");
            }

            HostLog.Info($"已启动本地服务：pid={_process.Id} {node} {script}");
            progress.Report("正在等待本地服务就绪…");
            // Polls every 250 ms for up to 30 s. A probe can itself take 2 s, so the last attempt
            // may finish slightly past the deadline.
            var deadline = DateTime.UtcNow + StartTimeout;
            while (DateTime.UtcNow < deadline)
            {
                if (await IsAnsweringAsync(cancellationToken))
                {
                    HostLog.Info("本地服务已就绪：" + BaseUrl);
                    return new LocalServerResult(true, false, "本地服务已就绪");
                }

                // An exited child means startup failed, so its exit code is reported instead of
                // waiting out the full timeout.
                if (_process.HasExited)
                {
                    return Fail($"本地服务进程已退出（退出码 {_process.ExitCode}），未能提供服务。");
                }

                await Task.Delay(250, cancellationToken);
            }

            return Fail($"本地服务 {StartTimeout.TotalSeconds:0} 秒内未响应：{BaseUrl}");
        }

        /// <summary>只结束本管理器启动的进程；复用的服务保持运行。</summary>
        public void StopOwnedProcess()
        {
            if (_process is null || _process.HasExited)
            {
                return;
            }

            HostLog.Info($"停止本地服务：pid={_process.Id}");
            _process.Kill();
            _process.WaitForExit(5000);
        }

        /// <summary>
        /// Any 2xx reply counts as answering, and other failures return false. The exception filter
        /// lets cancellation escape rather than being mistaken for an unanswered probe.
        /// </summary>
        private async Task<bool> IsAnsweringAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var response = await Http.GetAsync(BaseUrl, cancellationToken);
                return response.IsSuccessStatusCode;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // 连接失败或超时：服务尚未响应。
                return false;
            }
        }

        private static LocalServerResult Fail(string message)
        {
            HostLog.Error("本地服务：" + message);
            return new LocalServerResult(false, false, message);
        }
    }
}
