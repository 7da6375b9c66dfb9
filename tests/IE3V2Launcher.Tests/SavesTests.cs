/*
 * Tests the save, backup, settings, patch-notes and config code on a real shown launcher from
 * T.WithLauncher, plus two static helpers. Sandbox moves the config home to a temp folder and puts
 * the stub opener first on PATH, so folder openings are logged to a file that Opened polls. Drive
 * starts a dialog and uses a timer on the same UI thread to give each new top modal form to the
 * next step whose key it shows. Click and Key post through BeginInvoke, so a step returns before a
 * nested dialog starts its own message loop. The assertions then read private fields and the files
 * written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>Saves, backups, settings, patch notes, crash log, and the config round trip.</summary>
public class SavesTests
{
    static readonly Type L = typeof(IE3V2Launcher);
    /// <summary>
    /// Save data sits under user/savedata/&lt;TITLE_ID&gt; inside each profile folder, so the paths
    /// below are built from it.
    /// </summary>
    static readonly string Tid = (string)T.Get(L, "TITLE_ID");

    /// <summary>ApplicationData (home of the default save) to temp, the opener stand-in first on
    /// PATH; returns the opener's log.</summary>
    static string Sandbox()
    {
        // On Linux, Mono resolves ApplicationData from XDG_CONFIG_HOME, so a new temp folder keeps
        // the default save away from the real home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", T.TempDir());
        string stubs = Path.Combine(T.Repo(), "stubs"), path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The check stops repeated calls in one process from adding the stubs folder to PATH
        // again.
        if (!path.StartsWith(stubs + Path.PathSeparator)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        string log = Path.Combine(T.TempDir(), "opener.log");
        // Passed to the stub opener through the environment; each call gets a new log, which
        // Opened later reads.
        Environment.SetEnvironmentVariable("STUB_LOG", log);
        return log;
    }

    static void Opened(string log, string dir)
    {
        // The opener runs as a separate process, so the log is polled for up to 3 s while messages
        // are pumped.
        Assert.True(T.Pump(3000, () => File.Exists(log) && File.ReadAllText(log).Contains(dir)), "opener not asked for " + dir);
    }

    static IEnumerable<Control> All(Control c)
    {
        // Depth first: each child is returned before its own descendants.
        foreach (Control k in c.Controls) { yield return k; foreach (Control g in All(k)) yield return g; }
    }

    /// <summary>Clicks after the timer tick returns, so a nested dialog runs its own loop.</summary>
    static void Click(Control c) { c.BeginInvoke((Action)(() => T.Call(c, "OnClick", EventArgs.Empty))); }
    /// <summary>
    /// Matches the whole control text exactly, and First throws if no control has it.
    /// </summary>
    static void Click(Form f, string text) { Click(All(f).First(c => c.Text == text)); }
    /// <summary>
    /// OnKeyDown is raised on the form itself, so only key handling at form level, such as F2
    /// below, sees it.
    /// </summary>
    static void Key(Form f, Keys k) { f.BeginInvoke((Action)(() => T.Call(f, "OnKeyDown", new KeyEventArgs(k)))); }
    static void Type(Form f, string text) { All(f).OfType<TextBox>().First().Text = text; }

    /// <summary>Runs open() while a timer hands the top modal dialog to the next step once a
    /// control text holds the step's key; a dialog no step takes is closed after ~5 s. Returns the
    /// number of steps done.</summary>
    static int Drive(Action open, params (string key, Action<Form> act)[] steps)
    {
        // i is the next step. idle counts ticks with no match, so 40 ticks of 120 ms give the
        // close after about 5 s.
        int i = 0, idle = 0;
        Exception err = null;
        var t = new Timer { Interval = 120 };
        t.Tick += delegate
        {
            // The last visible modal form in OpenForms is taken as the dialog on top.
            Form top = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
            if (top == null) return;
            // Steps run strictly in order: a dialog that shows a later key but not the current one
            // only adds to idle.
            if (i < steps.Length && All(top).Any(c => c.Text.Contains(steps[i].key)))
            {
                idle = 0;
                // i moves on before the action runs, so a step that throws still counts. Only the
                // first exception is kept, and the dialog is closed so open() can return.
                try { steps[i++].act(top); } catch (Exception e) { err = err ?? e; top.Close(); }
            }
            else if (++idle > 40) { idle = 0; top.Close(); }
        };
        t.Start();
        // open() blocks inside modal loops; the timer keeps ticking there because those loops pump
        // this thread's messages.
        try { open(); } finally { t.Dispose(); }
        // Rethrown on the test thread once every dialog has closed.
        if (err != null) throw err;
        return i;
    }

    /// <summary>
    /// Row cards are found by type name, not by type.
    /// </summary>
    static IEnumerable<Control> RowsOf(Form d) { return All(d).Where(c => c.GetType().Name == "VrSaveRowCard"); }
    static string Name(Control row) { return (string)T.Get(T.Get(row, "Profile"), "Name"); }
    /// <summary>
    /// Sorted by name, so each snapshot does not depend on the row order in the dialog.
    /// </summary>
    static string Rows(Form d) { return string.Join("|", RowsOf(d).Select(Name).OrderBy(n => n)); }

    [Fact]
    public void SavesManagerListsCopiesCreatesRenamesDeletesOpensSelects()
    {
        string log = Sandbox();
        T.WithLauncher(f =>
        {
            string saves = Path.Combine((string)T.Get(f, "baseDir"), "saves");
            string alpha = Path.Combine(saves, "alpha", "user", "savedata", Tid);
            Directory.CreateDirectory(alpha);
            File.WriteAllText(Path.Combine(alpha, "game1.dat"), "a");
            T.Call(f, "WriteProfileMeta", Path.Combine(saves, "alpha", "meta.txt"), "Alpha", DateTime.Now.AddDays(-1));
            var seen = new List<string>();
            // Text shown on the manager; finding it again means the manager is back on top after a
            // prompt.
            const string M = "RENOMMER (F2)";
            // Clicking a row card selects that profile; the buttons after it act on the selection.
            Action<Form> selectAlpha = d => T.Call(RowsOf(d).First(c => Name(c) == "Alpha"), "OnClick", EventArgs.Empty);
            int done = Drive(() => T.Call(f, "ShowSavesManagerDialog"),
                (M, d => { seen.Add(Rows(d)); selectAlpha(d); Click(d, "DUPLIQUER"); }),
                ("Nom de la copie", p => { seen.Add(All(p).First(c => c.Text.StartsWith("Nom de la copie")).Text); Type(p, "Beta"); Click(p, "DUPLIQUER"); }),
                (M, d => Click(d, "NOUVELLE")),
                ("Nom de la nouvelle", p => { Type(p, "Gamma"); Click(p, "CRÉER ET SÉLECTIONNER"); }),
                (M, d => { seen.Add(Rows(d)); Key(d, Keys.F2); }),
                ("Nouveau nom pour", p => { Type(p, "Gamma 2"); Click(p, "ENREGISTRER"); }),
                (M, d => { seen.Add(Rows(d)); Click(d, "SUPPRIMER"); }),
                ("Supprimer définitivement", c => Click(c, "SUPPRIMER")),
                (M, d => { seen.Add(Rows(d) + " " + T.Get(f, "activeSaveId")); selectAlpha(d); Click(d, "OUVRIR LE DOSSIER"); Click(d, "SÉLECTIONNER"); }));
            // All nine steps must have run, including the final open and select on Alpha.
            Assert.Equal(9, done);
            // Trace: Beta copies Alpha, Gamma is created and selected, renamed to Gamma 2, then
            // deleted while active. The last snapshot therefore ends with an empty activeSaveId
            // after the space.
            Assert.Equal(new[] { "Alpha|Sauvegarde Principale", "Nom de la copie de « Alpha » :", "Alpha|Beta|Gamma|Sauvegarde Principale",
                "Alpha|Beta|Gamma 2|Sauvegarde Principale", "Alpha|Beta|Sauvegarde Principale " }, seen);
            // Folders are keyed by the name in their meta.txt, because the launcher chooses the
            // copy's folder name.
            var byName = Directory.GetDirectories(saves).ToDictionary(p => (string)T.Call(f, "ReadProfileName", Path.Combine(p, "meta.txt"), "?"));
            Assert.Equal(new[] { "Alpha", "Beta" }, byName.Keys.OrderBy(n => n));
            // The copy carries Alpha's save file with its content.
            Assert.Equal("a", File.ReadAllText(Path.Combine(byName["Beta"], "user", "savedata", Tid, "game1.dat")));
            // Deleting the active save made the default one active (above); SÉLECTIONNER made Alpha active.
            Assert.Equal("alpha", T.Get(f, "activeSaveId"));
            // Selecting a profile also writes it to the config file.
            Assert.Contains("ACTIVE_SAVE=alpha", File.ReadAllText((string)T.Get(f, "configPath")));
            // OUVRIR LE DOSSIER with Alpha selected asked the opener for Alpha's savedata folder.
            Opened(log, alpha);
        });
    }

    [Fact]
    public void AutoBackupKeepsFiveNewestPerSaveAndOpensFolders()
    {
        string log = Sandbox();
        T.WithLauncher(f =>
        {
            string dir = (string)T.Get(f, "baseDir"), backups = Path.Combine(dir, "backups");
            string save = Path.Combine(dir, "saves", "s1", "user", "savedata", Tid);
            Directory.CreateDirectory(save);
            File.WriteAllText(Path.Combine(save, "game1.dat"), "g");
            // The file beside the savedata folder with ".format" added is expected in the backup
            // as _archive.format.
            File.WriteAllText(save + ".format", "fmt");
            T.Set(f, "activeSaveId", "s1");
            var chk = (VrCheckBox)T.Get(f, "chkAutoBackup");
            // With auto backup off, BackupSaveData must not even create the backups folder.
            chk.Checked = false;
            T.Call(f, "BackupSaveData");
            Assert.False(Directory.Exists(backups));
            chk.Checked = true;
            // Six empty backups each for s1 and for another id, suffixes 0 to 5, dated 9 down to 4
            // days ago, so suffix 0 is the oldest.
            for (int i = 0; i < 6; i++)
                foreach (string old in new[] { "s1", "other" }.Select(id => Path.Combine(backups, id + "_backup_2020-01-0" + i)))
                {
                    // Older first; Mono on Linux takes the creation time from the write time.
                    Directory.CreateDirectory(old);
                    Directory.SetCreationTimeUtc(old, DateTime.UtcNow.AddDays(i - 9));
                    Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(i - 9));
                }
            // One new backup plus six old ones gives seven for s1; keeping five drops suffixes 0
            // and 1.
            T.Call(f, "BackupSaveData");
            string[] kept = Directory.GetDirectories(backups, "s1_backup_*").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal("s1_backup_2020-01-02 s1_backup_2020-01-03 s1_backup_2020-01-04 s1_backup_2020-01-05", string.Join(" ", kept.Take(4)));
            Assert.Equal(5, kept.Length);
            // kept[4] is the only folder holding files, so it is the backup just made.
            Assert.Equal("g", File.ReadAllText(Path.Combine(backups, kept[4], "game1.dat")));
            Assert.Equal("fmt", File.ReadAllText(Path.Combine(backups, kept[4], "_archive.format")));
            // Pruning is per save: the other id's six folders stay.
            Assert.Equal(6, Directory.GetDirectories(backups, "other_backup_*").Length);
            T.Call(f, "OpenBackupsFolder");
            Opened(log, backups);
            T.Call(f, "OpenSaveFolder");
            Opened(log, save);
        });
    }

    static void Drag(Control bar, bool toEnd)
    {
        // Pressing at x = 0 or at the full width sets the volume to one end (0 or 1, as the checks
        // after saving show); releasing at the same point ends the drag.
        var e = new MouseEventArgs(MouseButtons.Left, 1, toEnd ? bar.Width : 0, bar.Height / 2, 0);
        T.Call(bar, "OnMouseDown", e);
        T.Call(bar, "OnMouseUp", e);
    }

    [Fact]
    public void SettingsSaveOnOkUndoOnCancelOpenFolderAndDiagnosticCopies()
    {
        string log = Sandbox();
        T.WithLauncher(f =>
        {
            string cfg = (string)T.Get(f, "configPath");
            T.Set(f, "skipIntros", false);
            T.Set(f, "minimizeOnLaunch", false);
            T.Set(f, "discordRpcEnabled", true);
            T.Set(f, "savedIntroVolume", 0.5);
            T.Set(f, "bgmVolume", 0.5);
            Action<Form> change = d =>
            {
                // Toggles the three checkboxes found by their label text.
                foreach (string s in new[] { "Passer les vidéos", "Minimiser", "Discord" }) T.Call(All(d).First(c => c.Text.Contains(s)), "OnClick", EventArgs.Empty);
                var bars = All(d).OfType<VrVolumeBar>().ToList();
                // bars[0] drives the intro volume and bars[1] the music, going by savedIntroVolume
                // 0.0 and bgmVolume 1.0 after saving.
                Drag(bars[0], false);
                Drag(bars[1], true);
            };
            int done = Drive(() => T.Call(f, "ShowSettingsDialog"), ("ENREGISTRER", d => { change(d); Click(d, "ENREGISTRER"); }));
            Assert.Equal(1, done);
            Assert.Equal(new object[] { true, true, false, 0.0, 1.0 }, new[] { "skipIntros", "minimizeOnLaunch", "discordRpcEnabled", "savedIntroVolume", "bgmVolume" }.Select(n => T.Get(f, n)));
            string saved = File.ReadAllText(cfg);
            // Volumes are written with two decimals.
            foreach (string line in new[] { "SKIP_INTRO=1", "MINIMIZE_ON_LAUNCH=1", "DISCORD_RPC=0", "INTRO_VOL=0.00", "BGM_VOL=1.00" }) Assert.Contains(line, saved);

            // The same changes, cancelled: the live music preview is undone, nothing is saved.
            T.Set(f, "bgmEnabled", false);
            // New starting values, so a cancel that failed to put them back would show.
            T.Set(f, "bgmVolume", 0.4);
            T.Set(f, "savedIntroVolume", 0.7);
            object live = null;
            string report = null, clip = null;
            done = Drive(() => T.Call(f, "ShowSettingsDialog"),
                ("ENREGISTRER", d => { change(d); live = T.Get(f, "bgmEnabled") + " " + T.Get(f, "bgmVolume"); Click(d, "OUVRIR LE DOSSIER"); Click(d, "DIAGNOSTIC"); }),
                ("COPIER LE RAPPORT", g => { report = All(g).OfType<TextBox>().First().Text; Click(g, "COPIER LE RAPPORT"); }),
                ("COPIÉ !", g => { clip = Clipboard.GetText(); Click(g, "FERMER"); }),
                ("ENREGISTRER", d => Click(d, "ANNULER")));
            Assert.Equal(4, done);
            Assert.Equal("True 1", live);
            // After ANNULER every value matches its state before the dialog, including the
            // previewed music.
            Assert.Equal(new object[] { true, true, false, 0.7, 0.4, false }, new[] { "skipIntros", "minimizeOnLaunch", "discordRpcEnabled", "savedIntroVolume", "bgmVolume", "bgmEnabled" }.Select(n => T.Get(f, n)));
            // Cancel leaves the config file exactly as it was after the first save.
            Assert.Equal(saved, File.ReadAllText(cfg));
            Assert.Contains("VC++ OK", report);
            Assert.Equal(report, clip);
            // baseDir ends with a separator from T.NewLauncher; it is trimmed to match the path
            // the opener received.
            Opened(log, ((string)T.Get(f, "baseDir")).TrimEnd('/'));
        });
    }

    [Fact]
    public void PatchNotesShowServerNotesOnlyForANewerVersion()
    {
        T.WithLauncher(f =>
        {
            // The notes are painted: compare what the body paints for each case.
            var shots = new List<long>();
            Action<Form> shoot = d =>
            {
                // The notes body is the Panel placed directly inside a VrCard.
                Panel body = All(d).OfType<Panel>().First(p => p.Parent is VrCard);
                using (var bmp = new Bitmap(body.Width, body.Height))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    T.Call(body, "OnPaint", new PaintEventArgs(g, body.ClientRectangle));
                    long h = 0;
                    // Folds every pixel into one number with a ×31 rolling hash; overflow in this
                    // unchecked code only wraps.
                    for (int y = 0; y < bmp.Height; y++) for (int x = 0; x < bmp.Width; x++) h = h * 31 + bmp.GetPixel(x, y).ToArgb();
                    shots.Add(h);
                }
                Click(d, "FERMER");
            };
            int done = Drive(() =>
            {
                // " " gives an empty version and empty notes, then an older 1.0.0, then 9.9.9
                // twice with different notes.
                foreach (string c in new[] { " ", "1.0.0 Notes A", "9.9.9 Notes A", "9.9.9 Notes B" })
                {
                    T.Set(f, "latestVersionStr", c.Split(' ')[0]);
                    T.Set(f, "latestNotesStr", c.Substring(c.IndexOf(' ') + 1));
                    T.Call(f, "ShowPatchNotesDialog");
                }
            }, ("FERMER", shoot), ("FERMER", shoot), ("FERMER", shoot), ("FERMER", shoot));
            Assert.Equal(4, done);
            // An older server version paints the same as having none; a newer one paints its
            // notes, and different notes paint differently.
            Assert.Equal(shots[0], shots[1]);
            Assert.NotEqual(shots[0], shots[2]);
            Assert.NotEqual(shots[2], shots[3]);
        });
    }

    [Fact]
    public void CrashLogAndZipPreviewGuard()
    {
        // The log goes beside the executable (here the test assembly).
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_crash.log");
        File.Delete(log);
        T.Call(L, "LogFatalCrash", "UIThread", new InvalidOperationException("boom42"));
        // A null exception writes nothing, so no AppDomain entry appears.
        T.Call(L, "LogFatalCrash", "AppDomain", null);
        string text = File.ReadAllText(log);
        File.Delete(log);
        Assert.Contains("(UIThread)", text);
        Assert.Contains("System.InvalidOperationException: boom42", text);
        Assert.DoesNotContain("(AppDomain)", text);
        string tmp = Path.GetTempPath();
        Func<string, bool> guard = d => (bool)T.Call(L, "IsRunningInsideTempArchive", d);
        // Expected true only under the temp folder: inside a Temp1_*.zip folder, any *.zip folder,
        // or a Rar$ folder. Expected false for a plain folder, for the same name outside temp, and
        // for null.
        Assert.True(guard(Path.Combine(tmp, "Temp1_pack.zip", "x")));
        Assert.True(guard(Path.Combine(tmp, "y", "pack.zip", "x")));
        Assert.True(guard(Path.Combine(tmp, "Rar$EXa1.234") + "/"));
        Assert.False(guard(Path.Combine(tmp, "install", "x")));
        Assert.False(guard("/opt/games/Temp1_pack.zip/x"));
        Assert.False(guard(null));
    }

    [Fact]
    public void ConfigRoundTripsAndClampsBadValues()
    {
        T.WithLauncher(f =>
        {
            string dir = (string)T.Get(f, "baseDir"), cfg = (string)T.Get(f, "configPath");
            ((TextBox)T.Get(f, "txtNick")).Text = "Mark";
            // A second free port, so relayPort should differ from the one the fresh launcher g
            // starts with and is among the values that must round-trip.
            T.Call(f, "ParseRelay", "127.0.0.2:" + T.FreePort());
            ((VrCheckBox)T.Get(f, "chkAutoBackup")).Checked = false;
            Directory.CreateDirectory(Path.Combine(dir, "saves", "s1"));
            var values = new Dictionary<string, object> {
                { "selectedDiff", 2 }, { "voicesEnabled", false }, { "skipIntros", false }, { "minimizeOnLaunch", true },
                { "discordRpcEnabled", true }, { "bgmEnabled", false }, { "bgmVolume", 0.35 }, { "savedIntroVolume", 0.6 },
                { "customIe3RomPath", Path.Combine(dir, "rom.3ds") }, { "activeSaveId", "s1" }, { "activeCsSaveId", "c1" } };
            foreach (var kv in values) T.Set(f, kv.Key, kv.Value);
            T.Call(f, "SaveConfig");
            var g = T.NewLauncher();
            try
            {
                T.Set(g, "baseDir", dir);
                T.Set(g, "configPath", cfg);
                string[] keys = values.Keys.Concat(new[] { "relayPort" }).ToArray();
                // Each value must start out different on g, or loading it would prove nothing.
                Assert.Empty(keys.Where(k => Equals(T.Get(f, k), T.Get(g, k)))); // all differ before
                T.Call(g, "LoadConfig");
                Assert.Empty(keys.Where(k => !Equals(T.Get(f, k), T.Get(g, k))));
                Assert.Equal("Mark", ((TextBox)T.Get(g, "txtNick")).Text);
                Assert.False(((VrCheckBox)T.Get(g, "chkAutoBackup")).Checked);

                // Out-of-range values are clamped: DIFF 9 becomes 2, BGM_VOL 7 becomes 1.0,
                // INTRO_VOL -1 becomes 0.0.
                File.WriteAllText(cfg, "DIFF=9\nBGM_VOL=7\nINTRO_VOL=-1\n");
                T.Call(g, "LoadConfig");
                Assert.Equal(new object[] { 2, 1.0, 0.0 }, new[] { "selectedDiff", "bgmVolume", "savedIntroVolume" }.Select(n => T.Get(g, n)));
                // DIFF -4 becomes 0; the unparsable BGM_VOL leaves bgmVolume at 1.0.
                File.WriteAllText(cfg, "DIFF=-4\nBGM_VOL=abc\n");
                T.Call(g, "LoadConfig");
                Assert.Equal(new object[] { 0, 1.0 }, new[] { "selectedDiff", "bgmVolume" }.Select(n => T.Get(g, n)));
            }
            finally { g.Dispose(); }
        });
    }
}
