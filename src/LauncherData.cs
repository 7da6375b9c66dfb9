/*
 * PrepareApplyPacks must run before ApplyPreparedPack for the same toReplace list, and zips[i]
 * pairs with toReplace[i] by index. Both methods return null on success or a message on failure.
 * On failure, each removes every staged folder, so a retry starts again with preparation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

// Update packs: each archive is first extracted beside its target folder ("<target>.maj_new"),
// then every target is swapped at once, the old folders kept until all swaps succeeded.
internal static class LauncherData
{
    private const string StagedSuffix = ".maj_new";

    // toReplace holds Windows-style relative paths: use the platform's separator.
    private static string TargetDir(string baseDir, string rel)
    {
        // "data/sub" becomes "data\sub" on Windows.
        return Path.Combine(baseDir, rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
    }

    private static void DeleteStaged(List<string> toReplace, string baseDir)
    {
        foreach (string rel in toReplace)
        {
            try
            {
                string staged = TargetDir(baseDir, rel) + StagedSuffix;
                // Errors are caught per folder, so one locked folder does not stop the rest.
                if (Directory.Exists(staged)) Directory.Delete(staged, true);
            }
            catch { }
        }
    }

    // restartLauncher: the caller downloads no launcher pack, so there is nothing extra to prepare.
    public static string PrepareApplyPacks(List<string> toReplace, List<string> zips, string baseDir, string tempDir, bool restartLauncher, Action<string> progress)
    {
        string current = null;
        try
        {
            for (int i = 0; i < toReplace.Count; i++)
            {
                current = toReplace[i];
                string target = TargetDir(baseDir, current), staged = target + StagedSuffix;
                if (progress != null) progress("(" + (i + 1) + "/" + toReplace.Count + ") " + Path.GetFileName(target));
                // Leftovers from an earlier run are cleared, because ExtractToDirectory throws
                // when a file already exists.
                if (Directory.Exists(staged)) Directory.Delete(staged, true);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                ZipFile.ExtractToDirectory(zips[i], staged);
            }
            return null;
        }
        catch (Exception ex)
        {
            DeleteStaged(toReplace, baseDir);
            // current names the entry being extracted when the failure occurred.
            return "Archive illisible pour " + current + " : " + ex.Message;
        }
    }

    public static string ApplyPreparedPack(List<string> toReplace, string baseDir, string tag, bool restartLauncher, Action<string> progress)
    {
        // A tag of "abc" gives backups named "<target>.abc_old".
        string oldSuffix = "." + tag + "_old";
        List<string> swapped = new List<string>();
        string current = null;
        try
        {
            foreach (string rel in toReplace)
                if (!Directory.Exists(TargetDir(baseDir, rel) + StagedSuffix)) return "Mise à jour non préparée : " + rel;

            for (int i = 0; i < toReplace.Count; i++)
            {
                current = toReplace[i];
                string target = TargetDir(baseDir, current);
                if (progress != null) progress("(" + (i + 1) + "/" + toReplace.Count + ") " + Path.GetFileName(target));
                // An old backup from an earlier run is deleted first, since Directory.Move fails
                // when its destination exists.
                if (Directory.Exists(target + oldSuffix)) Directory.Delete(target + oldSuffix, true);
                if (Directory.Exists(target)) Directory.Move(target, target + oldSuffix);
                // The target is recorded before the staged move, so a failure on that move still
                // has its backup restored.
                swapped.Add(target);
                Directory.Move(target + StagedSuffix, target);
            }
        }
        catch (Exception ex)
        {
            // Roll back: every swapped target gets its old folder back.
            for (int i = swapped.Count - 1; i >= 0; i--)
            {
                try
                {
                    // Undone in reverse order: the new folder is deleted, then the backup is moved
                    // back. Errors are ignored so every other target is still attempted.
                    if (Directory.Exists(swapped[i])) Directory.Delete(swapped[i], true);
                    if (Directory.Exists(swapped[i] + oldSuffix)) Directory.Move(swapped[i] + oldSuffix, swapped[i]);
                }
                catch { }
            }
            DeleteStaged(toReplace, baseDir);
            return "Impossible de remplacer " + current + " (fichier utilisé ?) : " + ex.Message;
        }

        // Backups are dropped only after all swaps worked. One left behind here is removed by the
        // next apply.
        foreach (string target in swapped)
        {
            try { if (Directory.Exists(target + oldSuffix)) Directory.Delete(target + oldSuffix, true); } catch { }
        }
        return null;
    }
}
