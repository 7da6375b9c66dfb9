using System; using System.Runtime.InteropServices;
internal interface IMFPMediaPlayer
{
    int Play(); int Stop(); int GetPosition(ref Guid guidPositionType, IntPtr pvPositionValue); int GetDuration(ref Guid guidPositionType, IntPtr pvDurationValue);
    int GetState(out int state); int SetVolume(float volume); int UpdateVideo(); int Shutdown();
}
internal static class MfPlayNative
{
    public static int MFPCreateMediaPlayer(string url, bool startPlayback, int options, IntPtr callback, IntPtr hwnd, out IMFPMediaPlayer player) { player = null; return -1; }
}
