/*
 * Checks that the portable starter, run under mono from another working directory, launches
 * CssLauncherHost.exe beside itself. It must pass CSS_NODE_EXE pointing at the bundled
 * node/node.exe and use its own folder as the working directory. That host is a shell script that
 * records both values in a file.
 */
using System.Diagnostics;
using Xunit;

namespace CssLauncher.Tests
{
    public class PortableStarterTests
    {
        [Fact]
        public void HandsBundledNodeToHostStartedInStarterFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "css-portable-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "node"));
            File.WriteAllText(Path.Combine(folder, "node", "node.exe"), string.Empty);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CssLauncherPortable.exe"), Path.Combine(folder, "CssLauncherPortable.exe"));

            // 宿主替身：把收到的 CSS_NODE_EXE 与工作目录写进文件。
            var seen = Path.Combine(folder, "seen.txt");
            var host = Path.Combine(folder, "CssLauncherHost.exe");
            // The script writes a .tmp file and then renames it, so the polling loop never reads a
            // half-written file.
            File.WriteAllText(host, $"#!/bin/sh\nprintf '%s\\n%s\\n' \"$CSS_NODE_EXE\" \"$PWD\" > '{seen}.tmp' && mv '{seen}.tmp' '{seen}'\n");
            Process.Start("chmod", $"+x \"{host}\"").WaitForExit();

            var starter = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "CssLauncherPortable.exe")}\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            })!;
            Assert.True(starter.WaitForExit(30000));
            Assert.Equal(0, starter.ExitCode);

            // The starter can exit before the host has written its file, so the test polls for up
            // to 10 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists(seen) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(new[] { Path.Combine(folder, "node", "node.exe"), folder }, File.ReadAllLines(seen));
        }
    }
}
