/*
 * Draws the relay status pill and switches the form between the hub, the active game panel and a
 * full-window intro video played through Media Foundation's MFPlay player. A game intro starts in
 * StartGameIntroTransition, which fades a separate curtain window to black, and then
 * BeginVideoPlaybackPath plays the file onto a fresh canvas panel. While the video plays, a 50 ms
 * poll timer reads the player's state and position. Near the end it starts a fade-out; if the
 * player stops or never starts, it finishes straight away. FadeTimer_Tick runs the fadeKind state
 * machine, and FinishIntroAndRevealIE3 releases the player, shows the target view and fades the
 * curtain back out. The flags isPlayingIntro, fadeKind and isStartupIntro are shared by every
 * timer and entry point, and the early returns on them keep two fades or two players from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Media;
using System.Windows.Forms;

internal partial class IE3V2Launcher : Form
{
    /// <summary>
    /// lastRelayPingMs encodes three states: any value of 0 or more is a measured ping, -1 means a
    /// check is in progress, and any other negative value means offline. The pill is anchored to
    /// the right edge and every size is multiplied by s.
    /// </summary>
    void DrawOnlinePill(Graphics g, int w, float s)
    {
        string label;
        Color col;
        if (lastRelayPingMs >= 0) { label = "EN LIGNE  •  " + lastRelayPingMs + " ms"; col = VrStyle.GreenA; }
        else if (lastRelayPingMs == -1) { label = "CONNEXION..."; col = VrStyle.GoldA; }
        else { label = "HORS LIGNE"; col = VrStyle.RedA; }

        // With w = 1280 and s = 1, the pill spans x from 1102 to 1256, which leaves a 24 px right
        // margin, and it sits 46 px from the top.
        RectangleF r = new RectangleF(w - 178 * s, 46 * s, 154 * s, 26 * s);
        using (GraphicsPath gp = VrStyle.SlantRectF(r, 9 * s))
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(215, 8, 16, 34)))
        using (Pen border = new Pen(col, Math.Max(1.2f, 1.3f * s)))
        {
            // Bevel joins keep the slanted corners from spiking past the path at thicker pen
            // widths.
            border.LineJoin = LineJoin.Bevel;
            g.FillPath(fill, gp);
            g.DrawPath(border, gp);
        }

        // The dot is at least 7 px so it stays visible at small scales, and it is centred
        // vertically inside the pill.
        float dotSz = Math.Max(7f, 8.5f * s);
        using (SolidBrush db = new SolidBrush(col))
            g.FillEllipse(db, r.X + 14 * s, r.Y + (r.Height - dotSz) * 0.5f, dotSz, dotSz);

        using (Font of = new Font("Segoe UI", 8.2f * s, FontStyle.Bold | FontStyle.Italic))
        {
            RectangleF tr = new RectangleF(r.X + 27 * s, r.Y, r.Width - 33 * s, r.Height);
            VrStyle.DrawCleanText(g, label, of, tr, Color.White, StringAlignment.Near, StringAlignment.Center, true);
        }

        // The player-count pill appears only when the relay answered and a count is known. A
        // negative onlinePlayersCount hides it.
        if (lastRelayPingMs >= 0 && onlinePlayersCount >= 0)
        {
            string playersLabel;
            // A non-zero coop count takes priority over the singular and plural wording.
            if (activeCoopCount > 0)
                playersLabel = onlinePlayersCount + " EN LIGNE  •  " + activeCoopCount + " COOP";
            else if (onlinePlayersCount == 1)
                playersLabel = "1 JOUEUR EN LIGNE";
            else
                playersLabel = onlinePlayersCount + " JOUEURS EN LIGNE";

            float pw = 184 * s;
            // The second pill sits to the left of the status pill with a 10*s gap, so it grows
            // leftward and never overlaps it.
            RectangleF pr = new RectangleF(r.X - pw - 10 * s, r.Y, pw, r.Height);
            using (GraphicsPath pgp = VrStyle.SlantRectF(pr, 9 * s))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(215, 8, 16, 34)))
            using (Pen border = new Pen(VrStyle.CyanA, Math.Max(1.2f, 1.3f * s)))
            {
                border.LineJoin = LineJoin.Bevel;
                g.FillPath(fill, pgp);
                g.DrawPath(border, pgp);
            }

            using (SolidBrush db = new SolidBrush(VrStyle.GoldA))
                g.FillEllipse(db, pr.X + 14 * s, pr.Y + (pr.Height - dotSz) * 0.5f, dotSz, dotSz);

            using (Font of = new Font("Segoe UI", 8.0f * s, FontStyle.Bold | FontStyle.Italic))
            {
                RectangleF tr = new RectangleF(pr.X + 27 * s, pr.Y, pr.Width - 33 * s, pr.Height);
                VrStyle.DrawCleanText(g, playersLabel, of, tr, VrStyle.GoldA, StringAlignment.Near, StringAlignment.Center, true);
            }
        }
    }

    /// <summary>
    /// Shows the shared game panel set up for the non-CS game. The refresh calls read
    /// activeGameIsCS, so the flag must be set before them.
    /// </summary>
    void OpenIE3View()
    {
        activeGameIsCS = false;
        hubPanel.Visible = false;
        videoContainer.Visible = false;
        ie3Panel.Visible = true;
        ResetCopyButtonVisual();
        RefreshPills();
        RefreshRomAlertButton();
        UpdateActiveSaveStatus();
        // Presence is only replaced when no game is running, so an in-game status is not
        // overwritten by menu text.
        if (discordRpc != null && runningGameCount <= 0)
            discordRpc.SetPresence("Inazuma Eleven 3 — Menu", "Prêt à jouer en Coop Online", false, "Inazuma Eleven 3 — PritaTo Édition Online");
        heroPanel.Invalidate();
        SyncAnimTimer();
        Invalidate();
    }

    void OpenChronoStonesView()
    {
        activeGameIsCS = true;
        hubPanel.Visible = false;
        videoContainer.Visible = false;
        ie3Panel.Visible = true;
        ResetCopyButtonVisual();
        RefreshPills();
        RefreshRomAlertButton();
        UpdateActiveSaveStatus();
        if (discordRpc != null && runningGameCount <= 0)
            discordRpc.SetPresence("Chrono Stones — Menu", "60 FPS Natif • Coop V2 & Voice Edition", false, "Inazuma Eleven GO Chrono Stones — PritaTo Online");
        heroPanel.Invalidate();
        SyncAnimTimer();
        Invalidate();
    }
    /// <summary>
    /// Returns to the hub from any state. It clears both startup flags first so a pending startup
    /// intro cannot start later.
    /// </summary>
    void OpenHubView()
    {
        pendingStartupIntro = false;
        isStartupIntro = false;
        // If an intro or fade is running, the fade timer is stopped before fadeKind is cleared, so
        // a late tick cannot call BeginIntroPlayback or FinishIntroAndRevealIE3 after the hub is
        // shown.
        if (isPlayingIntro || fadeKind != FadeKind.None)
        {
            fadeTimer.Stop();
            fadeKind = FadeKind.None;
            HideFadeCurtain();
            isPlayingIntro = false;
            ShutdownMfPlayer();
        }
        ie3Panel.Visible = false;
        videoContainer.Visible = false;
        hubPanel.Visible = true;
        EnsureBgmStarted();
        if (discordRpc != null && runningGameCount <= 0)
        {
            discordRpc.SetPresence("Dans le launcher", "Prêt à jouer en Coop Online", false, "PritaTo — Inazuma Eleven Online");
        }
        hubHeader.Invalidate();
        SyncAnimTimer();
        Invalidate();
    }
    void OpenActiveGameView()
    {
        if (activeGameIsCS) OpenChronoStonesView();
        else OpenIE3View();
    }
    /// <summary>
    /// Looks for the launch video in assets, then in the base folder. Failing that, it extracts the
    /// embedded resource into assets so later launches find it on disk. Any failure during
    /// extraction falls through to null, and the caller then opens the hub directly.
    /// </summary>
    string FindStartupIntroPath()
    {
        foreach (string cand in new string[] { Path.Combine(baseDir, "assets", "PritaTo_Intro_Complete.mp4"), Path.Combine(baseDir, "PritaTo_Intro_Complete.mp4") })
            if (File.Exists(cand)) return cand;
        
        try
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("PritaTo_Intro_Complete.mp4"))
            {
                if (s != null)
                {
                    string assetsDir = Path.Combine(this.baseDir, "assets");
                    Directory.CreateDirectory(assetsDir);
                    string outPath = Path.Combine(assetsDir, "PritaTo_Intro_Complete.mp4");
                    string tmpPath = outPath + ".tmp";
                    // Writing to a .tmp file and moving it afterwards means an interrupted copy
                    // never leaves a truncated video at the path checked first next time.
                    using (FileStream fs = File.Create(tmpPath)) s.CopyTo(fs);
                    // File.Move throws if the destination already exists, so any old copy is
                    // deleted first.
                    if (File.Exists(outPath)) File.Delete(outPath);
                    File.Move(tmpPath, outPath);
                    return outPath;
                }
            }
        }
        catch {}

        return null;
    }

    /// <summary>
    /// The first existing candidate wins, so a file in assets overrides one in the base folder or
    /// the game folder.
    /// </summary>
    string FindIntroVideoPath()
    {
        string[] cands = activeGameIsCS ? new[] {
            Path.Combine(baseDir, "assets", "cs_intro.mp4"),
            Path.Combine(baseDir, "cs_intro.mp4"),
            Path.Combine(GetCsDir(), "cs_intro.mp4"),
            Path.Combine(baseDir, "assets", "2026-12-02 15-00-26.mp4")
        } : new[] {
            Path.Combine(baseDir, "assets", "ie3_intro.mp4"),
            Path.Combine(baseDir, "ie3_intro.mp4"),
            Path.Combine(GetIe3Dir(), "ie3_intro.mp4")
        };
        foreach (string cand in cands) if (File.Exists(cand)) return cand;
        return null;
    }

    /// <summary>
    /// Recreates the curtain if it was disposed and matches it to the form's screen bounds. Showing
    /// it with this form as owner keeps it above the form.
    /// </summary>
    void EnsureFadeCurtain()
    {
        if (fadeCurtain == null || fadeCurtain.IsDisposed)
            fadeCurtain = new VrFadeCurtain();
        fadeCurtain.Bounds = Bounds;
        if (!fadeCurtain.Visible) fadeCurtain.Show(this);
    }

    void HideFadeCurtain()
    {
        // Opacity is reset to 0 before hiding, so the next Show cannot flash a leftover opaque
        // frame.
        if (fadeCurtain != null && !fadeCurtain.IsDisposed && fadeCurtain.Visible)
        {
            fadeCurtain.Opacity = 0;
            fadeCurtain.Hide();
        }
    }

    /// <summary>
    /// Reads the player's duration or position as a 64-bit value in 100-nanosecond units; the poll
    /// timer divides by 10,000,000 to get seconds. The 24-byte zeroed buffer receives a
    /// PROPVARIANT, and GUID_NULL asks for the default time format. It returns -1 on a failing
    /// HRESULT, an exception, or a variant that is not VT_I8 or VT_UI8.
    /// </summary>
    static long ReadMfPropInt64(IMFPMediaPlayer player, bool isDuration)
    {
        IntPtr pv = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(24);
        try
        {
            for (int i = 0; i < 24; i++) System.Runtime.InteropServices.Marshal.WriteByte(pv, i, 0);
            Guid GUID_NULL = Guid.Empty;

            int hr = isDuration ? player.GetDuration(ref GUID_NULL, pv) : player.GetPosition(ref GUID_NULL, pv);
            if (hr != 0) return -1;

            short varType = System.Runtime.InteropServices.Marshal.ReadInt16(pv, 0);
            if (varType == 20 || varType == 21) 
                return System.Runtime.InteropServices.Marshal.ReadInt64(pv, 8);
        }
        catch {}
        finally
        {
            // The buffer is freed on every path, including the early return after a failing
            // HRESULT.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pv);
        }
        return -1;
    }
    /// <summary>
    /// The HUD is a separate top-level window, so its bottom-right client position is converted to
    /// screen coordinates. At uiScale 1 it sits 22 px in from the right and bottom client edges.
    /// </summary>
    void PositionVideoHudOverlay()
    {
        if (videoHudOverlay == null || videoHudOverlay.IsDisposed) return;
        int pad = (int)Math.Round(22 * uiScale);
        int x = this.ClientSize.Width - pad - videoHudOverlay.Width;
        int y = this.ClientSize.Height - pad - videoHudOverlay.Height;
        videoHudOverlay.Location = this.PointToScreen(new Point(x, y));
    }

    void HideVideoHudOverlay()
    {
        if (hudAutoHideTimer != null) hudAutoHideTimer.Stop();
        if (videoHudOverlay != null && !videoHudOverlay.IsDisposed && videoHudOverlay.Visible)
        {
            videoHudOverlay.Opacity = 0;
            videoHudOverlay.Hide();
        }
    }

    /// <summary>
    /// Creates the fade timer, the video container, the HUD and the poll timer. It must run before
    /// any playback, because ShutdownMfPlayer and BeginVideoPlaybackPath use these objects without
    /// null checks.
    /// </summary>
    void BuildIntroVideoLayer()
    {
        fadeTimer = new System.Windows.Forms.Timer { Interval = 16 };
        fadeTimer.Tick += FadeTimer_Tick;

        videoContainer = new Panel { Location = new Point(0, 0), Size = new Size(DESIGN_W, DESIGN_H), BackColor = Color.Black, Visible = false };
        stagePanel.Controls.Add(videoContainer);
        RecreateVideoCanvas();

        videoHudOverlay = new VrVideoHudOverlay();
        videoHudOverlay.Volume = (float)savedIntroVolume;
        // The saved volume is always updated, but it is only applied to the player live when no
        // fade is running. During a fade, FadeTimer_Tick drives the volume from fadeStartVol.
        videoHudOverlay.VolumeChanged += (v) => {
            savedIntroVolume = v;
            lastMouseMoveUtc = DateTime.UtcNow;
            if (mfPlayer != null && fadeKind == FadeKind.None)
            {
                try { mfPlayer.SetVolume(v); }
                catch {}
            }
        };
        videoHudOverlay.SkipClicked += () => { StartSkipFadeOut(); };

        // Runs at about 30 ticks per second. It keeps the HUD in place and fades it in while the
        // mouse is active, then out after a quiet period.
        hudAutoHideTimer = new System.Windows.Forms.Timer { Interval = 33 };
        hudAutoHideTimer.Tick += (s, e) => {
            // Outside playback, or while any fade runs, the HUD is forced hidden so it never shows
            // over the curtain.
            if (!isPlayingIntro || fadeKind != FadeKind.None)
            {
                HideVideoHudOverlay();
                return;
            }
            PositionVideoHudOverlay();

            Point mouse = Cursor.Position;
            bool inWindow = Bounds.Contains(mouse);
            bool overHud = videoHudOverlay.Visible && videoHudOverlay.Bounds.Contains(mouse);
            // Movement counts only inside the window. Hovering over the HUD or dragging its slider
            // also counts as activity, so the HUD does not fade out while in use.
            if (inWindow && mouse != lastCursorPos)
            {
                lastCursorPos = mouse;
                lastMouseMoveUtc = DateTime.UtcNow;
            }
            else if (overHud || videoHudOverlay.IsDragging)
            {
                lastMouseMoveUtc = DateTime.UtcNow;
            }

            // The HUD stays up for 1.8 s after the last activity.
            bool recentlyMoved = (DateTime.UtcNow - lastMouseMoveUtc).TotalMilliseconds < 1800.0;
            double target = recentlyMoved ? 0.78 : 0.0;

            if (recentlyMoved && !videoHudOverlay.Visible)
                videoHudOverlay.Show(this);

            if (videoHudOverlay.Visible)
            {
                double cur = videoHudOverlay.Opacity;
                // Fading in from 0 at 0.14 per tick reaches the 0.78 cap on the sixth tick, which
                // takes about 200 ms. Fading out at 0.08 per tick takes ten ticks, and the window
                // is hidden once opacity is at or below 0.01.
                double speed = recentlyMoved ? 0.14 : 0.08;
                if (cur < target) cur = Math.Min(target, cur + speed);
                else if (cur > target) cur = Math.Max(target, cur - speed);
                
                videoHudOverlay.Opacity = cur;
                if (!recentlyMoved && cur <= 0.01)
                    videoHudOverlay.Hide();
            }
        };

        // Polls the player state every 50 ms. It drives curtain removal, the early end fade, and
        // the fallbacks for a player that stops or never starts.
        mfPollTimer = new System.Windows.Forms.Timer { Interval = 50 };
        mfPollTimer.Tick += (s, e) =>
        {
            if (!isPlayingIntro || mfPlayer == null) return;
            try
            {
                int st;
                // A failing GetState call skips this tick rather than ending the intro.
                if (mfPlayer.GetState(out st) != 0) return;

                const int Playing = 2, Stopped = 1;

                if (st == Playing)
                {
                    mfSawPlaying = true;
                    long pos = ReadMfPropInt64(mfPlayer, false);
                    
                    // The black curtain stays up until the first frame is likely shown: either the
                    // position has moved past 0 or 1.2 s have passed since playback started.
                    if (introCurtainWaitingForFrame)
                    {
                        if (pos > 0 || (DateTime.UtcNow - introStartUtc).TotalMilliseconds > 1200.0)
                        {
                            introCurtainWaitingForFrame = false;
                            HideFadeCurtain();
                        }
                    }

                    if (fadeKind == FadeKind.None)
                    {
                        long dur = ReadMfPropInt64(mfPlayer, true);
                        // The fade starts this many seconds before the end. For a 60 s game video
                        // with activeGameIsCS false, the duration is 600,000,000, so the 2000 ms
                        // fade begins once pos reaches 519,500,000.
                        double triggerOffsetSec = isStartupIntro ? 0.85 : (activeGameIsCS ? 2.05 : 8.05);
                        long minDur = isStartupIntro ? 20000000L : (activeGameIsCS ? 25000000L : 80000000L);
                        // Videos no longer than minDur (2, 2.5 or 8 s) never get the early fade
                        // and end through the Stopped branch. A failed read returns -1, which also
                        // fails this test.
                        if (dur > minDur && pos >= 0)
                        {
                            double remainingSec = (dur - pos) / 10000000.0;
                            
                            if (remainingSec <= triggerOffsetSec)
                            {
                                StartEndFadeOut(isStartupIntro ? 800.0 : 2000.0);
                            }
                        }
                    }
                }
                else if (mfSawPlaying && st == Stopped)
                {
                    if (fadeKind == FadeKind.None)
                    {
                        FinishIntroAndRevealIE3();
                    }
                }
                else
                {
                    // If Playing is never reached within 4 s, the intro is abandoned and the
                    // target view is shown.
                    if (!mfSawPlaying)
                    {
                        if ((DateTime.UtcNow - introStartUtc).TotalMilliseconds > 4000.0)
                        {
                            if (fadeKind == FadeKind.None) FinishIntroAndRevealIE3();
                            return;
                        }
                    }
                    
                    // In non-playing states the curtain timeout is 1.5 s instead of 1.2 s.
                    if (introCurtainWaitingForFrame)
                    {
                        if ((DateTime.UtcNow - introStartUtc).TotalMilliseconds > 1500.0)
                        {
                            introCurtainWaitingForFrame = false;
                            HideFadeCurtain();
                        }
                    }
                }
            }
            catch {}
        };
    }

    /// <summary>
    /// Gives each playback a new panel, so the new player renders into a new window handle. Resize
    /// asks the player to lay out its video again and moves the HUD with the form.
    /// </summary>
    void RecreateVideoCanvas()
    {
        if (videoCanvas != null)
        {
            try
            {
                videoContainer.Controls.Remove(videoCanvas);
                videoCanvas.Dispose();
            }
            catch {}
            videoCanvas = null;
        }
        videoCanvas = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
        videoCanvas.Resize += (s, e) =>
        {
            if (mfPlayer != null) { try { mfPlayer.UpdateVideo(); } catch {} }
            PositionVideoHudOverlay();
        };
        videoCanvas.MouseDown += DragWindow;
        videoCanvas.DoubleClick += (s, e) => ToggleFullscreen();
        videoContainer.Controls.Add(videoCanvas);
    }

    /// <summary>
    /// Does nothing while a fade or intro is active. When intros are skipped or no video exists,
    /// the game view opens at once. Otherwise the curtain fades from 0 to 1 over 1000 ms, and
    /// FadeTimer_Tick then calls BeginIntroPlayback.
    /// </summary>
    void StartGameIntroTransition(bool wantCS)
    {
        if (fadeKind != FadeKind.None || isPlayingIntro) return;

        activeGameIsCS = wantCS;
        isStartupIntro = false;

        if (skipIntros)
        {
            OpenActiveGameView();
            return;
        }

        string vid = FindIntroVideoPath();
        if (vid == null)
        {
            OpenActiveGameView();
            return;
        }

        EnsureFadeCurtain();
        fadeCurtain.Opacity = 0.0;

        fadeKind = FadeKind.HubToIntro;
        fadeDurationMs = 1000;
        fadeWatch = Stopwatch.StartNew();
        fadeTimer.Start();
    }

    /// <summary>
    /// Allowed during an end fade but not during the reveal. The startup video fades out faster,
    /// over 550 ms instead of 1000 ms.
    /// </summary>
    void StartSkipFadeOut()
    {
        if (!isPlayingIntro || fadeKind == FadeKind.IntroOutSkip || fadeKind == FadeKind.RevealIE3) return;
        HideVideoHudOverlay();
        EnsureFadeCurtain();
        // The fade lowers the volume from the current level to zero, so the level is captured at
        // the start.
        fadeStartVol = savedIntroVolume;
        fadeKind = FadeKind.IntroOutSkip;
        fadeDurationMs = isStartupIntro ? 550 : 1000;
        fadeWatch = Stopwatch.StartNew();
        fadeTimer.Start();
    }

    /// <summary>
    /// Only starts from an idle playing state, so each intro triggers at most one end fade. The
    /// length is clamped to 400 to 2000 ms; both callers pass 800 or 2000, which stay as they are.
    /// </summary>
    void StartEndFadeOut(double ms)
    {
        if (!isPlayingIntro || fadeKind != FadeKind.None) return;
        HideVideoHudOverlay();
        EnsureFadeCurtain();
        fadeCurtain.Opacity = 0.0;
        fadeStartVol = savedIntroVolume;
        fadeKind = FadeKind.IntroOutEnd;
        fadeDurationMs = Math.Min(2000, Math.Max(400, ms));
        fadeWatch = Stopwatch.StartNew();
        fadeTimer.Start();
    }

    /// <summary>
    /// Turns elapsed time into t between 0 and 1. For example, 500 ms into a 1000 ms fade gives t =
    /// 0.5, a half-opaque curtain and, on fade-out, half the start volume. A missing stopwatch
    /// counts as finished.
    /// </summary>
    void FadeTimer_Tick(object sender, EventArgs e)
    {
        if (fadeKind == FadeKind.None) { fadeTimer.Stop(); return; }

        double el = fadeWatch != null ? fadeWatch.ElapsedMilliseconds : fadeDurationMs;
        double t = Math.Max(0.0, Math.Min(1.0, el / fadeDurationMs));

        // The curtain follows the form every tick in case it was moved during the fade.
        if (fadeCurtain != null && !fadeCurtain.IsDisposed)
            fadeCurtain.Bounds = Bounds;

        if (fadeKind == FadeKind.HubToIntro)
        {
            fadeCurtain.Opacity = t;
            if (t >= 1.0)
            {
                fadeTimer.Stop();
                fadeKind = FadeKind.None;
                BeginIntroPlayback();
            }
            return;
        }

        if (fadeKind == FadeKind.IntroOutSkip || fadeKind == FadeKind.IntroOutEnd)
        {
            fadeCurtain.Opacity = t;
            if (mfPlayer != null)
            {
                try { mfPlayer.SetVolume((float)(fadeStartVol * (1.0 - t))); } catch { }
            }

            if (t >= 1.0)
            {
                // FinishIntroAndRevealIE3 switches fadeKind to RevealIE3 and restarts the
                // stopwatch, so later ticks run the reveal branch instead of stopping the timer
                // here.
                FinishIntroAndRevealIE3();
            }
            return;
        }

        // Fades the curtain out over the new view and hides it at the end.
        if (fadeKind == FadeKind.RevealIE3)
        {
            fadeCurtain.Opacity = 1.0 - t;
            if (t >= 1.0)
            {
                fadeTimer.Stop();
                fadeKind = FadeKind.None;
                HideFadeCurtain();
            }
        }
    }

    /// <summary>
    /// Each release step has its own try block, so a failing Stop or Shutdown still lets the COM
    /// object be released and the field cleared.
    /// </summary>
    void ShutdownMfPlayer()
    {
        introCurtainWaitingForFrame = false;
        HideVideoHudOverlay();
        mfPollTimer.Stop();
        if (mfPlayer != null)
        {
            try { mfPlayer.Stop(); } catch { }
            try { mfPlayer.Shutdown(); } catch { }
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(mfPlayer); } catch { }
            mfPlayer = null;
        }
    }

    /// <summary>
    /// The curtain starts fully opaque because the form goes straight into the video. The poll
    /// timer lifts it once a frame is likely shown. Without a video, the hub opens directly.
    /// </summary>
    void BeginStartupIntroPlayback()
    {
        string vid = FindStartupIntroPath();
        if (vid == null)
        {
            OpenHubView();
            return;
        }

        EnsureFadeCurtain();
        fadeCurtain.Opacity = 1.0;

        BeginVideoPlaybackPath(vid, true);
    }

    /// <summary>
    /// The path is searched again here because files may change during the 1 s fade that precedes
    /// this call.
    /// </summary>
    void BeginIntroPlayback()
    {
        string vid = FindIntroVideoPath();
        if (vid == null)
        {
            OpenActiveGameView();
            return;
        }
        BeginVideoPlaybackPath(vid, false);
    }
    void BeginVideoPlaybackPath(string vid, bool startup)
    {
        isStartupIntro = startup;
        // The old player is shut down before its canvas is disposed, because it renders into that
        // canvas's handle.
        ShutdownMfPlayer();
        RecreateVideoCanvas();

        hubPanel.Visible = false;
        ie3Panel.Visible = false;
        videoContainer.Visible = true;
        videoContainer.BringToFront();

        videoHudOverlay.Volume = (float)savedIntroVolume;
        lastCursorPos = Cursor.Position;
        // MinValue makes the HUD count as idle, so it stays hidden until the mouse actually moves.
        lastMouseMoveUtc = DateTime.MinValue;

        isPlayingIntro = true;
        mfSawPlaying = false;
        // These flags reset the poll timer's fallbacks: the 4 s no-start limit and the curtain
        // timeouts are both measured from introStartUtc.
        introCurtainWaitingForFrame = true;
        introStartUtc = DateTime.UtcNow;

        try
        {
            IMFPMediaPlayer p;
            // Creates the player without autoplay or a callback, rendering into the canvas window.
            // Play is then called explicitly after the volume is set.
            int hr = MfPlayNative.MFPCreateMediaPlayer(Path.GetFullPath(vid), false, 0, IntPtr.Zero, videoCanvas.Handle, out p);
            if (hr != 0 || p == null)
            {
                // A failed create is written to a log in the base folder, and the target view is
                // shown anyway.
                try { File.WriteAllText(Path.Combine(baseDir, "intro_video_error.log"), "MFPCreateMediaPlayer failed HR=0x" + hr.ToString("X8")); } catch { }
                FinishIntroAndRevealIE3();
                return;
            }
            mfPlayer = p;

            try { mfPlayer.SetVolume((float)savedIntroVolume); } catch { }
            try { mfPlayer.UpdateVideo(); } catch { }
            try { mfPlayer.Play(); } catch { }

            mfPollTimer.Start();
            hudAutoHideTimer.Start();
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(Path.Combine(baseDir, "intro_video_error.log"), ex.ToString()); } catch { }
            FinishIntroAndRevealIE3();
        }
    }

    /// <summary>
    /// Ends any intro. The startup flag is read before it is cleared, because it decides both the
    /// destination and the reveal length.
    /// </summary>
    void FinishIntroAndRevealIE3()
    {
        bool wasStartup = isStartupIntro;
        isStartupIntro = false;

        isPlayingIntro = false;
        ShutdownMfPlayer();
        SaveConfig();
        // After the startup video, the hub panel is shown directly rather than through
        // OpenHubView, because OpenHubView would stop the fade timer and hide the curtain that is
        // about to fade.
        if (wasStartup)
        {
            ie3Panel.Visible = false;
            videoContainer.Visible = false;
            hubPanel.Visible = true;
            hubHeader.Invalidate();
            Invalidate();
        }
        else
        {
            OpenActiveGameView();
        }
        EnsureBgmStarted();
        SyncAnimTimer();

        // Starts the reveal from a fully opaque curtain: 450 ms after the startup video, 350 ms
        // after a game intro.
        EnsureFadeCurtain();
        fadeCurtain.Opacity = 1.0;
        fadeKind = FadeKind.RevealIE3;
        fadeDurationMs = wasStartup ? 450 : 350;
        fadeWatch = Stopwatch.StartNew();
        fadeTimer.Start();
    }
}
