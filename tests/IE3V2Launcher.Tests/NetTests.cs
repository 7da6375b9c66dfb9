using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Update through the relay stand-in, Discord presence, and their rules.</summary>
public class NetTests
{
    /// <summary>
    /// Starts the relay stub serving the given folder and returns once a TCP connection to it
    /// succeeds, failing the test after five seconds.
    /// </summary>
    static Process Relay(string served, int port)
    {
        Process p = T.Stub("relay.py", "127.0.0.2 " + port + " \"" + served + "\"");
        // Each probe connection is closed at once; an exception only means the stub is not
        // listening yet.
        Assert.True(SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.2", port).Close(); return true; } catch { return false; } }, 5000));
        return p;
    }

    /// <summary>A zip holding contenu.txt with the given text.</summary>
    static void Zip(string zip, string text)
    {
        string src = T.TempDir();
        File.WriteAllText(Path.Combine(src, "contenu.txt"), text);
        // CreateFromDirectory throws if the zip already exists, so an older pack is removed before
        // it is rebuilt with new text.
        if (File.Exists(zip)) File.Delete(zip);
        ZipFile.CreateFromDirectory(src, zip);
    }

    /// <summary>
    /// Joins a control's text with its children's, depth first and separated by " | ", so a
    /// dialog's message is found whichever label holds it.
    /// </summary>
    static string Texts(Control c) { return c.Controls.Cast<Control>().Aggregate(c.Text, (s, k) => s + " | " + Texts(k)); }

    /// <summary>Like T.AutoAnswer (closes each modal dialog), but leaves the update progress dialog alone.</summary>
    static System.Windows.Forms.Timer CloseDialogs(List<string> seen)
    {
        // A Windows Forms timer ticks on the message loop, so it keeps firing while a modal dialog
        // runs its own loop.
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += delegate
        {
            // Copied to a list first because closing a form changes Application.OpenForms during
            // the loop.
            foreach (Form d in Application.OpenForms.Cast<Form>().ToList())
                if (d.Modal && d.Visible && d.Text != "Mise à jour en cours...") { seen.Add(Texts(d)); d.Close(); }
        };
        t.Start();
        return t;
    }

    [Fact]
    public void UpdateIsFoundThenItsPacksAreSwappedInAndABadPackChangesNothing()
    {
        string served = T.TempDir(), packs = Path.Combine(served, "launcher");
        Directory.CreateDirectory(packs);
        int port = T.FreePort();
        Process relay = Relay(served, port);
        try
        {
            T.WithLauncher(f =>
            {
                // The check at start finds nothing: no update_info.txt yet.
                Assert.True(T.Pump(5000, () => !T.Get<bool>(f, "isCheckingUpdates")));
                Assert.False(T.Get<bool>(f, "updateAvailable"));

                // The all-'a' and all-'b' hashes differ from any local file, so both packs are
                // needed; no BGM line means no music update.
                File.WriteAllText(Path.Combine(served, "update_info.txt"), "VERSION=9.9.9\nNOTES=Nouveaux maillots\nBOEJ_SHA=" + new string('a', 64) + "\nCS_SHA=" + new string('b', 64) + "\n");
                Zip(Path.Combine(packs, "boej_v2_data.zip"), "v2");
                Zip(Path.Combine(packs, "cs_v2_data.zip"), "v2");
                string launcher = Path.Combine((string)T.Get(f, "baseDir"), "launcher");
                foreach (string n in new[] { "boej_v2_data", "cs_v2_data" })
                {
                    Directory.CreateDirectory(Path.Combine(launcher, n));
                    // An old file in each target proves the install replaces the folder instead of
                    // merging into it.
                    File.WriteAllText(Path.Combine(launcher, n, "ancien.txt"), "v1");
                }
                T.Call(f, "CheckUpdatesAsync", false);
                Assert.True(T.Pump(5000, () => T.Get<bool>(f, "updateAvailable")));
                Assert.True(T.Get<bool>(f, "needBoejUpdate") && T.Get<bool>(f, "needCsUpdate") && !T.Get<bool>(f, "needBgmUpdate"));
                Assert.Contains("v9.9.9", T.Get<Label>(f, "lblStatus").Text);

                var seen = new List<string>();
                // The using disposes the timer once the download call returns, so later dialogs
                // are not closed.
                using (CloseDialogs(seen)) T.Call(f, "StartUpdateDownload");
                Assert.Contains(seen, s => s.Contains("Mise à jour v9.9.9 installée avec succès"));
                Func<string, string> read = n => File.ReadAllText(Path.Combine(launcher, n, "contenu.txt"));
                Assert.Equal("v2", read("boej_v2_data"));
                Assert.Equal("v2", read("cs_v2_data"));
                Assert.False(File.Exists(Path.Combine(launcher, "boej_v2_data", "ancien.txt")));
                // Only the two pack folders remain: no staging or backup folder is left beside
                // them.
                Assert.Equal(new[] { "boej_v2_data", "cs_v2_data" }, Directory.GetDirectories(launcher).Select(Path.GetFileName).OrderBy(n => n));
                Assert.False(Directory.Exists(Path.Combine((string)T.Get(f, "baseDir"), "Mise_a_jour_temp")));
                Assert.False(T.Get<bool>(f, "updateAvailable"));

                // A good pack then a corrupt one: neither folder changes and the failure is shown.
                Zip(Path.Combine(packs, "boej_v2_data.zip"), "v3");
                File.WriteAllText(Path.Combine(packs, "cs_v2_data.zip"), "pas une archive");
                // The flags are set by hand because the previous install cleared them and no new
                // check runs.
                T.Set(f, "needBoejUpdate", true);
                T.Set(f, "needCsUpdate", true);
                seen.Clear();
                using (CloseDialogs(seen)) T.Call(f, "StartUpdateDownload");
                Assert.Contains(seen, s => s.Contains("Échec de la mise à jour") && s.Contains("cs_v2_data"));
                Assert.Equal("v2", read("boej_v2_data"));
                Assert.Equal("v2", read("cs_v2_data"));
                Assert.Equal(new[] { "boej_v2_data", "cs_v2_data" }, Directory.GetDirectories(launcher).Select(Path.GetFileName).OrderBy(n => n));
            }, port);
        }
        finally { T.Stop(relay); }
    }

    [Fact]
    public void UpdateInfoOffersAnUpdateOnlyForANewerVersionWithOtherFiles()
    {
        string served = T.TempDir(), info = Path.Combine(served, "update_info.txt");
        int port = T.FreePort();
        Process relay = Relay(served, port);
        try
        {
            T.WithLauncher(f =>
            {
                // A local boej_v2.exe with a known hash lets a remote hash match it exactly.
                string b = (string)T.Get(f, "baseDir"), exe = Path.Combine(b, "Inazuma Eleven 3", "boej_v2.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.WriteAllText(exe, "emulateur");
                string sha;
                using (var h = System.Security.Cryptography.SHA256.Create())
                    sha = string.Concat(h.ComputeHash(File.ReadAllBytes(exe)).Select(x => x.ToString("X2")));
                Assert.True(T.Pump(5000, () => !T.Get<bool>(f, "isCheckingUpdates")));
                var seen = new List<string>();
                using (T.AutoAnswer(seen))
                {
                    // The header button asks the relay and answers with a dialog (a confirm is declined).
                    Func<string, string> ask = text =>
                    {
                        // null deletes update_info.txt, as when no update is published.
                        if (text == null) File.Delete(info); else File.WriteAllText(info, text);
                        // The count before the click marks where this click's dialog will land in
                        // seen.
                        int n = seen.Count;
                        T.Call(f, "OnUpdateButtonClick");
                        Assert.True(T.Pump(5000, () => seen.Count > n));
                        return seen[n];
                    };
                    Assert.Contains("Aucune mise à jour publiée", ask(null));
                    // An older remote version offers nothing, even for other files.
                    Assert.Contains("déjà à jour", ask("version = 3.1.9\nboej_sha=" + new string('a', 64)));
                    // The same file (hash in capitals), with a malformed line, offers nothing.
                    Assert.Contains("déjà à jour", ask("=oops\nVERSION=3.2.1\nBOEJ_SHA=" + sha));
                    // The notes keep everything after the first '=', so "Un=deux" survives; the
                    // differing hash names the IE3 file.
                    string c = ask("VERSION=3.3\nNOTES=Un=deux\nBOEJ_SHA=" + new string('a', 64));
                    Assert.Contains("Nouveautés : Un=deux", c);
                    Assert.Contains("IE3 (boej_v2.exe)", c);
                    Assert.True(T.Get<bool>(f, "updateAvailable"));
                    // The confirm was declined, so no download folder was created.
                    Assert.False(Directory.Exists(Path.Combine(b, "Mise_a_jour_temp")));
                }
            }, port);
        }
        finally { T.Stop(relay); }
    }

    [Fact]
    public void PacksArePreparedApartThenSwappedAndRolledBack()
    {
        string b = T.TempDir(), tmp = T.TempDir();
        // Targets relative to the base folder, paired by index with the zip lists below; the
        // second one does not exist yet.
        var rel = new List<string> { "launcher\\boej_v2_data", @"fonts\Fonts\Reglages_FILE" };
        string boej = Path.Combine(b, "launcher", "boej_v2_data"), reg = Path.Combine(b, "fonts", "Fonts", "Reglages_FILE");
        Directory.CreateDirectory(boej);
        File.WriteAllText(Path.Combine(boej, "contenu.txt"), "v1");
        string good = Path.Combine(tmp, "a.zip"), good2 = Path.Combine(tmp, "b.zip"), bad = Path.Combine(tmp, "c.zip");
        Zip(good, "v2");
        Zip(good2, "r2");
        File.WriteAllText(bad, "pas une archive");
        // Lists every entry under the base folder as a sorted path with forward slashes, so whole
        // trees can be compared.
        Func<string[]> tree = () => Directory.GetFileSystemEntries(b, "*", SearchOption.AllDirectories).Select(p => p.Substring(b.Length).Replace('\\', '/')).OrderBy(p => p).ToArray();
        // Clean means no path containing maj_new or _old is left anywhere under the base folder.
        Func<bool> clean = () => !tree().Any(p => p.Contains("maj_new") || p.Contains("_old"));

        // Applying before anything was prepared is refused.
        Assert.Contains("non préparée", LauncherData.ApplyPreparedPack(rel, b, "MAJ_V2", false, null));
        // With the corrupt zip second, preparation fails naming its target, and the checks below
        // show nothing staged, the old content kept and no new folder.
        Assert.Contains(@"Reglages_FILE", LauncherData.PrepareApplyPacks(rel, new List<string> { good, bad }, b, tmp, false, null));
        Assert.True(clean());
        Assert.Equal("v1", File.ReadAllText(Path.Combine(boej, "contenu.txt")));
        Assert.False(Directory.Exists(reg));

        // Prepared packs leave the install alone until applied; a missing target is created.
        Assert.Null(LauncherData.PrepareApplyPacks(rel, new List<string> { good, good2 }, b, tmp, false, null));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(boej, "contenu.txt")));
        Assert.False(Directory.Exists(reg));
        // A null result means success; only now do both targets change.
        Assert.Null(LauncherData.ApplyPreparedPack(rel, b, "MAJ_V2", false, null));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(boej, "contenu.txt")));
        Assert.Equal("r2", File.ReadAllText(Path.Combine(reg, "contenu.txt")));
        Assert.True(clean());

        // The second swap fails (a file stands in its way): the first folder gets its old content back.
        Zip(good, "v3");
        Assert.Null(LauncherData.PrepareApplyPacks(rel, new List<string> { good, good2 }, b, tmp, false, null));
        Directory.Delete(reg, true);
        File.WriteAllText(reg, "bloque");
        Assert.Contains("Impossible de remplacer", LauncherData.ApplyPreparedPack(rel, b, "MAJ_V2", false, null));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(boej, "contenu.txt")));
        // The exact tree shows the rollback: boej_v2_data back at v2, the blocking file in place
        // and nothing staged or backed up left over.
        Assert.Equal(new[] { "/fonts", "/fonts/Fonts", "/fonts/Fonts/Reglages_FILE", "/launcher", "/launcher/boej_v2_data", "/launcher/boej_v2_data/contenu.txt" }, tree());
    }

    [Fact]
    public void DiscordPresenceFollowsTheViewsAndStopsWhenTurnedOff()
    {
        string run = T.TempDir(), log = Path.Combine(run, "presences.log");
        string oldXdg = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // Discord's IPC on Unix looks for its socket under XDG_RUNTIME_DIR, so pointing it at the
        // temp folder makes the launcher reach the stub; the old value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", run);
        Process discord = T.Stub("discord_ipc.py", "\"" + log + "\"", null, run);
        try
        {
            // Waits for the stub's socket to appear before the launcher starts.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(run, "discord-ipc-0")), 5000));
            Func<string[]> lines = () => File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            T.WithLauncher(f =>
            {
                // The config passed below sets DISCORD_RPC=1, so presence is sent from start-up; 8
                // s leaves time to connect.
                Assert.True(T.Pump(8000, () => lines().Any(l => l.Contains("Dans le launcher"))));
                T.Call(f, "OpenIE3View");
                Assert.True(T.Pump(5000, () => lines().Any(l => l.Contains("Inazuma Eleven 3 — Menu"))));
                T.Set(f, "discordRpcEnabled", false);
                T.Call(f, "ApplyDiscordRpcSetting");
                // Turning presence off clears the activity, which the stub logs as a last line of
                // "null".
                Assert.True(T.Pump(5000, () => lines().LastOrDefault() == "null"));
                int n = lines().Length;
                T.Call(f, "OpenChronoStonesView");
                // A fixed 800 ms pump, then no new line may have been logged for the view change.
                T.Pump(800);
                Assert.Equal(n, lines().Length);
            }, 0, "DISCORD_RPC=1\n");
        }
        finally
        {
            T.Stop(discord);
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", oldXdg);
        }
    }
}
