using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Game view, launch, ROM choice, two-window test, crash rules.</summary>
public class GameTests
{
    /// <summary>
    /// Private members, instance or static, are reached through reflection with these flags.
    /// </summary>
    const BindingFlags NP = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    const ulong Ie3 = 0x00040000000F7F00UL, Cs = 0x0004000000136D00UL;

    static void Click(object ctrl) { T.Call(ctrl, "OnClick", EventArgs.Empty); }
    static void Click(IE3V2Launcher f, string name) { Click(T.Get(f, name)); }
    static Control C(IE3V2Launcher f, string name) { return (Control)T.Get(f, name); }
    static string Txt(IE3V2Launcher f, string name) { return C(f, name).Text; }
    static string Tab(IE3V2Launcher f) { return T.Get(f, "currentTab").ToString(); }
    static int Running(IE3V2Launcher f) { return (int)T.Get(f, "runningGameCount"); }
    static string Joined(List<string> seen) { return string.Join("\n", seen); }

    /// <summary>Short emulator runs and a temporary ApplicationData for the body, restored after.</summary>
    static void Isolated(Action body)
    {
        // The previous values are kept, even when null, so that the finally restores them. Setting
        // null removes a variable that was unset before.
        string cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), emu = Environment.GetEnvironmentVariable("EMU_SECONDS");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", T.TempDir());
        Environment.SetEnvironmentVariable("EMU_SECONDS", "1");
        try { body(); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg); Environment.SetEnvironmentVariable("EMU_SECONDS", emu); }
    }

    /// <summary>Lays the emulator stand-ins and right ROMs into the game folders under baseDir.</summary>
    static void LayGames(IE3V2Launcher f)
    {
        string repo = T.Repo();
        string b = (string)T.Get(f, "baseDir");
        foreach (var g in new[] { new { Dir = "Inazuma Eleven 3", Exe = "boej_v2.exe", Tid = Ie3 }, new { Dir = "Chrono Stones", Exe = "cs_v2.exe", Tid = Cs } })
        {
            Directory.CreateDirectory(Path.Combine(b, g.Dir, "ROM"));
            // File.Copy throws when the target exists, so this runs only once per launcher base
            // directory.
            File.Copy(Path.Combine(repo, "stubs", "bin", g.Exe), Path.Combine(b, g.Dir, g.Exe));
            T.Ncsd(Path.Combine(b, g.Dir, "ROM"), g.Tid, true);
        }
    }

    /// <summary>A relay stand-in on 127.0.0.2 that answers heartbeats and records the ROOM lines.</summary>
    sealed class Relay : IDisposable
    {
        readonly TcpListener l = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
        public readonly List<string> Rooms = new List<string>();
        public int Port { get { return ((IPEndPoint)l.LocalEndpoint).Port; } }
        public Relay()
        {
            l.Start();
            new Thread(() =>
            {
                // Each client is served on the pool, so a ROOM connection held open does not block
                // the next accept. Stop makes AcceptTcpClient throw, and that ends the loop.
                try { while (true) { TcpClient c = l.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }
                catch { }
            }) { IsBackground = true }.Start();
        }
        void Serve(TcpClient c)
        {
            using (c)
            using (var r = new StreamReader(c.GetStream()))
            {
                string line = r.ReadLine() ?? "";
                if (line.StartsWith("HEARTBEAT")) c.GetStream().Write(new byte[] { 79, 75, 32, 49, 32, 48, 10 }, 0, 7); // "OK 1 0"
                // Rooms is filled from pool threads and read by the tests, so every access locks
                // it. Reading to the end holds the connection until the emulator closes it.
                if (line.StartsWith("ROOM")) { lock (Rooms) Rooms.Add(line); while (r.ReadLine() != null) { } }
            }
        }
        public void Dispose() { l.Stop(); }
    }

    [Fact]
    public void GameViewControlsDriveTheRoomCodeAndSettings()
    {
        T.WithLauncher(f =>
        {
            T.Call(f, "OpenIE3View");
            Control txt = C(f, "txtRoomCode"), btnNew = C(f, "btnNewCode"), btnCopy = C(f, "btnCopyCode"), status = C(f, "lblStatus");
            Assert.Equal("Sauvegarde active (IE3) : Sauvegarde Principale", status.Text);

            Click(f, "tabJoin");
            Assert.Equal("Join", Tab(f));
            Assert.Equal("EFFACER", btnNew.Text);
            Assert.Equal("COLLER", btnCopy.Text);
            // Only letters, digits and dashes are kept, upper-cased: "ab c-12!" becomes "ABC-12".
            txt.Text = "ab c-12!";
            Assert.Equal("ABC-12", txt.Text);
            Assert.Equal("ABC-12", T.Get(f, "joinRoomCode"));
            Assert.Contains("[ ABC-12 ]", Txt(f, "btnKickOff"));
            Click(btnNew);
            Assert.Equal("", txt.Text);
            // "?!" keeps no character under that filter, so the paste is refused.
            Clipboard.SetText("?!");
            Click(btnCopy);
            Assert.Equal("Aucun code de salle dans le presse-papiers.", status.Text);

            Click(f, "tabHost");
            Assert.Equal("NOUVEAU", btnNew.Text);
            Assert.Equal("COPIER", btnCopy.Text);
            string first = txt.Text;
            Click(btnNew);
            Assert.NotEqual(first, txt.Text);
            Assert.Equal(txt.Text, T.Get(f, "hostRoomCode"));
            string code = txt.Text;
            Click(btnCopy);
            Assert.Equal("COPIÉ", btnCopy.Text);
            Assert.Equal(code, Clipboard.GetText());
            // On the Join tab the copy button pastes. This brings the host code copied above into
            // the join field.
            Click(f, "tabJoin");
            Click(btnCopy);
            Assert.Equal(code, txt.Text);
            Assert.Equal(code, T.Get(f, "joinRoomCode"));

            Click(f, "tabSolo");
            Assert.True(C(f, "lblSoloBanner").Visible);
            Assert.False(C(f, "roomCodeFrame").Visible);
            Assert.Equal("JOUER EN SOLO", Txt(f, "btnKickOff"));

            C(f, "txtNick").Text = "Mark";
            var diff = (VrSlantButton[])T.Get(f, "diffButtons");
            Click(diff[2]);
            Assert.Equal(2, T.Get(f, "selectedDiff"));
            Assert.Equal(2, ((VrDiffDetailsPanel)T.Get(f, "diffDetailsBox")).Difficulty);
            bool voices = (bool)T.Get(f, "voicesEnabled");
            Click(f, "btnVoiceToggle");
            Assert.Equal(!voices, T.Get(f, "voicesEnabled"));
            Click(f, "chkAutoBackup");
            // VOICES is expected to be the opposite of the value read before the toggle.
            string cfg = File.ReadAllText((string)T.Get(f, "configPath"));
            foreach (string kv in new[] { "NICK=Mark", "DIFF=2", "VOICES=" + (voices ? "0" : "1"), "BACKUP=0" })
                Assert.Contains(kv, cfg);

            Click(C(f, "heroPanel").Controls.Cast<Control>().First(c => c.Text == "RETOUR"));
            Assert.True(C(f, "hubPanel").Visible);
            Assert.False(C(f, "ie3Panel").Visible);
        });
    }

    [Fact]
    public void KickOffLaunchesHostJoinAndSoloWithTheirEnvironment()
    {
        Assert.False(DwmNative.CanLoadDll("absent_runtime.dll"));
        // The relay outlives every launch in the body. Its port is passed on as the launcher's
        // relay endpoint.
        using (var relay = new Relay())
        Isolated(() => T.WithLauncher(f =>
        {
            LayGames(f);
            string b = (string)T.Get(f, "baseDir"), ie3Dir = Path.Combine(b, "Inazuma Eleven 3"), csDir = Path.Combine(b, "Chrono Stones");
            // An active IE3 save with a save file: it is backed up, used as --data and gets the play time.
            string p1 = Path.Combine(ie3Dir, "saves", "p1"), saveDir = Path.Combine(p1, "user", "savedata", "00040000000F7F00");
            Directory.CreateDirectory(saveDir);
            File.WriteAllText(Path.Combine(saveDir, "old.bin"), "x");
            T.Set(f, "activeSaveId", "p1");
            var seen = new List<string>();
            using (T.AutoAnswer(seen))
            {
                T.Call(f, "OpenIE3View");
                Click(f, "tabHost");
                C(f, "txtNick").Text = "Mark";
                string code = Txt(f, "txtRoomCode");
                Click(f, "btnKickOff");
                // The game counts as running right after the click. The second click arrives while
                // it still runs and is refused.
                Assert.Equal(1, Running(f));
                Assert.StartsWith("Salle créée : " + code, Txt(f, "lblStatus"));
                Click(f, "btnKickOff");
                Assert.Contains("Un jeu est déjà en cours", Joined(seen));
                Assert.True(T.Pump(20000, () => Running(f) == 0), "the game never ended");
                string log = File.ReadAllText(Path.Combine(ie3Dir, "derniere_session.log"));
                foreach (string s in new[] { "Jeu  : Inazuma Eleven 3 (host)", "[emu] arg 2: " + p1, "IE3_COOP_MODE=host",
                    "IE3_COOP_ROOM=" + code, "IE3_COOP_NICK=Mark", "IE3_COOP_RELAY=127.0.0.2:" + relay.Port, "IE3_CHAT_GAME=IE3", "Jeu termine avec le code 0" })
                    Assert.Contains(s, log);
                Assert.Contains("ROOM " + code + " host", relay.Rooms);
                Assert.True((long)T.Call(f, "ReadProfilePlaySeconds", Path.Combine(p1, "meta.txt")) >= 1);
                Assert.Single(Directory.GetDirectories(Path.Combine(ie3Dir, "backups"), "p1_backup_*"));

                // Join without a code is refused before anything starts.
                seen.Clear();
                Click(f, "tabJoin");
                C(f, "txtRoomCode").Text = "";
                Click(f, "btnKickOff");
                Assert.Contains("Entre le code de salle", Joined(seen));
                Assert.Equal(0, Running(f));

                T.Call(f, "OpenChronoStonesView");
                // "room42" reaches the game upper-cased, as ROOM42.
                C(f, "txtRoomCode").Text = "room42";
                Click(f, "btnKickOff");
                Assert.True(T.Pump(20000, () => Running(f) == 0), "the join never ended");
                log = File.ReadAllText(Path.Combine(csDir, "derniere_session.log"));
                foreach (string s in new[] { "Chrono Stones (join)", "IE3_COOP_MODE=join", "IE3_COOP_ROOM=ROOM42", "IE3_GUEST_SAVE_SANDBOX=1", "IE3_CHAT_GAME=CS" })
                    Assert.Contains(s, log);
                Assert.Contains("ROOM ROOM42 join", relay.Rooms);
                Assert.Equal("Partie terminée.", Txt(f, "lblStatus"));

                Click(f, "tabSolo");
                Click(f, "btnKickOff");
                Assert.True(T.Pump(20000, () => Running(f) == 0), "the solo game never ended");
                log = File.ReadAllText(Path.Combine(csDir, "derniere_session.log"));
                Assert.Contains("Chrono Stones (solo)", log);
                Assert.Contains("IE3_COOP_MODE=solo", log);
                // With no active Chrono Stones save, solo uses cs_data as its data folder.
                Assert.Contains("[emu] arg 2: " + Path.Combine(csDir, "cs_data"), log);
                Assert.DoesNotContain("IE3_COOP_ROOM", log);
                Assert.True((long)T.Call(f, "ReadProfilePlaySeconds", Path.Combine(csDir, "saves", "_default_meta.txt")) >= 1);
                Assert.Equal("Sauvegarde active (Chrono Stones) : Sauvegarde Principale", Txt(f, "lblStatus"));
                // Since the Clear, the only dialog was the refusal of the empty code. The join and
                // the solo run showed none.
                Assert.Single(seen);

                // An executable that vanishes while its game runs (antivirus quarantine) is explained at exit.
                Click(f, "btnKickOff");
                File.Delete(Path.Combine(csDir, "cs_v2.exe"));
                Assert.True(T.Pump(20000, () => Running(f) == 0 && seen.Count == 2), "the vanished executable was not explained");
                Assert.Contains("cs_v2.exe a disparu pendant la partie", seen[1]);
                // File.Delete does not throw on a missing file, so this cleanup holds whether or
                // not a notice was written.
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "antivirus_notice.txt"));
            }
        }, relay.Port));
    }

    /// <summary>Answers the file dialog with the file that pick gives; records and closes other dialogs.</summary>
    static System.Windows.Forms.Timer PickFile(List<string> seen, Func<string> pick)
    {
        // Mono's file dialog opens on the desktop when it has no last folder, and blocks on a message if it is absent.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // A WinForms timer ticks on the UI thread, so it still runs while a modal dialog pumps
        // messages.
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += delegate
        {
            // ToList snapshots OpenForms, because closing a dialog changes that collection during
            // the loop.
            foreach (Form d in Application.OpenForms.Cast<Form>().ToList().Where(x => x.Modal && x.Visible))
            {
                // A modal form holding a CommonDialog field is treated as the file dialog's
                // window.
                FieldInfo owner = d.GetType().GetFields(NP).FirstOrDefault(fi => typeof(CommonDialog).IsAssignableFrom(fi.FieldType));
                if (owner != null)
                {
                    // The file name box and Open button are private fields of FileDialog (Mono).
                    object fd = owner.GetValue(d);
                    Func<string, Control> field = n => (Control)typeof(FileDialog).GetField(n, NP).GetValue(fd);
                    field("fileNameComboBox").Text = pick();
                    Click(field("openSaveButton"));
                    continue;
                }
                var texts = new List<string>();
                Action<Control> walk = null;
                // All nested control texts are joined with " | ", so the asserts can match any
                // label or button of the dialog.
                walk = c => { foreach (Control k in c.Controls) { texts.Add(k.Text); walk(k); } };
                walk(d);
                seen.Add(string.Join(" | ", texts));
                d.Close();
            }
        };
        t.Start();
        return t;
    }

    [Fact]
    public void MissingRomButtonRefusesAWrongRomAndKeepsARightOne()
    {
        Isolated(() => T.WithLauncher(f =>
        {
            string roms = T.TempDir(), file = null;
            string ie3 = T.Ncsd(roms, Ie3, true, "ie3.3ds"), cs = T.Ncsd(roms, Cs, true, "cs.3ds");
            var seen = new List<string>();
            Control btn = C(f, "btnMissingRom");
            // Disposing the timer stops it, so no later test has its dialogs answered.
            using (PickFile(seen, () => file))
            {
                T.Call(f, "OpenIE3View");
                Assert.True(btn.Visible);
                file = cs;
                Click(btn);
                Assert.Contains("ROM refusée", seen.Single());
                Assert.Contains("Chrono Stones, pas Inazuma Eleven 3", seen.Single());
                Assert.True(string.IsNullOrEmpty((string)T.Get(f, "customIe3RomPath")));
                file = ie3;
                Click(btn);
                Assert.Equal(ie3, T.Get(f, "customIe3RomPath"));
                Assert.Contains("ROM_IE3=" + ie3, File.ReadAllText((string)T.Get(f, "configPath")));
                Assert.False(btn.Visible);
                Assert.Equal("ROM IE3 prête : ie3.3ds", Txt(f, "lblStatus"));

                T.Call(f, "OpenChronoStonesView");
                Assert.True(btn.Visible);
                file = ie3;
                Click(btn);
                // The IE3 ROM offered to Chrono Stones adds one dialog, the title id refusal. The
                // right ROM below adds none.
                Assert.Equal(2, seen.Count);
                Assert.Contains("Mauvais Title ID", seen[1]);
                // The Chrono Stones ROM path goes to cs_data/rom_path.txt, while the IE3 one goes
                // to the config as ROM_IE3.
                string saved = Path.Combine((string)T.Call(f, "GetCsDir"), "cs_data", "rom_path.txt");
                file = cs;
                Click(btn);
                Assert.Equal(cs, File.ReadAllText(saved));
                Assert.False(btn.Visible);
                Assert.Equal(2, seen.Count);
            }
        }));
    }

    [Fact]
    public void LocalDualTestStartsHostAndGuestInOneRoom()
    {
        using (var relay = new Relay())
        Isolated(() => T.WithLauncher(f =>
        {
            LayGames(f);
            T.Call(f, "OpenIE3View");
            Click(f, "tabHost");
            string code = Txt(f, "txtRoomCode");
            Click(C(f, "cardConn").Controls.Cast<Control>().First(c => c.Text == "TEST 2 FENÊTRES"));
            Assert.True(T.Pump(15000, () => { lock (relay.Rooms) return relay.Rooms.Count == 2; }), "both windows should join the room");
            // The two windows connect in either order. Sorting puts "host" before "join".
            Assert.Equal(new[] { "ROOM " + code + " host", "ROOM " + code + " join" }, relay.Rooms.OrderBy(r => r).ToArray());
            Assert.Equal("Test 2 fenêtres actif (Salle " + code + ")", Txt(f, "lblStatus"));
            string ie3Dir = Path.Combine((string)T.Get(f, "baseDir"), "Inazuma Eleven 3");
            // Each window gets its own data folder, data_j1 or data_j2, so the two saves do not
            // collide.
            foreach (string d in new[] { "data_j1", "data_j2" })
                Assert.True(File.Exists(Path.Combine(ie3Dir, d, "user", "savedata", "00040000000F7F00", "save.bin")), d);
        }, relay.Port));
    }

    [Fact]
    public void CrashExitsAreExplainedWithTheLogTailAndOthersAreNot()
    {
        Type crash = typeof(IE3V2Launcher).GetNestedType("CrashWatch", BindingFlags.NonPublic);
        string log = Path.Combine(T.TempDir(), "derniere_session.log");
        // The log has 8 lines: L01 to L07, then L08 followed by 120 x. The asserts expect L03 but
        // not L02, which is the last 6 lines, and the long line cut to fewer than 100 x.
        File.WriteAllLines(log, Enumerable.Range(1, 7).Select(i => "L0" + i).Concat(new[] { "L08" + new string('x', 120) }));
        T.Ui(() =>
        {
            var seen = new List<string>();
            using (T.AutoAnswer(seen))
            {
                // The unchecked cast turns 0xC0000135 into the negative int that a process exit
                // code carries.
                Assert.True((bool)T.Call(crash, "ExplainExit", unchecked((int)0xC0000135), "Inazuma Eleven 3", log, false, false));
                foreach (string s in new[] { "0xC0000135", "Visual C++", "L03", "L08xxx" }) Assert.Contains(s, seen[0]);
                foreach (string s in new[] { "L02", new string('x', 100) }) Assert.DoesNotContain(s, seen[0]);
                // The log path does not exist, so the explanation has no log tail.
                Assert.True((bool)T.Call(crash, "ExplainExit", 0, "Chrono Stones", log + ".none", true, true));
                Assert.Contains("cs_v2.exe a disparu", seen[1]);
                Assert.DoesNotContain("Dernières lignes", seen[1]);
                // Exit codes 0 and 1 with both flags false give no dialog and return false.
                Assert.False((bool)T.Call(crash, "ExplainExit", 0, "Inazuma Eleven 3", log, false, false));
                Assert.False((bool)T.Call(crash, "ExplainExit", 1, "Inazuma Eleven 3", log, false, false));
                Assert.Equal(2, seen.Count);
            }
        });
    }

    [Fact]
    public void SessionLogAppendsLinesUntilItsCap()
    {
        string log = Path.Combine(T.TempDir(), "derniere_session.log");
        // The arguments go in an array so the updated byte count comes back in a[3]. Null data
        // writes nothing and creates no file.
        object[] a = { log, null, new object(), 0L };
        T.Call(typeof(IE3V2Launcher), "AppendLaunchLogData", a);
        Assert.False(File.Exists(log));
        a[1] = "[emu] é";
        T.Call(typeof(IE3V2Launcher), "AppendLaunchLogData", a);
        T.Call(typeof(IE3V2Launcher), "AppendLaunchLogData", a);
        // Lines end in CRLF. "[emu] é" is 8 UTF-8 bytes because é takes 2, so with CRLF each line
        // is 10 bytes and two lines make 20.
        Assert.Equal("[emu] é\r\n[emu] é\r\n", File.ReadAllText(log));
        Assert.Equal(20L, a[3]);
        long cap = (long)typeof(IE3V2Launcher).GetField("LAUNCH_LOG_MAX_BYTES", NP).GetValue(null);
        // Once the count reaches the cap, a line is dropped and the count stays unchanged.
        a[3] = cap;
        a[1] = "over";
        T.Call(typeof(IE3V2Launcher), "AppendLaunchLogData", a);
        Assert.DoesNotContain("over", File.ReadAllText(log));
        Assert.Equal(cap, a[3]);
    }
}
