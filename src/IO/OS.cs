/*
 * Reduces the platform this process runs on to one RunningOS value. The checks run in a fixed
 * order (Windows, Linux, macOS, FreeBSD), the first match wins, and Other is the fallback.
 */
namespace QuaraNo.Common.IO;

public static class OS
{
    public enum RunningOS
    {
        Windows,
        Linux,
        MacOS,
        FreeBSD,
        Other
    }

    /// <summary>
    /// The operating system this process runs on.
    /// </summary>
    public static RunningOS Current => OperatingSystem.IsWindows() ? RunningOS.Windows
                                     : OperatingSystem.IsLinux() ? RunningOS.Linux
                                     : OperatingSystem.IsMacOS() ? RunningOS.MacOS
                                     : OperatingSystem.IsFreeBSD() ? RunningOS.FreeBSD
                                     : RunningOS.Other;
}
