using System;
using System.Runtime.InteropServices;

namespace Synolor.Game;

/// <summary>
/// The window is sized in device pixels, so on a scaled desktop Windows would grow it again.
/// Declaring the process Per-Monitor-V2 DPI-aware makes the requested size the real size;
/// on an unscaled desktop nothing changes.
/// </summary>
public static class DpiAwareness
{
    /// <summary>
    /// This is the Windows pseudo-handle DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
    /// </summary>
    private static readonly IntPtr PerMonitorAwareV2 = (IntPtr)(-4);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    // The fallback when the per-monitor context is refused.
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>Returns what was applied (for the log); "unavailable" keeps platform defaults.</summary>
    public static string Enable()
    {
        if (!OperatingSystem.IsWindows()) return "unavailable";
        // SYNOLOR_DPI=off, in any case, skips both calls and leaves the platform default.
        if (string.Equals(Environment.GetEnvironmentVariable("SYNOLOR_DPI"), "off", StringComparison.OrdinalIgnoreCase)) return "off";
        try
        {
            if (SetProcessDpiAwarenessContext(PerMonitorAwareV2)) return "per-monitor";
            return SetProcessDPIAware() ? "system" : "unavailable";
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            // Windows versions without these entry points fall back to the platform default.
            return "unavailable";
        }
    }
}
