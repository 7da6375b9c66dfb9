/*
 * Drives the launcher's background music and builds its hub screen. A timer calls TickBgm, which
 * eases the player's volume toward the configured level, or toward silence while an intro plays, a
 * fade runs or a game runs, and restarts the track once it has stopped. ApplyBgmVolumeLive,
 * ToggleBgmOneClick, the header's music button and its volume popup all change the shared
 * bgmEnabled and bgmVolume state, save it with SaveConfig and call RefreshBgmButtons so every
 * registered music button shows the same state. BuildHubView creates the hub panel, its painted
 * header with the window buttons from AddWindowControls, and a 3 x 2 grid of tiles of which two
 * start a game. The banner loaders return an image from the executable's resources or from files
 * near the launcher, or null, and PaintHeaderBand draws the slanted band behind the headers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal partial class IE3V2Launcher : Form
{
    // ────────────────────────────────────────────────────────────────
    // Musique de fond
    // ────────────────────────────────────────────────────────────────
    private void TickBgm()
    {
        // With no player there is nothing to fade, so the timer is stopped and later ticks end
        // here.
        if (bgmPlayer == null)
        {
            if (bgmTimer != null) bgmTimer.Stop();
            return;
        }
        try
        {
            // Music is wanted only when it is enabled, no intro plays, fadeKind is None and
            // runningGameCount is zero or less; in every other case the target is silence.
            bool shouldPlay = bgmEnabled && !isPlayingIntro && fadeKind == FadeKind.None && !(runningGameCount > 0);
            // The target is bgmVolume clamped to 0–1, so an out-of-range saved value never reaches
            // SetVolume.
            float target = shouldPlay ? (float)Math.Max(0d, Math.Min(1d, bgmVolume)) : 0f;
            // Fading in moves 0.022 per tick and fading out 0.06, so music ducks faster than it
            // returns: from 0 to 0.16 takes 8 ticks (seven steps reach 0.154, the eighth is
            // clamped to 0.16), while 0.16 to 0 takes 3 ticks (0.10, 0.04, 0).
            float step = shouldPlay ? 0.022f : 0.06f;
            // A gap of 0.001 or less counts as reached, so SetVolume is not called on every tick
            // once the fade has settled.
            if (Math.Abs(bgmCurrentVol - target) > 0.001f)
            {
                if (bgmCurrentVol < target)
                    bgmCurrentVol = Math.Min(target, bgmCurrentVol + step);
                else
                    bgmCurrentVol = Math.Max(target, bgmCurrentVol - step);
                bgmPlayer.SetVolume(bgmCurrentVol);
            }
            int state;
            // 1 = lecteur arrêté : on relance la boucle
            if (bgmPlayer.GetState(out state) == 0 && state == 1)
            {
                // A zero return is taken as a successful query; the loop is restarted only while
                // music is wanted, so a stopped track stays stopped during an intro, a fade or a
                // running game.
                if (shouldPlay) bgmPlayer.Play();
            }
        }
        catch { }
    }

    /// <summary>
    /// Applies a volume picked on the popup bar or with the mouse wheel. The value is clamped to
    /// 0–1 first; for example 0.98 plus a 0.05 wheel step becomes 1.0.
    /// </summary>
    private void ApplyBgmVolumeLive(double newVol)
    {
        bgmVolume = Math.Max(0d, Math.Min(1d, newVol));
        // Raising the volume above 0.001 while muted turns the music on and starts playback, so
        // dragging the bar up unmutes without a click on the mute button.
        if (bgmVolume > 0.001 && !bgmEnabled)
        {
            bgmEnabled = true;
            EnsureBgmStarted();
        }
        // When the music may sound right now, the level is applied at once instead of through
        // TickBgm's fade, so dragging the bar is heard without lag; in the other states only
        // bgmVolume changes and TickBgm fades to it later.
        if (bgmPlayer != null && bgmEnabled && !isPlayingIntro && runningGameCount <= 0)
        {
            bgmCurrentVol = (float)bgmVolume;
            try { bgmPlayer.SetVolume(bgmCurrentVol); } catch { }
        }
        RefreshBgmButtons();
    }

    /// <summary>
    /// Gives every button in bgmButtons the same icon, colours and tooltip, derived from whether a
    /// track is found and from bgmEnabled and bgmVolume.
    /// </summary>
    private void RefreshBgmButtons()
    {
        bool hasMusic = !string.IsNullOrEmpty(FindLauncherBgmPath());
        // Music counts as playing only when a track exists, it is enabled and the volume is above
        // 0.001, so a zero volume shows the muted icon even while bgmEnabled is true.
        bool playing = hasMusic && bgmEnabled && bgmVolume > 0.001;
        // The shown percentage is rounded to a whole number: a volume of 0.164 shows as 16 %.
        int pct = (int)Math.Round(bgmVolume * 100d);
        string tip = !hasMusic
            ? "Aucune musique .mp3 détectée dans assets\\"
            : playing
                ? "Musique de fond : " + pct + " % — Clic gauche : couper • Clic droit / molette : volume"
                : "Musique coupée (" + pct + " %) — Clic gauche : activer • Clic droit : volume";
        // The list is copied with ToArray, so the loop walks a snapshot of the buttons.
        foreach (VrSlantButton btn in bgmButtons.ToArray())
        {
            btn.Icon = playing ? VrIconKind.Music : VrIconKind.MusicOff;
            btn.ForeColor = playing ? VrStyle.CyanA : Color.FromArgb(148, 170, 202);
            btn.BorderColor = playing ? VrStyle.CyanA : Color.FromArgb(82, 126, 192);
            btn.Invalidate();
            if (uiToolTip != null) uiToolTip.SetToolTip(btn, tip);
        }
    }

    /// <summary>
    /// Does nothing when no track is found. Otherwise flips bgmEnabled and saves the setting before
    /// starting or shutting down playback.
    /// </summary>
    private void ToggleBgmOneClick()
    {
        if (string.IsNullOrEmpty(FindLauncherBgmPath())) return;
        bgmEnabled = !bgmEnabled;
        // Turning music on with a volume of 0.001 or less resets it to 0.16, so the toggle always
        // makes the music audible again.
        if (bgmEnabled && bgmVolume <= 0.001) bgmVolume = 0.16;
        SaveConfig();
        if (bgmEnabled) EnsureBgmStarted();
        else ShutdownBgm();
        RefreshBgmButtons();
    }

    /// <summary>
    /// Opens a small borderless window below the anchor with a mute button, a volume bar and a
    /// percentage label; bgmVolumePopup holds it while it is open, so only one exists at a time.
    /// </summary>
    private void ShowBgmVolumePopup(Control anchor)
    {
        // A second right-click closes the open popup instead of opening another one. When its
        // press has already closed the popup through Deactivate, the release that follows within
        // a double-click time opens nothing.
        if (bgmVolumePopup != null && !bgmVolumePopup.IsDisposed)
        {
            bgmVolumePopup.Close();
            return;
        }
        if ((DateTime.UtcNow - bgmVolumePopupClosedUtc).TotalMilliseconds < SystemInformation.DoubleClickTime) return;

        // The popup is topmost, kept off the taskbar and placed by hand; KeyPreview lets the form
        // see Escape before its child controls do.
        Form pop = new Form
        {
            AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(236, 48),
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = true,
            BackColor = VrStyle.BgDeep,
            KeyPreview = true
        };
        // DoubleBuffered is a protected property, so it is set through reflection to stop the
        // gradient background flickering on repaint.
        typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, pop, new object[] { true });
        // The window polish needs a native handle, so it is applied once the handle is created
        // rather than at construction.
        pop.HandleCreated += delegate { DwmNative.ApplyWindowPolish(pop.Handle, true); };

        // Placement sous le bouton, borné à la zone de travail de l'écran
        Point anchorPt = anchor.PointToScreen(new Point(anchor.Width - pop.ClientSize.Width + 34, anchor.Height + 6));
        Rectangle work = Screen.FromControl(this).WorkingArea;
        // Each coordinate keeps 8 px inside the working area of the screen showing the launcher,
        // so left ranges from work.Left + 8 to work.Right - 244 for the 236 px wide popup.
        int left = Math.Max(work.Left + 8, Math.Min(work.Right - pop.ClientSize.Width - 8, anchorPt.X));
        int top = Math.Max(work.Top + 8, Math.Min(work.Bottom - pop.ClientSize.Height - 8, anchorPt.Y));
        pop.Location = new Point(left, top);

        pop.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush fill = VrStyle.MakeLinearBrush(pop.ClientRectangle, Color.FromArgb(14, 26, 52), Color.FromArgb(8, 15, 32), LinearGradientMode.Vertical))
            {
                g.FillRectangle(fill, pop.ClientRectangle);
            }
            using (Pen border = new Pen(Color.FromArgb(165, VrStyle.CyanA), 1.4f))
            {
                // The border is inset by 1 px and drawn 3 px smaller than the client size, so the
                // whole 1.4 px pen stays inside the window.
                g.DrawRectangle(border, 1, 1, pop.ClientSize.Width - 3, pop.ClientSize.Height - 3);
            }
        };

        VrSlantButton btnMute = new VrSlantButton
        {
            Text = "",
            Icon = bgmEnabled && bgmVolume > 0.001 ? VrIconKind.Music : VrIconKind.MusicOff,
            Location = new Point(8, 10),
            Size = new Size(32, 28),
            Skew = 5,
            ColorA = Color.FromArgb(18, 34, 64),
            ColorB = Color.FromArgb(11, 21, 42),
            BorderColor = bgmEnabled ? VrStyle.CyanA : Color.FromArgb(82, 126, 192),
            ForeColor = bgmEnabled ? VrStyle.CyanA : Color.FromArgb(148, 170, 202)
        };

        // While music is disabled the label and the bar show 0 instead of the stored volume, which
        // is kept for when music is turned back on.
        Label lblPct = new Label
        {
            Text = (int)Math.Round((bgmEnabled ? bgmVolume : 0d) * 100d) + " %",
            Location = new Point(182, 13),
            Size = new Size(46, 22),
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Consolas", 9f, FontStyle.Bold),
            ForeColor = VrStyle.GoldA,
            BackColor = Color.Transparent
        };

        VrVolumeBar bar = new VrVolumeBar
        {
            Location = new Point(46, 11),
            Size = new Size(134, 26),
            Value = (float)(bgmEnabled ? bgmVolume : 0d)
        };

        // ApplyBgmVolumeLive may turn music on as a side effect, so the mute button's look is
        // recomputed from the resulting state rather than from v.
        bar.VolumeChanged += delegate(float v)
        {
            ApplyBgmVolumeLive(v);
            bool on = bgmEnabled && bgmVolume > 0.001;
            btnMute.Icon = on ? VrIconKind.Music : VrIconKind.MusicOff;
            btnMute.ForeColor = on ? VrStyle.CyanA : Color.FromArgb(148, 170, 202);
            btnMute.BorderColor = on ? VrStyle.CyanA : Color.FromArgb(82, 126, 192);
            btnMute.Invalidate();
            lblPct.Text = (int)Math.Round(bgmVolume * 100d) + " %";
        };

        // ToggleBgmOneClick returns without change when no track is found; the button, bar and
        // label are resynced from the actual state in either case.
        btnMute.Click += delegate
        {
            ToggleBgmOneClick();
            bool on = bgmEnabled && bgmVolume > 0.001;
            btnMute.Icon = on ? VrIconKind.Music : VrIconKind.MusicOff;
            btnMute.ForeColor = on ? VrStyle.CyanA : Color.FromArgb(148, 170, 202);
            btnMute.BorderColor = on ? VrStyle.CyanA : Color.FromArgb(82, 126, 192);
            btnMute.Invalidate();
            // When muted the bar drops to 0 while bgmVolume keeps its value, so unmuting restores
            // the previous level, or 0.16 if it was near zero.
            bar.Value = (float)(on ? bgmVolume : 0d);
            lblPct.Text = (int)Math.Round((on ? bgmVolume : 0d) * 100d) + " %";
        };

        // A click anywhere else closes the popup; when the same right-click press causes this
        // close, the double-click-time guard stops its release from reopening it.
        pop.Deactivate += delegate
        {
            SaveConfig();
            try { pop.Close(); } catch { }
        };
        pop.KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                SaveConfig();
                pop.Close();
                e.Handled = true;
            }
        };
        // Every way of closing ends here: the volume is saved, the field is cleared so the next
        // right-click opens a new popup, and the close time feeds the reopen guard.
        pop.FormClosed += delegate
        {
            SaveConfig();
            bgmVolumePopup = null;
            bgmVolumePopupClosedUtc = DateTime.UtcNow;
        };

        pop.Controls.AddRange(new Control[] { btnMute, bar, lblPct });
        bgmVolumePopup = pop;
        pop.Show(this);
    }

    /// <summary>
    /// Lets the header drag the window: releasing the mouse capture and sending WM_NCLBUTTONDOWN
    /// with HTCAPTION makes Windows run its own move loop as if the title bar had been pressed.
    /// Nothing happens in fullscreen.
    /// </summary>
    private void DragWindow(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && !isFullscreen)
        {
            ReleaseCapture();
            SendMessage(this.Handle, 0xA1, 0x2, 0); // WM_NCLBUTTONDOWN, HTCAPTION
        }
    }

    // ────────────────────────────────────────────────────────────────
    // Chargement des bannières
    // ────────────────────────────────────────────────────────────────
    private Image LoadEmbeddedBanner()
    {
        // 1) Ressource intégrée dans l'EXE (banner.jpg)
        try
        {
            // Returns the first image found, in this order: the embedded banner.jpg resource,
            // assets\ie3_banner.jpg, launcher_banner.jpg beside the launcher, then
            // launcher_banner.jpg in the parent folder; null when none loads.
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("banner.jpg"))
            {
                if (s != null)
                {
                    // A GDI+ image read from a stream needs that stream for its lifetime, so it is
                    // converted by ToFastPArgb before the using blocks dispose the temporary image
                    // and the stream.
                    using (Image tmp = Image.FromStream(s))
                    {
                        return ToFastPArgb(tmp);
                    }
                }
            }
        }
        catch { /* fallback disque */ }

        // 2) Fallback sur le dossier du lanceur
        try
        {
            // An exception in any of these lookups abandons the remaining candidates, and the
            // method returns null.
            string assetsBanner = Path.Combine(baseDir, "assets", "ie3_banner.jpg");
            if (File.Exists(assetsBanner)) return LoadFastBitmapUnlocked(assetsBanner);
            string local = Path.Combine(baseDir, "launcher_banner.jpg");
            if (File.Exists(local)) return LoadFastBitmapUnlocked(local);
            string parent = Path.GetFullPath(Path.Combine(baseDir, "..", "launcher_banner.jpg"));
            if (File.Exists(parent)) return LoadFastBitmapUnlocked(parent);
        }
        catch { }

        return null;
    }

    /// <summary>
    /// The order is the reverse of the other banner's: cs_banner.jpg on disk (assets folder,
    /// launcher folder, then the folder from GetCsDir) wins over the embedded resource, so a file
    /// placed beside the launcher overrides the built-in image.
    /// </summary>
    private Image LoadChronoStonesBanner()
    {
        // 1) Priorité : fichiers cs_banner.jpg sur disque
        try
        {
            // The array is built inside the try, so an exception from GetCsDir skips all disk
            // candidates and goes straight to the embedded resource.
            string[] csPaths = new string[]
            {
                Path.Combine(baseDir, "assets", "cs_banner.jpg"),
                Path.Combine(baseDir, "cs_banner.jpg"),
                Path.Combine(GetCsDir(), "cs_banner.jpg")
            };
            foreach (string p in csPaths)
            {
                if (File.Exists(p)) return LoadFastBitmapUnlocked(p);
            }
        }
        catch { }

        // 2) Ressource intégrée dans l'EXE du lanceur (cs_banner.jpg)
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("cs_banner.jpg"))
            {
                if (s != null)
                {
                    using (Image tmp = Image.FromStream(s))
                    {
                        return ToFastPArgb(tmp);
                    }
                }
            }
        }
        catch { }

        // Neither source gave an image.
        return null;
    }

    /// <summary>
    /// Lays the header buttons out around rightX. The seven square buttons are 34 px wide at a 38
    /// px pitch, so the close button spans 1068–1102 in the 1118 px header, with the update button
    /// (562–736) and the invite button (742–834) to their left. The maximize/restore button goes
    /// back to the caller through fullBtn.
    /// </summary>
    private void AddWindowControls(Panel header, out VrSlantButton fullBtn)
    {
        int rightX = 954;

        // Bouton statut de mise à jour
        VrSlantButton btnUpdate = new VrSlantButton
        {
            Text = "À JOUR",
            Icon = VrIconKind.Check,
            Location = new Point(rightX - 392, 10),
            Size = new Size(174, 28),
            Skew = 6,
            ColorA = Color.FromArgb(18, 40, 74),
            ColorB = Color.FromArgb(12, 26, 52),
            BorderColor = Color.FromArgb(72, 128, 178),
            ForeColor = Color.FromArgb(170, 228, 205),
            Font = new Font("Segoe UI", 7.8f, FontStyle.Bold | FontStyle.Italic)
        };
        btnUpdate.Click += delegate { OnUpdateButtonClick(); };
        updateButtons.Add(btnUpdate);

        // Bouton Discord
        VrSlantButton btnDiscord = new VrSlantButton
        {
            Text = "DISCORD",
            Location = new Point(rightX - 212, 10),
            Size = new Size(92, 28),
            Skew = 6,
            ColorA = Color.FromArgb(76, 88, 208),
            ColorB = Color.FromArgb(52, 62, 162),
            BorderColor = Color.FromArgb(138, 152, 248),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.1f, FontStyle.Bold | FontStyle.Italic)
        };
        // Opens the invite address through the shell so the default browser handles it; a failure
        // to launch is ignored.
        btnDiscord.Click += delegate { try { Process.Start(new ProcessStartInfo("https://discord.gg/example") { UseShellExecute = true }); } catch { } };

        // Bouton Volume / Musique (icône de note de musique) — 1er clic: coupe/active, clic droit/molette: volume
        Color muteA = Color.FromArgb(18, 34, 64);
        Color muteB = Color.FromArgb(11, 21, 42);
        Color muteBorder = Color.FromArgb(82, 126, 192);
        Color muteFore = Color.FromArgb(222, 238, 255);
        VrSlantButton btnBgm = new VrSlantButton
        {
            Text = "",
            Icon = VrIconKind.Music,
            Location = new Point(rightX - 114, 10),
            Size = new Size(34, 28),
            Skew = 6,
            ColorA = muteA,
            ColorB = muteB,
            BorderColor = VrStyle.CyanA,
            ForeColor = VrStyle.CyanA,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        btnBgm.Click += delegate { ToggleBgmOneClick(); };
        // The right button acts on release, not press, so a press can first close an open popup
        // through Deactivate, and the popup's reopen guard then ignores this release.
        btnBgm.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ShowBgmVolumePopup(btnBgm); };
        btnBgm.MouseWheel += delegate(object s, MouseEventArgs e)
        {
            // Each wheel notch changes the volume by 5 %, clamped to 0–100 %, and is saved
            // immediately. While muted only a notch up turns the music back on; a notch down
            // leaves it muted.
            double delta = e.Delta > 0 ? 0.05 : -0.05; if (delta > 0 || bgmEnabled) ApplyBgmVolumeLive(bgmVolume + delta); SaveConfig();
        };
        // No tooltip is set here; RefreshBgmButtons sets it for every button in bgmButtons along
        // with the icon and colours.
        bgmButtons.Add(btnBgm);

        // Bouton Patch Notes (notes de version) — avec le gold du jeu
        VrSlantButton btnPatchNotes = new VrSlantButton
        {
            Text = "",
            Icon = VrIconKind.Notes,
            Location = new Point(rightX - 76, 10),
            Size = new Size(34, 28),
            Skew = 6,
            ColorA = muteA,
            ColorB = muteB,
            BorderColor = muteBorder,
            ForeColor = VrStyle.GoldA,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        btnPatchNotes.Click += delegate { ShowPatchNotesDialog(); };
        uiToolTip.SetToolTip(btnPatchNotes, "Nouveautés & Notes de version");

        // Bouton Paramètres (settings)
        VrSlantButton btnSettings = new VrSlantButton
        {
            Text = "",
            Icon = VrIconKind.Gear,
            Location = new Point(rightX - 38, 10),
            Size = new Size(34, 28),
            Skew = 6,
            ColorA = muteA,
            ColorB = muteB,
            BorderColor = muteBorder,
            ForeColor = muteFore,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        btnSettings.Click += delegate { ShowSettingsDialog(); };
        uiToolTip.SetToolTip(btnSettings, "Paramètres du launcher");

        // Bouton Actualiser (refresh)
        VrSlantButton btnRefresh = new VrSlantButton
        {
            Text = "",
            Icon = VrIconKind.Refresh,
            Location = new Point(rightX + 0, 10),
            Size = new Size(34, 28),
            Skew = 6,
            ColorA = muteA,
            ColorB = muteB,
            BorderColor = muteBorder,
            ForeColor = muteFore,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        // Starts both the relay ping and an update check; neither call is awaited by this handler.
        btnRefresh.Click += delegate { PingRelayAsync(); CheckUpdatesAsync(false); };
        uiToolTip.SetToolTip(btnRefresh, "Rafraîchir le ping et vérifier les mises à jour");

        // Bouton Min
        VrSlantButton btnMin = new VrSlantButton
        {
            Text = "",
            Icon = VrIconKind.Minimize,
            Location = new Point(rightX + 38, 10),
            Size = new Size(34, 28),
            Skew = 6,
            ColorA = muteA,
            ColorB = muteB,
            BorderColor = muteBorder,
            ForeColor = muteFore,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        btnMin.Click += delegate { this.WindowState = FormWindowState.Minimized; };

        // Bouton Max / Restore
        fullBtn = new VrSlantButton
        {
            Text = "",
            Icon = VrIconKind.Maximize,
            Location = new Point(rightX + 76, 10),
            Size = new Size(34, 28),
            Skew = 6,
            ColorA = muteA,
            ColorB = muteB,
            BorderColor = muteBorder,
            ForeColor = muteFore,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        fullBtn.Click += delegate { ToggleFullscreen(); };

        // Bouton Fermer (style rouge discret)
        VrSlantButton btnClose = new VrSlantButton
        {
            Text = "",
            Icon = VrIconKind.Close,
            Location = new Point(rightX + 114, 10),
            Size = new Size(34, 28),
            Skew = 6,
            ColorA = Color.FromArgb(72, 24, 40),
            ColorB = Color.FromArgb(46, 14, 26),
            BorderColor = Color.FromArgb(208, 72, 96),
            ForeColor = Color.FromArgb(255, 198, 210),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        btnClose.Click += delegate { this.Close(); };

        header.Controls.AddRange(new Control[] { btnUpdate, btnDiscord, btnBgm, btnPatchNotes, btnSettings, btnRefresh, btnMin, fullBtn, btnClose });
    }

    /// <summary>
    /// Builds the hub panel at design size inside stagePanel, then its header with the window
    /// buttons, then six game tiles.
    /// </summary>
    private void BuildHubView()
    {
        hubPanel = new Panel { Location = new Point(0, 0), Size = new Size(DESIGN_W, DESIGN_H), BackColor = Color.Transparent };
        typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, hubPanel, new object[] { true });
        stagePanel.Controls.Add(hubPanel);

        // The header is a transparent panel painted by HubHeader_Paint; pressing it drags the
        // window and double-clicking toggles fullscreen.
        hubHeader = new Panel { Location = new Point(1, 1), Size = new Size(1118, 114), BackColor = Color.Transparent };
        typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, hubHeader, new object[] { true });
        hubHeader.Paint += new PaintEventHandler(HubHeader_Paint);
        hubHeader.MouseDown += new MouseEventHandler(DragWindow);
        hubHeader.DoubleClick += delegate { ToggleFullscreen(); };
        hubPanel.Controls.Add(hubHeader);

        AddWindowControls(hubHeader, out hubBtnFull);

        // Génération des tuiles (grille 3 x 2)
        string[] epNums = new string[] { "01", "02", "03", "04", "05", "06" };
        string[] titles = new string[] { 
            "INAZUMA ELEVEN", "INAZUMA ELEVEN 2", "INAZUMA ELEVEN 3", 
            "INAZUMA ELEVEN GO", "INAZUMA ELEVEN GO 2", "INAZUMA ELEVEN GO 3" 
        };
        string[] subtitles = new string[] {
            "Les Débuts de Raimon", 
            "Tempête de Feu / Glace", 
            "Les Ogres Attaquent !",
            "Lumière / Ombre", 
            "Chrono Stones", 
            "Galaxy"
        };
        Color[] colors = new Color[] {
            Color.FromArgb(0, 175, 255), 
            Color.FromArgb(90, 215, 255), 
            VrStyle.GoldA, 
            Color.FromArgb(255, 198, 70), 
            Color.FromArgb(55, 225, 165), 
            Color.FromArgb(145, 130, 255)
        };

        // Tiles sit at a 361 px horizontal and 246 px vertical pitch from (28, 132): columns start
        // at x 28, 389 and 750, the last ending at 1092, and rows at y 132 and 378, the lower
        // ending at 606.
        int tileW = 342;
        int tileH = 228;
        int spacingX = 19;
        int spacingY = 18;
        int originX = 28;
        int originY = 132;

        for (int i = 0; i < 6; i++)
        {
            // i % 3 gives the column and i / 3 the row; for example i = 4 gives column 1, row 1,
            // placed at (389, 378).
            int col = i % 3;
            int row = i / 3;
            // Only index 2 (isIE3) and index 4 (isCS) are available, get a hand cursor and a click
            // handler; the other four tiles are shown but do nothing when clicked.
            bool isIE3 = (i == 2);
            bool isCS = (i == 4);

            // A cover from tileCovers[i] wins; otherwise the two playable tiles fall back to
            // bannerImg or csBannerImg and the rest get none. Tile 4's subtitle is replaced by a
            // fixed text.
            VrGameTile tile = new VrGameTile
            {
                EpisodeNumber = epNums[i],
                GameTitle = titles[i],
                GameSubtitle = isCS ? "Chrono Stones — Coop Online 60 FPS" : subtitles[i],
                AccentColor = colors[i],
                Available = isIE3 || isCS,
                CoverImage = (tileCovers[i] != null ? tileCovers[i] : (isIE3 ? bannerImg : (isCS ? csBannerImg : null))),
                Location = new Point(originX + col * (tileW + spacingX), originY + row * (tileH + spacingY)),
                Size = new Size(tileW, tileH),
                Cursor = (isIE3 || isCS) ? Cursors.Hand : Cursors.Default
            };
            // The flag passed to StartGameIntroTransition tells the two playable tiles apart:
            // false for index 2, true for index 4.
            if (isIE3) tile.Click += delegate { StartGameIntroTransition(false); };
            else if (isCS) tile.Click += delegate { StartGameIntroTransition(true); };

            gameTiles[i] = tile;
            hubPanel.Controls.Add(tile);
        }
    }

    /// <summary>
    /// Paints the hub header: the shared band with no banner and a gold underline start, the title
    /// with a drop shadow, the gold subtitle and the online pill, with every size multiplied by
    /// uiScale.
    /// </summary>
    private void HubHeader_Paint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        int w = hubHeader.Width;
        int h = hubHeader.Height;
        float s = uiScale;

        PaintHeaderBand(g, w, h, s, null, VrStyle.GoldA);

        // Titre principal
        using (Font logo = new Font("Segoe UI", 24 * s, FontStyle.Bold | FontStyle.Italic))
        {
            // The title is drawn twice, first in 135-alpha black shifted 2 px right and down
            // (scaled), then in white on top, which gives the drop shadow.
            VrStyle.DrawCleanText(g, "INAZUMA ELEVEN", logo, new RectangleF(30 * s, 16 * s, 560 * s, 44 * s), Color.FromArgb(135, 0, 0, 0), StringAlignment.Near, StringAlignment.Near, false);
            VrStyle.DrawCleanText(g, "INAZUMA ELEVEN", logo, new RectangleF(28 * s, 14 * s, 560 * s, 44 * s), Color.White, StringAlignment.Near, StringAlignment.Near, false);
        }

        // Sous-titre
        using (Font logoSub = new Font("Segoe UI", 10.5f * s, FontStyle.Bold | FontStyle.Italic))
        {
            VrStyle.DrawCleanText(g, "CHOISISSEZ VOTRE JEU", logoSub, new RectangleF(32 * s, 62 * s, 440 * s, 24 * s), VrStyle.GoldA, StringAlignment.Near, StringAlignment.Near, false);
        }

        DrawOnlinePill(g, w, s);
    }

    /// <summary>
    /// The slanted header band shared by the hub and the game view, with an optional banner behind
    /// it and an underline starting from lineColor.
    /// </summary>
    private void PaintHeaderBand(Graphics g, int w, int h, float s, Image banner, Color lineColor)
    {
        // Bandeau en biseau avec petite encoche à droite
        int notchW = (int)Math.Round(18f * s);
        int line = (int)Math.Round(2f * s);
        // The band's bottom edge slants up to the right: at scale 1 with h = 114, notchW is 18 and
        // line is 2, so the bottom runs from (0, 112) to (w, 96).
        Point[] chevron = new Point[]
        {
            new Point(0, 0),
            new Point(w, 0),
            new Point(w, h - notchW),
            new Point(0, h - line)
        };
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddPolygon(chevron);
            // Everything drawn until ResetClip stays inside that shape.
            g.SetClip(path);

            using (LinearGradientBrush fill = VrStyle.MakeLinearBrush(new Rectangle(0, 0, w, h), Color.FromArgb(14, 26, 54), Color.FromArgb(8, 15, 32), LinearGradientMode.Horizontal))
            {
                g.FillRectangle(fill, 0, 0, w, h);
            }
            if (banner != null)
            {
                // Cover-crop the banner to the header strip, then shade it so the title stays readable.
                float srcH = Math.Min(banner.Height, banner.Width * (float)h / w);
                // Only a strip of the banner with the header's aspect ratio is used, starting 35 %
                // of the way down the spare height; for a 1920 x 1080 banner in a 1118 x 114
                // header, srcH is about 195.8 px and the strip starts near y 309.5.
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(banner, new RectangleF(0, 0, w, h), new RectangleF(0, (banner.Height - srcH) * 0.35f, banner.Width, srcH), GraphicsUnit.Pixel);
                // The shade is nearly opaque on the left (alpha 238) and lighter on the right
                // (150), so the title area stays readable while more banner shows on the right.
                using (LinearGradientBrush shade = VrStyle.MakeLinearBrush(new Rectangle(0, 0, w, h), Color.FromArgb(238, 8, 15, 32), Color.FromArgb(150, 8, 15, 32), LinearGradientMode.Horizontal))
                {
                    g.FillRectangle(shade, 0, 0, w, h);
                }
            }
            // A faint cyan parallelogram, 40 px wide at scale 1, leans from near the right end at
            // the top toward the left at the bottom.
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(24, VrStyle.CyanA)))
            {
                g.FillPolygon(accent, new Point[]
                {
                    new Point(w - (int)(260 * s), 0), new Point(w - (int)(220 * s), 0),
                    new Point(w - (int)(280 * s), h), new Point(w - (int)(320 * s), h)
                });
            }
            // The clip is reset before the underline, so the line drawn along the band's lower
            // edge is not cut off by it.
            g.ResetClip();
        }

        // The underline follows the slanted edge, going from gold (the game's accent in its view)
        // at the left to cyan at the right.
        using (LinearGradientBrush underline = VrStyle.MakeLinearBrush(new Point(0, h), new Point(w, h - notchW), lineColor, VrStyle.CyanA))
        using (Pen linePen = new Pen(underline, Math.Max(2.5f, 3f * s)))
        {
            // The pen is 3 px times the scale but never thinner than 2.5 px.
            g.DrawLine(linePen, 0, h - line, w, h - notchW);
        }
    }
}
