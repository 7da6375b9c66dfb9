using System; using System.Windows.Forms;
internal partial class IE3V2Launcher : Form
{
    static void AppendLaunchLogData(string logPath, string line, object logLock, ref long loggedBytes) { }
    void OnGameExited(string launchedSaveId) { }
    void FocusLocalInstallIfPack() { }
    static class CrashWatch { public static bool ExplainExit(int exitCode, string gameLabel, string logPath, bool isCs, bool launchExeGone) { return false; } }
    static class LocalInstallGuard { public static void MarkRuntimeProtected() { } public static void HideDebugDirIfAntivirusNoticeSeen() { } }
}
