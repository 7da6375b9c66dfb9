using System; using System.Collections.Generic;
internal static class LauncherData
{
    public static string PrepareApplyPackases(List<string> toReplace, List<string> zips, string baseDir, string tempDir, bool restartLauncher, Action<string> progress) { return null; }
    public static string ApplyPreparedPack(List<string> toReplace, string baseDir, string tag, bool restartLauncher, Action<string> progress) { return null; }
}
