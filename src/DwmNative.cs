using System;
internal static class DwmNative
{
    public static void EnableCrispDpi() { }
    public static void ApplyWindowPolish(IntPtr hwnd, bool windowed) { }
    public static bool CanLoadDll(string dllName) { return false; }
}
