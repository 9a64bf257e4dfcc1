/*
 * Appends timestamped, level-tagged lines to host.log under the user's local application data
 * folder. One lock serializes the writers, and every I/O failure is swallowed so logging cannot
 * disturb the caller. Init should run first, because appending does not create the folder.
 */
namespace CssLauncherHost
{
    /// <summary>
    /// 宿主日志：写入 %LOCALAPPDATA%\CSSLauncher 下的 host.log。
    /// 可在任意线程、catch 块中调用；写入失败的行直接丢弃，从不抛出异常。
    /// </summary>
    internal static class HostLog
    {
        /// <summary>
        /// Shared lock so that appends from different threads never interleave within the file.
        /// </summary>
        private static readonly object Sync = new();

        public static string DataDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CSSLauncher");

        public static string LogPath { get; } = Path.Combine(DataDir, "host.log");

        public static void Init()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
            }
            catch
            {
                // 目录无法创建时，之后的日志行会被丢弃。
            }
        }

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        /// <summary>
        /// The exception is rendered with its ToString, so its type, message and stack trace follow
        /// the message after a full-width colon.
        /// </summary>
        public static void Error(string message, Exception? exception = null) =>
            Write("ERROR", exception is null ? message : message + "：" + exception);

        private static void Write(string level, string message)
        {
            try
            {
                lock (Sync)
                {
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 写不进去的行丢弃。
            }
        }
    }
}
