/*
 * Declares the simple media player's COM interface and the function that creates it. Calls go
 * through vtable slots in declaration order, so no entry may be moved, removed or inserted, even
 * one the launcher never calls. With PreserveSig, each method returns its HRESULT as an int
 * instead of throwing, so callers must check the value themselves.
 */
using System;
using System.Runtime.InteropServices;

// Media Foundation's simple player (mfplay.h). Every slot is declared in vtable order up to
// Shutdown; the launcher calls only some of them.
[ComImport, Guid("A714590A-58AF-430A-85BF-44F5EC838D85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFPMediaPlayer
{
    [PreserveSig] int Play();
    [PreserveSig] int Pause();
    [PreserveSig] int Stop();
    [PreserveSig] int FrameStep();
    [PreserveSig] int SetPosition(ref Guid guidPositionType, IntPtr pvPositionValue);
    [PreserveSig] int GetPosition(ref Guid guidPositionType, IntPtr pvPositionValue);
    [PreserveSig] int GetDuration(ref Guid guidPositionType, IntPtr pvDurationValue);
    [PreserveSig] int SetRate(float flRate);
    [PreserveSig] int GetRate(out float pflRate);
    [PreserveSig] int GetSupportedRates(int fForwardDirection, out float pflSlowestRate, out float pflFastestRate);
    [PreserveSig] int GetState(out int state);
    /// <summary>
    /// The URL is passed as a raw pointer, so the caller marshals the wide string and frees it.
    /// </summary>
    [PreserveSig] int CreateMediaItemFromURL(IntPtr pwszURL, int fSync, IntPtr dwUserData, out IntPtr ppMediaItem);
    [PreserveSig] int CreateMediaItemFromObject(IntPtr pIUnknownObj, int fSync, IntPtr dwUserData, out IntPtr ppMediaItem);
    [PreserveSig] int SetMediaItem(IntPtr pIMFPMediaItem);
    [PreserveSig] int ClearMediaItem();
    [PreserveSig] int GetMediaItem(out IntPtr ppIMFPMediaItem);
    [PreserveSig] int GetVolume(out float pflVolume);
    [PreserveSig] int SetVolume(float volume);
    [PreserveSig] int GetBalance(out float pflBalance);
    [PreserveSig] int SetBalance(float flBalance);
    [PreserveSig] int GetMute(out int pfMute);
    /// <summary>
    /// An int stands for a Win32 BOOL: 0 is false, any other value true.
    /// </summary>
    [PreserveSig] int SetMute(int fMute);
    [PreserveSig] int GetNativeVideoSize(IntPtr pszVideo, IntPtr pszARVideo);
    [PreserveSig] int GetIdealVideoSize(IntPtr pszMin, IntPtr pszMax);
    [PreserveSig] int SetVideoSourceRect(IntPtr pnrcSource);
    [PreserveSig] int GetVideoSourceRect(IntPtr pnrcSource);
    [PreserveSig] int SetAspectRatioMode(int dwAspectRatioMode);
    [PreserveSig] int GetAspectRatioMode(out int pdwAspectRatioMode);
    [PreserveSig] int GetVideoWindow(out IntPtr phwndVideo);
    [PreserveSig] int UpdateVideo();
    [PreserveSig] int SetBorderColor(int Clr);
    [PreserveSig] int GetBorderColor(out int pClr);
    [PreserveSig] int InsertEffect(IntPtr pEffect, int fOptional);
    [PreserveSig] int RemoveEffect(IntPtr pEffect);
    [PreserveSig] int RemoveAllEffects();
    /// <summary>
    /// Slots after Shutdown are not declared; no call reaches them.
    /// </summary>
    [PreserveSig] int Shutdown();
}

/// <summary>
/// With ExactSpelling, the runtime looks up the exact export name without trying A or W suffixes.
/// startPlayback is marshalled as a 4-byte BOOL. The player comes back through the out parameter,
/// and the int result is the HRESULT.
/// </summary>
internal static class MfPlayNative
{
    // State values from GetState: 0 empty, 1 stopped, 2 playing, 3 paused, 4 shut down.
    [DllImport("mfplay.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
    public static extern int MFPCreateMediaPlayer(string url, [MarshalAs(UnmanagedType.Bool)] bool startPlayback, int options, IntPtr callback, IntPtr hwnd, out IMFPMediaPlayer player);
}
