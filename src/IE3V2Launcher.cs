/*
 * Runs the launcher's main borderless window: it loads the card art, builds the hub, IE3 and
 * intro-video views inside one stage panel, and scales that panel as a whole from a fixed 1120x630
 * design. The constructor loads images before building views, records every control's design-size
 * geometry before any resize, then loads the config and resolves the ROM path again. OnShown
 * shrinks the window if the work area is too small, starts the relay ping and update check, then
 * plays the startup intro or starts background music. Scaling shares the baseMetrics and
 * ownedScaledFonts state, and music goes through a Media Foundation player driven by bgmTimer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;

partial class IE3V2Launcher : Form
{
    const string DEFAULT_RELAY = "203.0.113.10:22448";
    const string TITLE_ID = "00040000000F7F00";
    /// <summary>
    /// Design size that every BaseMetric refers to; a scale factor turns it into real pixels, e.g.
    /// 1120 x 0.9 = 1008 wide.
    /// </summary>
    const int DESIGN_W = 1120;
    const int DESIGN_H = 630;

    const ulong IE3_EXPECTED_TITLE_ID = 0x00040000000F7F00UL;
    const ulong CS_EXPECTED_TITLE_ID  = 0x0004000000136D00UL;
    const string LAUNCHER_VERSION = "3.2.0";

    TabMode currentTab = TabMode.Host;
    string baseDir;
    string romPath;
    string configPath;
    Image bannerImg;
    Image csBannerImg;
    /// <summary>
    /// Six cover slots filled by LoadHdAssets in fixed order; slots 2 and 4 fall back to the
    /// embedded banners, while the others stay null when no image can be found.
    /// </summary>
    Image[] tileCovers = new Image[6];

    Panel stagePanel;
    Panel hubPanel;
    Panel hubHeader;
    VrSlantButton hubBtnFull;

    // IE3 stage
    Panel ie3Panel;
    Panel heroPanel;
    VrSlantButton ie3BtnFull;
    VrSlantButton btnMissingRom;
    System.Windows.Forms.Timer copyFeedbackTimer;

    // Left column — launch mode + connection
    VrSlantButton tabHost;
    VrSlantButton tabJoin;
    VrSlantButton tabSolo;
    VrCard cardConn;
    Label lblConnHeader;
    CheckBox chkUseRelay;
    Label lblRoomCaption;
    Panel roomCodeFrame;
    TextBox txtRoomCode;
    bool suppressRoomTextEvent;
    VrSlantButton btnNewCode;
    VrSlantButton btnCopyCode;
    Label lblDirectCaption;
    TextBox txtDirectIp;
    TextBox txtDirectPort;
    string relayHost = "203.0.113.10";
    int relayPort = 22448;
    int lastRelayPingMs = -1;
    Label lblSoloBanner;

    // Right column — player + difficulty + voices
    VrCard cardSettings;
    TextBox txtNick;
    VrDiffDetailsPanel diffDetailsBox;
    VrSlantButton[] diffButtons = new VrSlantButton[3];
    int selectedDiff;
    CheckBox chkWifi;
    VrCheckBox chkAutoBackup;
    VrSlantButton btnVoiceToggle;
    string hostRoomCode = "";
    string joinRoomCode = "";
    bool voicesEnabled = true;
    string activeSaveId = "";
    string activeCsSaveId = "";
    VrSlantButton btnKickOff;
    Label lblStatus;

    // BGM hub
    IMFPMediaPlayer bgmPlayer;
    /// <summary>
    /// Volume last set on bgmPlayer; EnsureBgmStarted and ShutdownBgm both reset it to 0.
    /// </summary>
    float bgmCurrentVol = 0;
    System.Windows.Forms.Timer bgmTimer;
    Form bgmVolumePopup;
    DateTime bgmVolumePopupClosedUtc;
    /// <summary>
    /// Buttons that pulse while an update is pending; UiAnimTimer_Tick walks a copy of this list
    /// and only touches visible entries.
    /// </summary>
    System.Collections.Generic.List<VrSlantButton> updateButtons = new System.Collections.Generic.List<VrSlantButton>();
    System.Collections.Generic.List<VrSlantButton> bgmButtons = new System.Collections.Generic.List<VrSlantButton>();

    // UI animation timer: pulse phase for KICK OFF and pending-update buttons.
    System.Windows.Forms.Timer uiAnimTimer;
    /// <summary>
    /// Pulse angle in radians, advanced 0.14 per 50 ms tick and wrapped at 2π, so one full glow
    /// cycle takes about 45 ticks, roughly 2.2 seconds.
    /// </summary>
    double pulsePhase = 0;
    volatile bool isCheckingUpdates = false;
    bool bgmEnabled = true;
    double bgmVolume = 0.16;
    string bgmLoadedPath = "";

    // Updates logic
    string latestVersionStr = "";
    string latestNotesStr = "";
    string expectedBoejSha = "";
    string expectedCsSha = "";
    string expectedCsDllSha = "";
    string expectedCsReglagesSha = "";
    string expectedCsIpsSha = "";
    string expectedBgmSha = "";
    string expectedLauncherSha = "";
    bool updateAvailable = false;
    bool needBoejUpdate = false;
    bool needCsUpdate = false;
    bool needCsDllUpdate = false;
    bool needCsReglagesUpdate = false;
    bool needCsIpsUpdate = false;
    bool needBgmUpdate = false;
    bool needLauncherUpdate = false;

    // Responsive scale
    float uiScale = 1f;
    /// <summary>
    /// Filled once by CaptureBaseMetrics; ApplyScaleRecursive resizes only controls found here, so
    /// a control added later keeps its size.
    /// </summary>
    Dictionary<Control, BaseMetric> baseMetrics = new Dictionary<Control, BaseMetric>();
    /// <summary>
    /// Fonts created by ApplyScaleRecursive. Only fonts in this set are disposed when replaced, so
    /// fonts the scaler did not create are never disposed by it.
    /// </summary>
    HashSet<Font> ownedScaledFonts = new HashSet<Font>();
    bool isFullscreen = false;
    /// <summary>
    /// Window bounds saved on entering fullscreen; on exit they are reused only if their width
    /// exceeds 100.
    /// </summary>
    Rectangle savedNormalBounds;

    // Fade curtain
    Form fadeCurtain;
    FadeKind fadeKind = FadeKind.None;
    Stopwatch fadeWatch;
    System.Windows.Forms.Timer fadeTimer;
    double fadeDurationMs = 1000.0;
    double fadeStartVol = 0.65;

    // HUD AutoHide logic
    Point lastCursorPos = Point.Empty;
    DateTime lastMouseMoveUtc = DateTime.MinValue;

    enum TabMode { Host, Join, Solo }
    enum FadeKind { None, HubToIntro, IntroOutSkip, IntroOutEnd, RevealIE3 }

    // Design-size geometry captured once, so every rescale starts from the same values.
    class BaseMetric
    {
        public Rectangle Bounds;
        public float FontSize;
        public int SkewOrCut;
    }

    // === Intro video state (Media Foundation) ===
    Panel videoContainer;
    Panel videoCanvas;               // Black host HWND for IMFPMediaPlayer
    VrVideoHudOverlay videoHudOverlay;
    System.Windows.Forms.Timer hudAutoHideTimer;
    IMFPMediaPlayer mfPlayer;
    System.Windows.Forms.Timer mfPollTimer;
    bool mfSawPlaying = false;       // guards against the brief initial 'Stopped' state
    bool introCurtainWaitingForFrame = false;
    bool isPlayingIntro = false;
    bool isStartupIntro = false;
    bool pendingStartupIntro = false;       // Show the intro after the form is shown
    bool skipIntros = false;          // Skip both startup and per-game intros
    bool minimizeOnLaunch = false;    // Minimize after game starts
    DateTime introStartUtc = DateTime.MinValue;
    double savedIntroVolume = 0.65;

    // Discord Rich Presence
    DiscordRpcClient discordRpc = null;
    bool discordRpcEnabled = true;
    int runningGameCount = 0;
    int activeCoopCount = 0;
    bool activeGameIsCS = false;

    string customIe3RomPath = "";
    ToolTip uiToolTip = new ToolTip();
    System.Windows.Forms.Timer heartbeatTimer;
    int onlinePlayersCount = -1;
    /// <summary>
    /// The first 12 of the 32 hex digits of a fresh GUID ("N" format has no hyphens), uppercased,
    /// so every launcher instance gets a new id.
    /// </summary>
    readonly string launcherSessionId = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();

    // Shared by IE3, Chrono Stones and future games. Save id stays independant from mode.
    string CurrentActiveSaveId {
        get { return activeGameIsCS ? activeCsSaveId : activeSaveId; }
        set { if (activeGameIsCS) activeCsSaveId = value ?? ""; else activeSaveId = value ?? ""; }
    }

    // Game cards
    VrGameTile[] gameTiles = new VrGameTile[6];

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wp, int lp);

    public IE3V2Launcher()
    {
        baseDir = AppDomain.CurrentDomain.BaseDirectory;
        configPath = Path.Combine(baseDir, "launcher_v2_config.txt");
        // Resolved here before LoadConfig runs, and resolved again once the config is loaded.
        romPath = FindRomPath();
        // Both banners must exist before LoadHdAssets, which passes them as fallbacks for cover
        // slots 2 and 4.
        bannerImg = LoadEmbeddedBanner();
csBannerImg = LoadChronoStonesBanner();

        // Load HD assets first so every UI child inherits the same font instances.
        LoadHdAssets();

        Text = "Inazuma Eleven — Launcher";
        AutoScaleMode = AutoScaleMode.None;        // We handle scaling ourselves
        ClientSize = new Size(DESIGN_W, DESIGN_H);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;    // Custom chrome (rendered in VrStyle color)
        BackColor = VrStyle.BgDeep;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        DoubleBuffered = true;
        KeyPreview = true;                         // Let form routes Escape key during video

        // If icon extraction throws, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Stage panel — all content lives inside this panel which we scale on
        stagePanel = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(DESIGN_W, DESIGN_H),
            BackColor = Color.Transparent,
        };
        // Enable double-buffering on the stage panel
        typeof(Panel).InvokeMember("DoubleBuffered",
            System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
            null, stagePanel, new object[] { true });
        // Every view is added inside stagePanel, so resizing and centering that one panel moves
        // the whole UI.
        Controls.Add(stagePanel);

        // All three views are built before CaptureBaseMetrics, so each of their controls is
        // recorded at design size.
        BuildHubView();
        BuildIE3View();
        BuildIntroVideoLayer();

        // Capture base metrics BEFORE any resize
        CaptureBaseMetrics(stagePanel);

        hubPanel.Visible = true;
        ie3Panel.Visible = false;
        videoContainer.Visible = false;
        LoadConfig();

        // Re-resolve rom path now that the config is loaded.
        romPath = FindRomPath();
        ApplyTabUI();
        RefreshRomAlertButton();
        RefreshBgmButtons();

        // Startup intro: played once the form has been shown.
        if (!skipIntros && FindStartupIntroPath() != null)
        {
            // Consumed once in OnShown, which clears it and starts intro playback instead of the
            // music.
            pendingStartupIntro = true;
            isStartupIntro = true;
            // Keep the main launcher hidden until the intro starts.
            hubPanel.Visible = false;
            ie3Panel.Visible = false;
            videoContainer.Visible = true;
            videoContainer.BringToFront();
        }

        // Created stopped; EnsureBgmStarted starts it and ShutdownBgm stops it.
        bgmTimer = new System.Windows.Forms.Timer { Interval = 120 };
        bgmTimer.Tick += delegate { TickBgm(); };

        uiAnimTimer = new System.Windows.Forms.Timer { Interval = 50 };
        uiAnimTimer.Tick += new System.EventHandler(UiAnimTimer_Tick);
        // Here the IE3 panel is hidden and updateAvailable is still false, so shouldRun is false
        // and the timer stays stopped.
        SyncAnimTimer();

        heartbeatTimer = new System.Windows.Forms.Timer();
        heartbeatTimer.Interval = 25000; // Poll relay every 25 seconds
        heartbeatTimer.Tick += delegate { PingRelayAsync(true); };
        heartbeatTimer.Start();

        // Initialize Discord Rich Presence only when enabled in the launcher settings.
        ApplyDiscordRpcSetting();
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        // Native window styling belongs to the handle, so it is reapplied whenever a handle is
        // created; the second argument is true only in windowed mode.
        base.OnHandleCreated(e);
        DwmNative.ApplyWindowPolish(Handle, !isFullscreen);
    }


    /// <summary>
    /// Fits the design into the work area less a 16 px margin, never above 1 and never below 0.72.
    /// Example: a 1024x728 work area gives sx = 1008/1120 = 0.9 and sy = 712/630 ≈ 1.13, so the
    /// scale is 0.9; an 800x560 area gives 0.7, which is clamped to 0.72. Any exception yields 1.
    /// </summary>
    float GetWindowedScale()
    {
        // Windowed mode may only shrink the fixed 1120x630 design when the work area
        // is smaller. It never upscales above 100%.
        try
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            float sx = (wa.Width  - 16f) / DESIGN_W;
            float sy = (wa.Height - 16f) / DESIGN_H;
            return Math.Max(0.72f, Math.Min(1f, Math.Min(sx, sy)));
        }
        catch
        {
            return 1f;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        if (!isFullscreen)
        {
            float wScale = GetWindowedScale();
            // The 0.995 threshold skips rescaling when the fit is effectively 100%. At a scale of
            // 0.9 the window becomes 1008x567, centered, and Math.Max keeps it from starting left
            // of or above the work area.
            if (wScale < 0.995f)
            {
                uiScale = wScale;
                int windowW = (int)Math.Round(DESIGN_W * uiScale);
                int windowH = (int)Math.Round(DESIGN_H * uiScale);
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                this.Bounds = new Rectangle(
                    wa.Left + Math.Max(0, (wa.Width  - windowW) / 2),
                    wa.Top  + Math.Max(0, (wa.Height - windowH) / 2),
                    windowW, windowH);
                // With no border, the client size equals the Bounds size just set.
                ClientSize = new Size(windowW, windowH);
                stagePanel.Bounds = new Rectangle(0, 0, windowW, windowH);
                ApplyScaleRecursive(stagePanel, uiScale);
                // Must follow ApplyScaleRecursive, which would otherwise overwrite the room box
                // sizes computed from that method's own design numbers.
                ApplyScaledRoomBoxSize();
            }
        }

        // Reapplied because the bounds may have just changed.
        DwmNative.ApplyWindowPolish(Handle, !isFullscreen);
        // Network checks start only once the window is on screen, so the constructor does not wait
        // on them.
        PingRelayAsync();
        CheckUpdatesAsync(false);

        // Skip the launcher background music when the intro plays first.
        if (pendingStartupIntro)
        {
            // Cleared before playback so the intro starts only once even if OnShown is raised
            // again.
            pendingStartupIntro = false;
            BeginStartupIntroPlayback();
        }
        else
        {
            EnsureBgmStarted();
        }
    }

    /// <summary>
    /// The timer runs only when no intro is playing and either the IE3 view is visible or an update
    /// is pending; Start and Stop are called only when that state changes.
    /// </summary>
    void SyncAnimTimer()
    {
        if (uiAnimTimer == null) return;
        bool shouldRun = !isPlayingIntro && ((ie3Panel != null && ie3Panel.Visible) || updateAvailable);
        if (shouldRun && !uiAnimTimer.Enabled) uiAnimTimer.Start();
        else if (!shouldRun && uiAnimTimer.Enabled) uiAnimTimer.Stop();
    }

    void UiAnimTimer_Tick(object sender, System.EventArgs e)
    {
        // While minimized the phase does not advance, so the pulse resumes where it stopped.
        if (WindowState == FormWindowState.Minimized) return;
        if (isPlayingIntro) return;
        pulsePhase += 0.14;
        if (pulsePhase > Math.PI * 2) pulsePhase -= Math.PI * 2;
        // Maps the sine into 0..1: a phase of π/2 gives 1.0 and 3π/2 gives 0. KICK OFF and the
        // update buttons share this value, so they pulse in step.
        float amt = (float)(0.5 + 0.5 * Math.Sin(pulsePhase));
        if (ie3Panel != null && ie3Panel.Visible && btnKickOff != null)
        {
            btnKickOff.PulseGlow = true; btnKickOff.PulseAmount = amt; btnKickOff.Invalidate();
        }
        if (updateAvailable)
        {
            // Iterates a snapshot, so a change to the list during the loop cannot break
            // enumeration.
            foreach (var btn in updateButtons.ToArray())
            {
                if (btn.Visible)
                {
                    btn.PulseGlow = true; btn.PulseAmount = amt; btn.Invalidate();
                }
            }
        }
    }
    
    /// <summary>
    /// Creating only when null and disposing only when non-null means repeated calls with the same
    /// setting do nothing; disabling also clears the field so a later enable builds a new client.
    /// </summary>
    void ApplyDiscordRpcSetting()
    {
        if (discordRpcEnabled)
        {
            if (discordRpc == null)
            {
                discordRpc = new DiscordRpcClient("YOUR_DISCORD_APPLICATION_ID");
                discordRpc.SetPresence("Dans le launcher", "Prêt à jouer en Coop Online", true, null);
            }
        }
        else
        {
            if (discordRpc != null)
            {
                discordRpc.Dispose();
                discordRpc = null;
            }
        }
    }

    // === Skip intro with space, enter, or escape while the intro video is
     // playing. Otherwise, F11 or Escape (in fullscreen) toggles fullscreen. ===
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Intro keys are checked first, so Escape during the intro skips the video rather than
        // leaving fullscreen. KeyPreview lets the form see these keys before the focused child
        // does.
        if (isPlayingIntro && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape))
        {
            StartSkipFadeOut();
            e.Handled = true;
            return;
        }
        if (e.KeyCode == Keys.F11) { ToggleFullscreen(); e.Handled = true; }
        else if (e.KeyCode == Keys.Escape && isFullscreen) { ToggleFullscreen(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Walks the whole tree and records bounds, font size and skew or cut size per control. It must
    /// run while controls are still at design size, because a second call after scaling would
    /// record scaled values as the base and compound every later rescale.
    /// </summary>
    void CaptureBaseMetrics(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            int sk = 0;
            if (c is VrSlantButton) sk = ((VrSlantButton)c).Skew;
            else if (c is VrCard) sk = ((VrCard)c).CutSize;

            baseMetrics[c] = new BaseMetric
            {
                Bounds = c.Bounds,
                FontSize = c.Font.Size,
                SkewOrCut = sk
            };
            if (c.HasChildren) CaptureBaseMetrics(c);
        }
    }

    /// <summary>
    /// Each pass recomputes geometry from the stored design values, so repeated fullscreen toggles
    /// never build up rounding errors. Width and height stay at least 1 px.
    /// </summary>
    void ApplyScaleRecursive(Control parent, float s)
    {
        Control[] children = new Control[parent.Controls.Count];
        // Works on a snapshot of the child list so changes to Controls during the pass cannot
        // disturb the loop.
        parent.Controls.CopyTo(children, 0);
        foreach (Control c in children)
        {
            BaseMetric m;
            if (baseMetrics.TryGetValue(c, out m))
            {
                c.Bounds = new Rectangle(
                    (int)Math.Round(m.Bounds.X * s), (int)Math.Round(m.Bounds.Y * s),
                    Math.Max(1, (int)Math.Round(m.Bounds.Width * s)),
                    Math.Max(1, (int)Math.Round(m.Bounds.Height * s)));
                // Fonts have a 6.5 pt floor: 9.5 pt at scale 0.72 gives 6.84 pt, while 8 pt gives
                // 5.76 pt and is raised to 6.5. A new font is made only when the size changes by
                // more than 0.1 pt.
                float scaledFontSize = Math.Max(6.5f, m.FontSize * s);
                if (Math.Abs(c.Font.Size - scaledFontSize) > 0.1f)
                {
                    Font current = c.Font;
                    Font scaled = new Font(current.FontFamily, scaledFontSize, current.Style);
                    c.Font = scaled;
                    ownedScaledFonts.Add(scaled);
                    // The replaced font is disposed only if this method created it, so the
                    // original design fonts are never disposed here.
                    if (ownedScaledFonts.Remove(current))
                    {
                        try { current.Dispose(); } catch { }
                    }
                }

                // Skew has a floor of 4 px and card cut size a floor of 6 px, so shapes keep their
                // slant at small scales.
                if (c is VrSlantButton) ((VrSlantButton)c).Skew = Math.Max(4, (int)Math.Round(m.SkewOrCut * s));
                else if (c is VrCard) ((VrCard)c).CutSize = Math.Max(6, (int)Math.Round(m.SkewOrCut * s));
                else if (c is VrGameTile) ((VrGameTile)c).UiScale = s;
            }
            if (c.HasChildren) ApplyScaleRecursive(c, s);
        }
    }

    /// <summary>
    /// Layout is suspended on both the form and the stage so all bounds changes apply in one pass,
    /// which is then resumed with an immediate layout.
    /// </summary>
    void ToggleFullscreen()
    {
        SuspendLayout();
        stagePanel.SuspendLayout();
        if (!isFullscreen)
        {
            savedNormalBounds = this.Bounds;
            // Fullscreen covers the whole screen, not just the work area, and letterboxes the
            // stage. Example: a 2560x1080 screen gives min(2.286, 1.714) = 1.714, a 1920x1080
            // stage and a 320 px left offset. The scale never drops below 0.75.
            var screen = Screen.FromControl(this).Bounds;
            this.Bounds = screen;
            isFullscreen = true;
            float s = Math.Min(screen.Width / (float)DESIGN_W, screen.Height / (float)DESIGN_H);
            uiScale = Math.Max(0.75f, s);
            int stageW = (int)Math.Round(DESIGN_W * uiScale);
            int stageH = (int)Math.Round(DESIGN_H * uiScale);
            stagePanel.Bounds = new Rectangle(
                (screen.Width - stageW) / 2,
                (screen.Height - stageH) / 2,
                stageW, stageH);
            hubBtnFull.Icon = VrIconKind.Restore;
            ie3BtnFull.Icon = VrIconKind.Restore;
        }
        else
        {
            isFullscreen = false;
            // On exit the scale is recomputed for the current work area; the saved bounds supply
            // only the position, since ClientSize then forces the scaled size.
            uiScale = GetWindowedScale();
            int windowW = (int)Math.Round(DESIGN_W * uiScale);
            int windowH = (int)Math.Round(DESIGN_H * uiScale);
            this.Bounds = savedNormalBounds.Width > 100 ? savedNormalBounds :
                          new Rectangle(this.Left, this.Top, windowW, windowH);
            ClientSize = new Size(windowW, windowH);
            stagePanel.Bounds = new Rectangle(0, 0, windowW, windowH);
            hubBtnFull.Icon = VrIconKind.Maximize;
            ie3BtnFull.Icon = VrIconKind.Maximize;
        }

        ApplyScaleRecursive(stagePanel, uiScale);
        ApplyScaledRoomBoxSize();
        DwmNative.ApplyWindowPolish(Handle, !isFullscreen);
        if (isPlayingIntro && mfPlayer != null)
        {
            // Ask MFPlay to recompute the video rectangle after layout settles,
            // otherwise the video keeps the pre-fullscreen aspect-fit geometry.
            try { mfPlayer.UpdateVideo(); } catch { }
        }
        stagePanel.ResumeLayout(true);
        ResumeLayout(true);

        // Repaint chrome strip + hero so they match the new layout
        hubHeader.Invalidate();
        heroPanel.Invalidate();
        Invalidate(true);
    }

    /// <summary>
    /// Sizes the room code box from its own design numbers. At scale 0.9 the frame is 203x43 and
    /// the text box sits at (5, 8) with size 193x27.
    /// </summary>
    void ApplyScaledRoomBoxSize()
    {
        const int frameW = 226;
        const int innerW = frameW - 12; // Must leave a 6 px inset each side inside the frame
        roomCodeFrame.Size = new Size((int)Math.Round(frameW * uiScale), (int)Math.Round(48f * uiScale));
        // 30 px high text box, inset 6 px horizontally and 9 px vertically.
        txtRoomCode.Location = new Point((int)Math.Round(6f * uiScale), (int)Math.Round(9f * uiScale));
        txtRoomCode.Size = new Size((int)Math.Round(innerW * uiScale), (int)Math.Round(30f * uiScale));
        roomCodeFrame.Invalidate();
    }

    // ================================================================
    // FABRIC BACKGROUND SLANTED GRID PATTERN
    // ================================================================

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Paint subtle slanted background grid over form (outside of stagePanel bounds)
        using (var gp = new Pen(Color.FromArgb(11, 0, 210, 255), 1f))
        {
            // Draws faint diagonal lines every 48 px, each rising Height/2 to the right over the
            // full height. Starting at -Height and running past Width + Height keeps both edges
            // covered.
            for (int s = -this.Height; s < this.Width + this.Height; s += 48)
            {
                g.DrawLine(gp, s, this.Height, s + this.Height / 2, 0);
            }
        }

        // Window border frame
        if (!isFullscreen)
        {
            using (Pen bp = new Pen(Color.FromArgb(115, 0, 210, 255), 1.5f))
            {
                // The -1 keeps the right and bottom edges of the 1.5 px border inside the window.
                g.DrawRectangle(bp, 0, 0, this.Width - 1, this.Height - 1);
            }
        }
    }

    // ================================================================
    // TEXTURE MAPPING LOADERS
    // ================================================================

    static System.Drawing.Bitmap ToFastPArgb(System.Drawing.Image src)
    {
        if (src == null) return null;
        var bmp = new System.Drawing.Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(src, 0, 0, src.Width, src.Height);
        }
        return bmp;
    }

    /// <summary>
    /// GDI+ needs the source stream for the life of an image made from it; reading into memory and
    /// converting to a new bitmap leaves the returned image tied to neither the file nor the
    /// stream.
    /// </summary>
    static System.Drawing.Bitmap LoadFastBitmapUnlocked(string filePath)
    {
        // Read into memory, load, and convert to PArgb instantly (releases file lock)
        byte[] bytes = System.IO.File.ReadAllBytes(filePath);
        using (var ms = new System.IO.MemoryStream(bytes))
        {
            using (var orig = System.Drawing.Image.FromStream(ms))
            {
                return ToFastPArgb(orig);
            }
        }
    }

    /// <summary>
    /// Tries, in order: the cached file in assets/thumbs, an embedded resource named exactly
    /// cardFile, then a resize of the 4K source, which is cached as a JPEG. If none yields an
    /// image, or the outer block throws, it returns fallback.
    /// </summary>
    System.Drawing.Image LoadOrResizeCard(string cardFile, string fourKFile, int maxW, int maxH, bool desatNavy, System.Drawing.Image fallback)
    {
        try
        {
            string thumbsDir = System.IO.Path.Combine(baseDir, "assets", "thumbs");
            string optimizedPath = System.IO.Path.Combine(thumbsDir, cardFile);

            if (System.IO.File.Exists(optimizedPath))
                return LoadFastBitmapUnlocked(optimizedPath);

            // Explicit fallback: try loading embedded resource
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var resStream = asm.GetManifestResourceStream(cardFile))
                {
                    if (resStream != null)
                    {
                        using (var img = System.Drawing.Image.FromStream(resStream))
                        {
                            return ToFastPArgb(img);
                        }
                    }
                }
            }
            catch { }

            // Optimizer not yet run: resize source 4K banner once and save as JPEG.
            string original4K = System.IO.Path.Combine(baseDir, "assets", fourKFile);

            if (System.IO.File.Exists(original4K))
            {
                using (var src = System.Drawing.Image.FromFile(original4K))
                {
                    // The source is stretched to exactly maxW x maxH without keeping its aspect
                    // ratio; TileFlipXY mirrors the edge pixels so bicubic sampling doesn't pull
                    // in dark borders.
                    var bmp = new System.Drawing.Bitmap(maxW, maxH, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                        using (var attr = new System.Drawing.Imaging.ImageAttributes())
                        {
                            attr.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                            if (desatNavy)
                            {
                                // Desaturate the original game art then tint it toward navy.
                                float baseLum = 0.48f;
                                // GDI+ multiplies each input channel by its row and adds the last
                                // row. Pure white becomes about (0.45, 0.50, 0.64), roughly RGB
                                // 115/128/162, and black becomes about 3/5/13, so all art ends up
                                // a dim blue-grey.
                                attr.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new float[][]
                                {
                                    new float[] { 0.28f * baseLum, 0.30f * baseLum, 0.36f * baseLum, 0, 0 },
                                    new float[] { 0.50f * baseLum, 0.54f * baseLum, 0.64f * baseLum, 0, 0 },
                                    new float[] { 0.14f * baseLum, 0.16f * baseLum, 0.22f * baseLum, 0, 0 },
                                    new float[] { 0,    0,    0,    1, 0 },
                                    new float[] { 0.01f, 0.02f, 0.05f, 0, 1 }
                                }));
                            }
                            g.DrawImage(src, new System.Drawing.Rectangle(0, 0, maxW, maxH),
                                0, 0, src.Width, src.Height, System.Drawing.GraphicsUnit.Pixel, attr);
                        }
                    }

                    // Save as JPEG for a smaller, faster cache
                    try
                    {
                        System.IO.Directory.CreateDirectory(thumbsDir);
                        var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                            .FirstOrDefault(c => c.MimeType == "image/jpeg");
                        if (encoder != null)
                        {
                            using (var ep = new System.Drawing.Imaging.EncoderParameters(1))
                            {
                                // Quality 82 for the tinted covers and 85 for the full-color ones.
                                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, desatNavy ? 82L : 85L);
                                // Once saved, the next start takes the first branch and skips the
                                // resize; if saving fails the bitmap is still returned and the
                                // resize repeats on the next start.
                                bmp.Save(optimizedPath, encoder, ep);
                            }
                        }
                    }
                    catch { }

                    return bmp;
                }
            }
        }
        catch { }
        return fallback;
    }

    // Loaded at startup before building the stage UI. If assets/thumbs lacks a card,
    // a 640x360 cache is created from assets/<game>_banner_4k.png.
    void LoadHdAssets()
    {
        // Covers load in tile order; only slots 2 and 4 keep full color and have a fallback image.
        tileCovers[0] = LoadOrResizeCard("ie1_card.jpg",    "ie1_banner_4k.png",    640, 360, true,  null);
        tileCovers[1] = LoadOrResizeCard("ie2_card.jpg",    "ie2_banner_4k.png",    640, 360, true,  null);
        tileCovers[2] = LoadOrResizeCard("ie3_card.jpg",    "ie3_banner_4k.png",    640, 360, false, bannerImg);
        tileCovers[3] = LoadOrResizeCard("iego_card.jpg",   "iego_banner_4k.png",   640, 360, true,  null);
        tileCovers[4] = LoadOrResizeCard("cs_card.jpg",     "cs_banner_4k.png",     640, 360, false, csBannerImg);
        tileCovers[5] = LoadOrResizeCard("galaxy_card.jpg", "galaxy_banner_4k.png", 640, 360, true,  null);

        // Purge old legacy caches from disk to keep the thumbs folder clean
        try
        {
            string thumbsDir = System.IO.Path.Combine(baseDir, "assets", "thumbs");
            if (System.IO.Directory.Exists(thumbsDir))
            {
                // Only these fixed names are removed; each deletion is tried on its own so one
                // locked file does not stop the rest.
                string[] legacy = { "ie1_tile.jpg", "ie2_tile.jpg", "ie3_tile.jpg", "iego_tile.jpg", "cs_tile.jpg", "galaxy_tile.jpg", "victory_road_bg.jpg", "inazuma_tower_bg.jpg" };
                foreach (string l in legacy)
                {
                    string p = System.IO.Path.Combine(thumbsDir, l);
                    if (System.IO.File.Exists(p)) { try { System.IO.File.Delete(p); } catch { } }
                }
            }
        }
        catch { }
    }

     // Hub BGM: hub_bgm.mp3 or bgm.mp3 under assets, else the first mp3/m4a/wav there.
    string FindLauncherBgmPath()
    {
        // Named files win, then the first match returned by the directory listing for mp3, then
        // m4a, then wav. A missing folder or any exception yields null.
        try
        {
            string dir = Path.Combine(baseDir, "assets");
            string[] names = new string[] { Path.Combine(dir, "hub_bgm.mp3"), Path.Combine(dir, "bgm.mp3") };
            foreach (string cand in names) if (File.Exists(cand)) return cand;
            if (Directory.Exists(dir))
            {
                string[] mp = Directory.GetFiles(dir, "*.mp3");
                if (mp.Length > 0) return mp[0];
                string[] m4 = Directory.GetFiles(dir, "*.m4a");
                if (m4.Length > 0) return m4[0];
                // A WAV is a valid fallback if no music has been imported
                string[] wv = Directory.GetFiles(dir, "*.wav");
                if (wv.Length > 0) return wv[0];
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Disabled music or no file both end in a full shutdown. If the same file is already loaded
    /// (compared without case), only the timer is restarted, so the track is not reloaded.
    /// </summary>
    void EnsureBgmStarted()
    {
        if (!bgmEnabled)
        {
            ShutdownBgm();
            return;
        }
        string want = FindLauncherBgmPath();
        if (string.IsNullOrEmpty(want))
        {
            ShutdownBgm();
            return;
        }
        if (bgmPlayer != null && string.Equals(bgmLoadedPath, want, StringComparison.OrdinalIgnoreCase))
        {
            if (bgmTimer != null && !bgmTimer.Enabled) bgmTimer.Start();
            return;
        }
        // Any different file fully releases the old player first, so at most one music player is
        // ever held.
        ShutdownBgm();
        try
        {
            IMFPMediaPlayer created;
            // Autoplay is passed as false and no window handle is given, so this is an audio-only
            // player that stays silent until the volume is set and Play is called.
            int hr = MfPlayNative.MFPCreateMediaPlayer(Path.GetFullPath(want), false, 0, IntPtr.Zero, IntPtr.Zero, out created);
            // On failure bgmPlayer stays null, because ShutdownBgm has already cleared it.
            if (hr != 0 || created == null) return;
            bgmPlayer = created;
            bgmLoadedPath = want;
            bgmCurrentVol = 0f;
            try { bgmPlayer.SetVolume(0f); } catch { } // start silent and ramp up
            try { bgmPlayer.Play(); } catch { }
            if (bgmTimer != null && !bgmTimer.Enabled) bgmTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// Each teardown step has its own try, so a failing Stop or Shutdown does not keep the COM
    /// object from being released. Clearing bgmLoadedPath makes the next EnsureBgmStarted create a
    /// new player.
    /// </summary>
    void ShutdownBgm()
    {
        if (bgmTimer != null && bgmTimer.Enabled) bgmTimer.Stop();
        if (bgmPlayer != null)
        {
            try { bgmPlayer.Stop(); } catch { }
            try { bgmPlayer.Shutdown(); } catch { }
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(bgmPlayer); } catch { }
            bgmPlayer = null;
        }
        bgmLoadedPath = "";
        bgmCurrentVol = 0f;
    }
}
