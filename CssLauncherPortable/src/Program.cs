/*
 * Launches the bundled host executable from the application's base directory, exporting a bundled
 * node.exe path in an environment variable when that file exists. A missing host or any thrown
 * exception is shown in an error box, but only exceptions set exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace CssLauncherPortable
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // 优先使用包内绿色 Node。这样即使用户电脑没有安装 Node，也能启动工具。
                string portableNode = Path.Combine(baseDir, "node", "node.exe");
                if (File.Exists(portableNode))
                {
                    // Set on this process so the started host inherits it; without the bundled
                    // file the variable keeps whatever value the environment already had.
                    Environment.SetEnvironmentVariable("CSS_NODE_EXE", portableNode);
                }

                string host = Path.Combine(baseDir, "CssLauncherHost.exe");
                if (!File.Exists(host))
                {
                    MessageBox.Show(
                        "启动器文件不完整：找不到 CssLauncherHost.exe。请重新解压/安装。",
                        "CSS 社区服启动器",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                var startInfo = new ProcessStartInfo(host);
                startInfo.WorkingDirectory = baseDir;
                startInfo.UseShellExecute = true;
                // The launcher does not wait for the host and exits right after starting it.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CSS 社区服启动器启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
        }
    }
}
