/*
 * Drives the launcher form through its hub: starting against a stub relay, the startup intro, the
 * music button, the game tiles and the window buttons. Each test runs inside T.WithLauncher and
 * reaches private fields and handlers by name through T.Get, T.Set and T.Call. T.Pump lets the UI
 * loop run until a condition holds, while Wait only sleeps, for conditions set by other processes.
 * Clips are faked with minimal MP4 files written by Mp4, and other players are short TCP clients
 * opened by Send. Saved settings are checked by reading the launcher's config file back as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Start and relay pill, startup intro, hub music, game tiles, window.</summary>
public class HubTests
{
    /// <summary>
    /// These read the launcher's private state by field name; Cfg rereads the config file on every
    /// call so it sees the latest save.
    /// </summary>
    static string Dir(IE3V2Launcher f) { return T.Get<string>(f, "baseDir"); }
    static string Cfg(IE3V2Launcher f) { return File.ReadAllText(T.Get<string>(f, "configPath")); }
    static bool Playing(IE3V2Launcher f) { return T.Get<bool>(f, "isPlayingIntro"); }
    static Panel P(IE3V2Launcher f, string name) { return (Panel)T.Get(f, name); }

    /// <summary>An MP4 holding only ftyp and moov/mvhd (v0, timescale 1000): enough for its duration.</summary>
    static void Mp4(string path, int ms)
    {
        // 136 bytes: a 20-byte ftyp box followed by a 116-byte moov box that wraps a 108-byte
        // version-0 mvhd box.
        byte[] b = new byte[20 + 8 + 108];
        Box(b, 0, 20, "ftyp");
        // The major brand sits right after ftyp's 8-byte header; the minor version and the one
        // compatible brand stay zero.
        System.Text.Encoding.ASCII.GetBytes("isom").CopyTo(b, 8);
        Box(b, 20, 116, "moov");
        Box(b, 28, 108, "mvhd");
        // The mvhd payload starts at 36 (28 plus its 8-byte header); after 4 bytes of version and
        // flags and two 4-byte times, the timescale lands at 48 and the duration at 52, so ms =
        // 1200 gives a 1.2 s clip.
        Be(b, 36 + 12, 1000);
        Be(b, 36 + 16, ms);
        // The assets folder is created on demand, since the clip goes into a fresh base directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, b);
    }

    /// <summary>
    /// Writes a box header: a big-endian size that counts the header itself, then the four-letter
    /// type.
    /// </summary>
    static void Box(byte[] b, int at, int size, string type)
    {
        Be(b, at, size);
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(b, at + 4);
    }

    /// <summary>
    /// Big-endian 32-bit write, most significant byte first: 1000 becomes 00 00 03 E8.
    /// </summary>
    static void Be(byte[] b, int at, int v) { for (int i = 0; i < 4; i++) b[at + i] = (byte)(v >> (24 - 8 * i)); }

    static bool Wait(Func<bool> until)
    {
        // Polls up to 100 times at 50 ms, about five seconds, without pumping UI messages; the
        // last call gives the answer even when the final sleep made the condition true.
        for (int i = 0; i < 100 && !until(); i++) Thread.Sleep(50);
        return until();
    }

    static TcpClient Send(int port, string line)
    {
        var c = new TcpClient("127.0.0.2", port);
        var s = c.GetStream();
        byte[] req = System.Text.Encoding.ASCII.GetBytes(line + "\n");
        s.Write(req, 0, req.Length);
        // Waiting for one reply line means the relay has handled the command before the test goes
        // on; the client is returned still open for the caller to close.
        new StreamReader(s).ReadLine();
        return c;
    }

    [Fact]
    public void StartShowsTheTilesAndTheRelayCountsThenSaysBye()
    {
        int port = T.FreePort();
        var log = new List<string>();
        // Counts relay output lines ending with the given text, under the same lock as the output
        // callback, since lines arrive on another thread.
        Func<string, int> heard = w => { lock (log) return log.Count(l => l.EndsWith(w)); };
        // The stub relay gets the host, the port and an empty temp folder; each line it prints is
        // added to log.
        var relay = T.Stub("relay.py", "127.0.0.2 " + port + " \"" + T.TempDir() + "\"", l => { lock (log) log.Add(l); });
        var clients = new List<TcpClient>();
        string sid = null;
        try
        {
            // The first logged line shows the relay is up before any client connects.
            Assert.True(Wait(() => { lock (log) return log.Count > 0; }));
            // Another player, and a coop match: two players in one room.
            clients.Add(Send(port, "HEARTBEAT OTHERPLAYER"));
            clients.Add(Send(port, "ROOM HUBT1"));
            clients.Add(Send(port, "ROOM HUBT1"));
            T.WithLauncher(f =>
            {
                var tiles = (VrGameTile[])T.Get(f, "gameTiles");
                Assert.Equal(6, tiles.Length);
                // Only tiles 2 and 4 are playable; the other four stay dimmed.
                Assert.Equal(new[] { 2, 4 }, Enumerable.Range(0, 6).Where(i => tiles[i].Available).ToArray());
                Assert.True(P(f, "hubPanel").Visible);
                sid = T.Get<string>(f, "launcherSessionId");
                // A non-negative latency means the start-up ping reached the relay, so the counts
                // below are already filled in.
                Assert.True(T.Pump(5000, () => T.Get<int>(f, "lastRelayPingMs") >= 0));
                // Two players online and one coop room, the room counting because HUBT1 was joined
                // twice.
                Assert.Equal(2, T.Get<int>(f, "onlinePlayersCount"));
                Assert.Equal(1, T.Get<int>(f, "activeCoopCount"));
                // The heartbeat pings again, silently: the latency stays shown meanwhile.
                T.Call(T.Get(f, "heartbeatTimer"), "OnTick", EventArgs.Empty);
                Assert.True(T.Get<int>(f, "lastRelayPingMs") >= 0);
                // Two heartbeats carry this session id: the one at start and the tick forced
                // above.
                Assert.True(T.Pump(3000, () => heard("HEARTBEAT " + sid) == 2));
            }, port);
            // Closing the launcher at the end of WithLauncher sends exactly one BYE for the
            // session.
            Assert.True(Wait(() => heard("BYE " + sid) == 1));
        }
        finally
        {
            // Clients are closed only after the launcher has gone, so the player and room counts
            // held for the whole check.
            foreach (var c in clients) c.Close();
            T.Stop(relay);
        }
    }

    [Fact]
    public void WithoutRelayThePingEndsOffline()
    {
        // Nothing listens on the configured port: "HORS LIGNE", no player count.
        T.WithLauncher(f =>
        {
            // With no relay the ping settles on a value below -1, and the player count stays at
            // -1.
            Assert.True(T.Pump(4000, () => T.Get<int>(f, "lastRelayPingMs") < -1));
            Assert.Equal(-1, T.Get<int>(f, "onlinePlayersCount"));
        });
    }

    [Fact]
    public void StartupIntroPlaysBehindTheCurtainThenRevealsTheHubOrIsSkipped()
    {
        T.WithLauncher(f =>
        {
            string mp4 = Path.Combine(Dir(f), "assets", "PritaTo_Intro_Complete.mp4");
            Mp4(mp4, 1200);
            // The clip is written first because playback is started from the file in assets.
            T.Call(f, "BeginStartupIntroPlayback");
            var curtain = (Form)T.Get(f, "fadeCurtain");
            Assert.True(Playing(f));
            Assert.NotNull(T.Get(f, "mfPlayer"));
            Assert.False(P(f, "hubPanel").Visible);
            Assert.True(curtain.Visible);
            // A mouse move over the window shows the HUD; its volume bar sets the intro volume.
            var hud = (Form)T.Get(f, "videoHudOverlay");
            // Moving the real cursor over the form is what shows the HUD; no mouse event is raised
            // by hand.
            Cursor.Position = f.PointToScreen(new Point(300, 200));
            Assert.True(T.Pump(1000, () => hud.Visible));
            // One notch down (delta -120) on the HUD volume bar sets the intro volume to 0.60.
            T.Call(T.Get(hud, "bar"), "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
            Assert.Equal(0.60, T.Get<double>(f, "savedIntroVolume"), 3);
            // The curtain lifts on the first frame; at the end the hub is revealed.
            Assert.True(T.Pump(1000, () => !curtain.Visible));
            // The 1.2 s clip ends well inside the 4 s wait; at its end the player is released and
            // the volume saved to the config.
            Assert.True(T.Pump(4000, () => P(f, "hubPanel").Visible && !Playing(f)));
            Assert.Null(T.Get(f, "mfPlayer"));
            Assert.Contains("INTRO_VOL=0.60", Cfg(f));
            // The curtain stays down once the hub is revealed.
            Assert.True(T.Pump(2000, () => !curtain.Visible));

            // A long clip skipped with Space fades out to the hub well before its end.
            Mp4(mp4, 30000);
            T.Call(f, "BeginStartupIntroPlayback");
            // Lets playback start before Space arrives.
            T.Pump(200);
            T.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Space));
            // Space starts a skip fade rather than cutting playback at once.
            Assert.Equal("IntroOutSkip", T.Get(f, "fadeKind").ToString());
            Assert.True(T.Pump(2000, () => P(f, "hubPanel").Visible && !Playing(f)));
        });
    }

    [Fact]
    public void HubMusicButtonMutesStepsWithTheWheelAndOpensThePopup()
    {
        T.WithLauncher(f =>
        {
            var btn = ((List<VrSlantButton>)T.Get(f, "bgmButtons"))[0];
            var right = new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0);
            // No music in assets: the click does nothing.
            T.Call(btn, "OnClick", EventArgs.Empty);
            Assert.True(T.Get<bool>(f, "bgmEnabled"));
            Directory.CreateDirectory(Path.Combine(Dir(f), "assets"));
            // 256 zero bytes make the music file exist, which the clicks below need.
            File.WriteAllBytes(Path.Combine(Dir(f), "assets", "hub_bgm.mp3"), new byte[256]);

            T.Call(btn, "OnClick", EventArgs.Empty);
            // Muting drops the player, saves BGM_ON=0 and swaps the icon; the next click reverses
            // all three.
            Assert.False(T.Get<bool>(f, "bgmEnabled"));
            Assert.Null(T.Get(f, "bgmPlayer"));
            Assert.Contains("BGM_ON=0", Cfg(f));
            Assert.Equal(VrIconKind.MusicOff, btn.Icon);
            T.Call(btn, "OnClick", EventArgs.Empty);
            Assert.True(T.Get<bool>(f, "bgmEnabled"));
            Assert.NotNull(T.Get(f, "bgmPlayer"));
            Assert.Contains("BGM_ON=1", Cfg(f));
            Assert.Equal(VrIconKind.Music, btn.Icon);

            // One notch up (delta 120) sets the volume to 0.21 and saves it.
            T.Call(btn, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
            Assert.Equal(0.21, T.Get<double>(f, "bgmVolume"), 3);
            Assert.Contains("BGM_VOL=0.21", Cfg(f));
            // Muted, a wheel notch up turns the music back on.
            T.Call(btn, "OnClick", EventArgs.Empty);
            // While muted, a notch up also turns the music back on.
            T.Call(btn, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
            Assert.True(T.Get<bool>(f, "bgmEnabled"));
            Assert.Contains("BGM_ON=1", Cfg(f));

            // Right click opens the volume popup without muting, a second one closes it.
            T.Call(btn, "OnMouseUp", right);
            T.Call(btn, "OnClick", right);
            Assert.True(T.Get<bool>(f, "bgmEnabled"));
            var pop = (Form)T.Get(f, "bgmVolumePopup");
            Assert.True(pop != null && pop.Visible);
            T.Call(btn, "OnMouseUp", right);
            // The second right release closes the popup, and the field returns to null within the
            // wait.
            Assert.True(T.Pump(1000, () => T.Get(f, "bgmVolumePopup") == null));
        });
    }

    [Fact]
    public void GameTilesOpenTheirViewAfterTheirIntro()
    {
        T.WithLauncher(f =>
        {
            var tiles = (VrGameTile[])T.Get(f, "gameTiles");
            Panel ie3 = P(f, "ie3Panel"), hub = P(f, "hubPanel");
            Func<bool> cs = () => T.Get<bool>(f, "activeGameIsCS");
            // A click on a dimmed tile leaves the hub shown.
            T.Call(tiles[0], "OnClick", EventArgs.Empty); // a dimmed tile
            Assert.True(hub.Visible);

            // With skipIntros still true, tile 2 opens the IE3 panel directly and leaves
            // activeGameIsCS false.
            T.Call(tiles[2], "OnClick", EventArgs.Empty); // intros skipped by the setting
            Assert.True(ie3.Visible && !hub.Visible && !cs());
            T.Call(f, "OpenHubView");
            // OpenHubView returns to the hub between checks; from here on intros are not skipped.
            T.Set(f, "skipIntros", false);
            // Tile 4 opens the same ie3 panel but sets activeGameIsCS.
            T.Call(tiles[4], "OnClick", EventArgs.Empty); // no Chrono Stones intro: straight in
            Assert.True(ie3.Visible && cs());

            T.Call(f, "OpenHubView");
            // Now that ie3_intro.mp4 exists, tile 2 plays it before opening its view.
            Mp4(Path.Combine(Dir(f), "assets", "ie3_intro.mp4"), 1000);
            T.Call(tiles[2], "OnClick", EventArgs.Empty);
            Assert.False(ie3.Visible);
            Assert.True(T.Pump(3000, () => Playing(f)));
            // The intro is still playing, so this click changes nothing.
            T.Call(tiles[4], "OnClick", EventArgs.Empty); // ignored during the intro
            Assert.False(cs());
            // After the 1 s intro the IE3 view opens, with the hub hidden and the Chrono Stones
            // flag still unset.
            Assert.True(T.Pump(4000, () => ie3.Visible && !Playing(f)));
            Assert.False(hub.Visible || cs());
        });
    }

    [Fact]
    public void WindowTogglesFullscreenMinimisesDragsAndCloses()
    {
        // STUB_LOG points the stubbed native calls at a log file, where drag messages are counted.
        string stub = Path.Combine(T.TempDir(), "stub.log");
        Environment.SetEnvironmentVariable("STUB_LOG", stub);
        try
        {
            T.WithLauncher(f =>
            {
                Panel header = P(f, "hubHeader");
                Func<VrIconKind, VrSlantButton> btn = k => header.Controls.OfType<VrSlantButton>().First(b => b.Icon == k);
                VrSlantButton full = btn(VrIconKind.Maximize), min = btn(VrIconKind.Minimize), close = btn(VrIconKind.Close);
                Func<bool> isFull = () => T.Get<bool>(f, "isFullscreen");
                // A drag is counted from logged user32 SendMessage calls ending in 0xA1 2 0, which
                // the header's mouse-down sends; no log file yet means zero.
                Func<int> drags = () => File.Exists(stub) ? File.ReadAllLines(stub).Count(l => l.StartsWith("user32 SendMessage") && l.EndsWith(" 0xA1 2 0")) : 0;
                var left = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
                // The bounds before fullscreen must come back exactly when it is left.
                Rectangle normal = f.Bounds;

                T.Call(f, "OnKeyDown", new KeyEventArgs(Keys.F11));
                Assert.True(isFull());
                Assert.Equal(VrIconKind.Restore, full.Icon);
                // Fullscreen covers the whole bounds of the screen that holds the form.
                Assert.Equal(Screen.FromControl(f).Bounds, f.Bounds);
                // In fullscreen the header ignores mouse-down, so nothing is logged.
                T.Call(header, "OnMouseDown", left); // no drag in fullscreen
                Assert.Equal(0, drags());
                T.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.False(isFull());
                Assert.Equal(VrIconKind.Maximize, full.Icon);
                Assert.Equal(normal, f.Bounds);
                // A header double-click and the maximize button each toggle fullscreen.
                T.Call(header, "OnDoubleClick", EventArgs.Empty);
                Assert.True(isFull());
                T.Call(full, "OnClick", EventArgs.Empty);
                Assert.False(isFull());

                T.Call(header, "OnMouseDown", left);
                Assert.Equal(1, drags());
                T.Call(min, "OnClick", EventArgs.Empty);
                // No window manager here to iconify: read the state the form was given.
                Assert.Equal(FormWindowState.Minimized, T.Get(f, "window_state"));
                // Put back to normal so the close runs from an ordinary window.
                f.WindowState = FormWindowState.Normal;
                T.Call(close, "OnClick", EventArgs.Empty);
                // Closing may dispose the form or only hide it; either passes.
                Assert.True(f.IsDisposed || !f.Visible);
            });
        }
        finally { Environment.SetEnvironmentVariable("STUB_LOG", null); }
    }
}
