using System;
using System.Runtime.InteropServices;

// Window look and system probes through user32, dwmapi and kernel32. Each call swallows its own
// failure (missing DLL or entry point on an older Windows), so callers never guard them.
internal static class DwmNative
{
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    // "kernel32" without ".dll": Mono's own config sends "kernel32.dll" to its runtime instead.
    [DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibrary(string fileName);
    [DllImport("kernel32", SetLastError = true)] static extern bool FreeLibrary(IntPtr module);

    static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    const int DWMWCP_DONOTROUND = 1, DWMWCP_ROUND = 2;

    public static void EnableCrispDpi()
    {
        // Per-monitor v2 (Windows 10 1703 and later); older systems take the system-wide switch.
        try { if (SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2)) return; } catch { }
        try { SetProcessDPIAware(); } catch { }
    }

    public static void ApplyWindowPolish(IntPtr hwnd, bool windowed)
    {
        try
        {
            int dark = 1;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            // Rounded corners for a window, square ones when it fills the screen.
            int corner = windowed ? DWMWCP_ROUND : DWMWCP_DONOTROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
        }
        catch { }
    }

    public static bool CanLoadDll(string dllName)
    {
        try
        {
            IntPtr module = LoadLibrary(dllName);
            if (module == IntPtr.Zero) return false;
            FreeLibrary(module);
            return true;
        }
        catch { return false; }
    }
}
