/*
 * Handles a game's end in four ways: it caps and appends the session log, puts the launcher window
 * and Discord presence back to the menu, turns a known crash exit code into a dialog with the last
 * log lines, and flags antivirus trouble on disk. AppendLaunchLogData does not own its lock or
 * byte counter, so every writer of one log must share the same lock object and the same counter.
 * OnGameExited shares runningGameCount with the launch code and touches the menu presence only
 * when no game is left. ExplainExit reads its log tail through ReadLogTail. A notice file written
 * by MarkRuntimeProtected later makes HideDebugDirIfAntivirusNoticeSeen hide the debug folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class IE3V2Launcher : Form
{
    // The session log stops growing past this size, so a chatty game cannot fill the disk.
    const long LAUNCH_LOG_MAX_BYTES = 4L * 1024 * 1024;

    /// <summary>
    /// Writes the line plus CRLF as UTF-8, and adds its size to the caller's total through ref. A
    /// null line is dropped before the lock is taken.
    /// </summary>
    static void AppendLaunchLogData(string logPath, string line, object logLock, ref long loggedBytes)
    {
        if (line == null) return;
        lock (logLock)
        {
            // The cap is checked before writing, so the last accepted line can pass it. With
            // loggedBytes at 4194300 and a 20-byte line, the file reaches 4194320 and every later
            // line is refused.
            if (loggedBytes >= LAUNCH_LOG_MAX_BYTES) return;
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            try
            {
                // The file is reopened for each line with FileShare.ReadWrite, so ReadLogTail can
                // read it while the game still writes. The byte count grows only when the write
                // succeeded; a failed write is swallowed and not counted.
                using (FileStream fs = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    fs.Write(data, 0, data.Length);
                loggedBytes += data.Length;
            }
            catch { }
        }
    }

    void OnGameExited(string launchedSaveId)
    {
        // The counter is clamped to zero when an extra exit call drives it negative, e.g. 0
        // becomes -1 and is reset to 0.
        if (Interlocked.Decrement(ref runningGameCount) < 0) Interlocked.Exchange(ref runningGameCount, 0);
        // The window is restored only when launching minimized it; a window the player left open
        // stays as it is.
        if (minimizeOnLaunch && WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
            Activate();
        }
        // Same menu presence as the view currently shown.
        if (discordRpc != null && runningGameCount <= 0)
        {
            // The presence follows whichever view is visible. The false argument keeps the
            // existing timer start rather than restarting it.
            if (ie3Panel != null && ie3Panel.Visible)
                discordRpc.SetPresence(activeGameIsCS ? "Chrono Stones — Menu" : "Inazuma Eleven 3 — Menu",
                    activeGameIsCS ? "60 FPS Natif • Coop V2 & Voice Edition" : "Prêt à jouer en Coop Online", false,
                    activeGameIsCS ? "Inazuma Eleven GO Chrono Stones — PritaTo Online" : "Inazuma Eleven 3 — PritaTo Édition Online");
            else
                discordRpc.SetPresence("Dans le launcher", "Prêt à jouer en Coop Online", false, "PritaTo — Inazuma Eleven Online");
        }
        if (lblStatus == null) return;
        // Only the launched save refreshes the active save status. If another save became active
        // during play, a generic end message is shown instead.
        if (launchedSaveId == CurrentActiveSaveId) UpdateActiveSaveStatus();
        else lblStatus.Text = "Partie terminée.";
    }

    /// <summary>
    /// A pack install (the "launcher" folder the update packs fill) opens the game folder after an
    /// unexplained crash, where the player finds derniere_session.log.
    /// </summary>
    void FocusLocalInstallIfPack()
    {
        // The only test for a pack install is whether a "launcher" folder exists under baseDir.
        if (Directory.Exists(Path.Combine(baseDir, "launcher")))
            OpenFolderInExplorer(activeGameIsCS ? GetCsDir() : GetIe3Dir());
    }

    /// <summary>
    /// codes and texts are parallel arrays: texts[i] explains codes[i], so both must change
    /// together and keep the same length.
    /// </summary>
    static class CrashWatch
    {
        // Windows NTSTATUS codes a crashed game returns, with what the player can do about them.
        static readonly uint[] codes = { 0xC0000135, 0xC0000142, 0xC000007B, 0xC0000005, 0xC00000FD, 0xC0000409, 0xC000001D, 0xC0000017 };
        static readonly string[] texts = {
            "Une DLL indispensable est introuvable (0xC0000135).\nInstalle Microsoft Visual C++ Redistributable (x64) et vérifie que les fichiers du jeu sont complets.",
            "Une DLL n'a pas pu s'initialiser (0xC0000142).\nRéinstalle Microsoft Visual C++ Redistributable (x64) puis redémarre le PC.",
            "Une DLL 32 bits a été trouvée à la place d'une DLL 64 bits (0xC000007B).\nRéinstalle Visual C++ Redistributable (x64) et les fichiers du jeu.",
            "Le jeu a planté (violation d'accès, 0xC0000005).\nMets à jour ton pilote graphique et vérifie que ta ROM est la bonne.",
            "Le jeu a planté (dépassement de pile, 0xC00000FD).",
            "Le jeu s'est arrêté sur une erreur critique (0xC0000409).\nVérifie que les fichiers du jeu sont à jour.",
            "Ton processeur ne gère pas une instruction utilisée par le jeu (0xC000001D).",
            "Mémoire insuffisante (0xC0000017).\nFerme les autres programmes et relance le jeu."
        };

        public static bool ExplainExit(int exitCode, string gameLabel, string logPath, bool isCs, bool launchExeGone)
        {
            string msg;
            // A vanished executable takes precedence, and the exit code is then not looked up at
            // all.
            if (launchExeGone)
                msg = (isCs ? "cs_v2.exe" : "boej_v2.exe") + " a disparu pendant la partie : ton antivirus (Windows Defender) l'a sans doute mis en quarantaine.\n"
                    + "Restaure le fichier, ajoute le dossier du jeu aux exclusions de l'antivirus, puis relance.";
            else
            {
                // The unchecked cast reinterprets the signed exit code's bits, so -1073741819
                // becomes 0xC0000005 and picks index 3. An unknown code returns false and shows
                // nothing.
                int i = Array.IndexOf(codes, unchecked((uint)exitCode));
                if (i < 0) return false;
                msg = texts[i];
            }
            string tail = ReadLogTail(logPath, 6);
            if (tail.Length > 0) msg += "\n\nDernières lignes de derniere_session.log :\n" + tail;
            // FirstOrDefault gives null when no launcher form is open.
            Form owner = Application.OpenForms.OfType<IE3V2Launcher>().FirstOrDefault();
            ShowVrMessageDialog(owner, launchExeGone ? "EXÉCUTABLE SUPPRIMÉ" : "LE JEU A PLANTÉ", gameLabel.ToUpperInvariant(), msg, VrStyle.RedA, VrIconKind.Warning);
            return true;
        }

        static string ReadLogTail(string logPath, int count)
        {
            try
            {
                string[] lines;
                using (StreamReader sr = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
                    lines = sr.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Keeps the last count non-empty lines, each cut to 90 characters plus an
                // ellipsis. Math.Max covers short logs: with 3 lines and count 6 it skips none.
                // Any read failure, such as a missing log, yields "", which ExplainExit treats as
                // no tail.
                return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - count)).Select(l => l.Length > 90 ? l.Substring(0, 90) + "…" : l));
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Remembers that the antivirus removed a game executable, and then hides the debug folder
    /// beside the launcher, whose files tend to draw the antivirus' attention.
    /// </summary>
    static class LocalInstallGuard
    {
        /// <summary>
        /// The notice sits in the application base directory beside the launcher executable.
        /// </summary>
        static string NoticePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "antivirus_notice.txt"); } }

        public static void MarkRuntimeProtected()
        {
            // The file holds the local time, but only its existence is ever checked. A write
            // failure is ignored.
            try { File.WriteAllText(NoticePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { }
        }

        public static void HideDebugDirIfAntivirusNoticeSeen()
        {
            try
            {
                DirectoryInfo debugDir = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug"));
                // The folder is hidden only when both the notice and the folder exist. OR-ing
                // keeps the other attributes, and nothing here ever unhides it.
                if (File.Exists(NoticePath) && debugDir.Exists)
                    debugDir.Attributes |= FileAttributes.Hidden;
            }
            catch { }
        }
    }
}
