namespace CssLauncherHost
{
    /// <summary>.NET Framework 与 Mono 没有 HighDpiMode；只保留 Program 使用的取值。</summary>
    internal enum HighDpiMode
    {
        PerMonitorV2
    }

    internal static class ApplicationDpiExtensions
    {
        extension(Application)
        {
            /// <summary>.NET Framework 与 Mono 没有 Application.SetHighDpiMode；Mono 的 WinForms 也没有可设置的 DPI 模式，返回 false 表示未设置。</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}
