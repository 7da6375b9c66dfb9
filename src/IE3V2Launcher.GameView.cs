/*
 * Builds the game screen once into ie3Panel on stagePanel, in fixed design pixels inside a
 * DESIGN_W by DESIGN_H area. Every button writes shared fields such as currentTab, selectedDiff,
 * voicesEnabled or the room codes, then calls ApplyTabUI, RefreshPills, UpdateKickOffText or
 * SaveConfig. The Host and Join tabs share one room code box. OnRoomCodeTyped sanitises each
 * change and stores it in hostRoomCode or joinRoomCode by tab, and CopyOrPasteRoomCode copies in
 * Host mode but pastes in Join mode. The paint handlers multiply their own sizes by uiScale.
 * HeroPanel_Paint picks its texts and banner from activeGameIsCS.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Windows.Forms;

internal partial class IE3V2Launcher : Form
{
    // Game view (IE3 or Chrono Stones, by activeGameIsCS): header, mode/connection column on the
    // left, player settings column on the right. Texts and colours that depend on the tab are set
    // by ApplyTabUI, RefreshPills and RefreshRomAlertButton.
    private void BuildIE3View()
    {
        ie3Panel = new Panel { Location = new Point(0, 0), Size = new Size(DESIGN_W, DESIGN_H), BackColor = Color.Transparent };
        // DoubleBuffered is a protected property, so it is set through reflection on this
        // custom-drawn, transparent panel.
        typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, ie3Panel, new object[] { true });
        stagePanel.Controls.Add(ie3Panel);

        heroPanel = new Panel { Location = new Point(1, 1), Size = new Size(1118, 114), BackColor = Color.Transparent };
        typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, heroPanel, new object[] { true });
        // The header paints itself, drags the window on mouse down and toggles fullscreen on
        // double click.
        heroPanel.Paint += new PaintEventHandler(HeroPanel_Paint);
        heroPanel.MouseDown += new MouseEventHandler(DragWindow);
        heroPanel.DoubleClick += delegate { ToggleFullscreen(); };
        ie3Panel.Controls.Add(heroPanel);
        // The fullscreen button made here comes back through the out parameter into ie3BtnFull.
        AddWindowControls(heroPanel, out ie3BtnFull);

        VrSlantButton btnBack = MakeDarkButton("RETOUR", VrIconKind.Back, new Rectangle(22, 10, 112, 28));
        btnBack.Click += delegate { OpenHubView(); };
        uiToolTip.SetToolTip(btnBack, "Retour au choix du jeu");
        heroPanel.Controls.Add(btnBack);

        // ── Left column: launch mode + connection ──
        tabHost = MakeTab("HÉBERGER", 24, TabMode.Host);
        // The tabs sit 178 px apart (24, 202, 380) and are each 168 wide, leaving 10 px gaps.
        // MakeTab adds each tab to ie3Panel itself.
        tabJoin = MakeTab("REJOINDRE", 202, TabMode.Join);
        tabSolo = MakeTab("SOLO", 380, TabMode.Solo);

        // y 184 places the card 10 px under the tabs (132 + 42 + 10).
        cardConn = new VrCard { Location = new Point(24, 184), Size = new Size(524, 168), AccentColor = VrStyle.CyanA };
        ie3Panel.Controls.Add(cardConn);

        lblConnHeader = MakeLabel("", new Rectangle(20, 16, 340, 26), 12f, FontStyle.Bold | FontStyle.Italic, VrStyle.GoldA);

        VrSlantButton btnDualTest = MakeDarkButton("TEST 2 FENÊTRES", VrIconKind.None, new Rectangle(376, 16, 128, 26));
        btnDualTest.Font = new Font("Segoe UI", 7.6f, FontStyle.Bold | FontStyle.Italic);
        btnDualTest.Click += delegate { LaunchLocalDualTest(); };
        uiToolTip.SetToolTip(btnDualTest, "Lance l'hôte et l'invité sur ce PC pour tester la coop");

        // Never shown and checked by default, so code reading chkUseRelay.Checked sees true unless
        // something else changes it.
        chkUseRelay = new CheckBox { Checked = true, Visible = false, Location = new Point(0, 0) };
        lblRoomCaption = MakeLabel("CODE DE LA SALLE", new Rectangle(20, 56, 300, 18), 8.5f, FontStyle.Bold | FontStyle.Italic, Color.FromArgb(150, 184, 226));

        roomCodeFrame = new Panel { Location = new Point(20, 78), Size = new Size(226, 48), BackColor = Color.Transparent };
        // The path is inset by 1 px and shrunk by 3 so the 1.4 px border stays inside the panel.
        // The corner cut scales with uiScale.
        roomCodeFrame.Paint += delegate(object s, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(1f, 1f, roomCodeFrame.Width - 3f, roomCodeFrame.Height - 3f);
            using (GraphicsPath gp = VrStyle.CutCornerRectF(r, 9f * uiScale))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(8, 14, 30)))
            using (Pen border = new Pen(Color.FromArgb(210, VrStyle.GoldA), 1.4f))
            {
                e.Graphics.FillPath(fill, gp);
                e.Graphics.DrawPath(border, gp);
            }
        };
        // The back colour matches the frame's fill (8, 14, 30) so the borderless box blends in.
        // MaxLength and upper casing limit typing only, so text set in code passes through
        // OnRoomCodeTyped alone.
        txtRoomCode = new TextBox
        {
            Location = new Point(6, 9), Size = new Size(214, 30), BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(8, 14, 30), ForeColor = VrStyle.GoldA, TextAlign = HorizontalAlignment.Center,
            Font = new Font("Consolas", 16f, FontStyle.Bold), MaxLength = 12, CharacterCasing = CharacterCasing.Upper
        };
        // Every change to Text runs this handler, including changes made in code.
        txtRoomCode.TextChanged += delegate { OnRoomCodeTyped(); };
        roomCodeFrame.Controls.Add(txtRoomCode);
        cardConn.Controls.Add(roomCodeFrame);

        btnNewCode = MakeDarkButton("NOUVEAU", VrIconKind.None, new Rectangle(256, 84, 120, 36));
        btnNewCode.Click += delegate
        {
            // Host: draw a fresh code. Join: clear the typed one. The text handler keeps the fields in step.
            if (copyFeedbackTimer != null) copyFeedbackTimer.Stop();
            // Any pending "COPIÉ" feedback is cancelled first, so a fresh code never shows as
            // already copied.
            ResetCopyButtonVisual();
            txtRoomCode.Text = (currentTab == TabMode.Host) ? GenerateRoomCode() : "";
        };
        btnCopyCode = MakeDarkButton("COPIER", VrIconKind.None, new Rectangle(384, 84, 120, 36));
        btnCopyCode.Click += delegate { CopyOrPasteRoomCode(); };
        // The tick stops its own timer, so the copy feedback lasts one 1400 ms interval.
        copyFeedbackTimer = new System.Windows.Forms.Timer { Interval = 1400 };
        copyFeedbackTimer.Tick += delegate { copyFeedbackTimer.Stop(); ResetCopyButtonVisual(); };

        // Direct IP fields are kept for the config and the launch code; ApplyTabUI keeps them hidden.
        lblDirectCaption = MakeLabel("IP DIRECTE (IP / PORT)", new Rectangle(20, 134, 200, 18), 8.5f, FontStyle.Bold, Color.FromArgb(150, 184, 226));
        txtDirectIp = new TextBox { Location = new Point(220, 132), Size = new Size(170, 22), BackColor = Color.FromArgb(10, 18, 36), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        txtDirectPort = new TextBox { Location = new Point(398, 132), Size = new Size(70, 22), BackColor = Color.FromArgb(10, 18, 36), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };

        // Covers the same area as the room code controls, from y 58 to 148, and starts hidden.
        lblSoloBanner = MakeLabel("Partie en solo sur ta sauvegarde active.\nAucun code de salle : choisis ta difficulté puis lance le match !",
            new Rectangle(20, 58, 484, 90), 10f, FontStyle.Bold | FontStyle.Italic, Color.FromArgb(205, 225, 250));
        lblSoloBanner.Visible = false;

        // roomCodeFrame was added earlier; this adds the rest, hidden helpers included.
        cardConn.Controls.AddRange(new Control[] { lblConnHeader, btnDualTest, chkUseRelay, lblRoomCaption, btnNewCode, btnCopyCode, lblDirectCaption, txtDirectIp, txtDirectPort, lblSoloBanner });

        // Save tools of the active game.
        VrSlantButton btnSaves = MakeDarkButton("GÉRER LES SAUVEGARDES", VrIconKind.Edit, new Rectangle(24, 366, 212, 36));
        btnSaves.Click += delegate { ShowSavesManagerDialog(); };
        // With 8 px gaps, the three save buttons span 24 to 548 (212 + 148 + 148 + 16 = 524), the
        // same width as cardConn.
        VrSlantButton btnSaveDir = MakeDarkButton("DOSSIER SAVE", VrIconKind.Folder, new Rectangle(244, 366, 148, 36));
        btnSaveDir.Click += delegate { OpenSaveFolder(); };
        VrSlantButton btnBackups = MakeDarkButton("BACKUPS", VrIconKind.Folder, new Rectangle(400, 366, 148, 36));
        btnBackups.Click += delegate { OpenBackupsFolder(); };
        uiToolTip.SetToolTip(btnBackups, "Ouvrir le dossier des sauvegardes automatiques");

        // Starts hidden, with the same width as cardConn.
        btnMissingRom = new VrSlantButton
        {
            Text = "SÉLECTIONNER LA ROM IE3 (.3DS)", Icon = VrIconKind.Warning,
            Location = new Point(24, 418), Size = new Size(524, 44), Skew = 12, Visible = false,
            ColorA = Color.FromArgb(122, 24, 46), ColorB = Color.FromArgb(74, 14, 30),
            BorderColor = VrStyle.RedA, ForeColor = Color.White,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold | FontStyle.Italic)
        };
        btnMissingRom.Click += delegate { PickActiveGameRom(); };

        // 72 px tall at y 520, so its bottom lines up with btnKickOff at 592.
        lblStatus = MakeLabel("", new Rectangle(26, 520, 520, 72), 9.5f, FontStyle.Bold | FontStyle.Italic, Color.FromArgb(170, 200, 236));
        lblStatus.TextAlign = ContentAlignment.MiddleLeft;

        ie3Panel.Controls.AddRange(new Control[] { btnSaves, btnSaveDir, btnBackups, btnMissingRom, lblStatus });

        // ── Right column: player, difficulty, voices ──
        cardSettings = new VrCard { Location = new Point(572, 132), Size = new Size(524, 372), AccentColor = VrStyle.GoldA };
        ie3Panel.Controls.Add(cardSettings);

        Label lblNickCaption = MakeLabel("PSEUDO EN JEU", new Rectangle(20, 16, 240, 18), 8.5f, FontStyle.Bold | FontStyle.Italic, VrStyle.CyanA);
        VrCard nickFrame = new VrCard { Location = new Point(20, 38), Size = new Size(250, 40), FillColor = Color.FromArgb(10, 18, 36), BorderColor = Color.FromArgb(72, 108, 164), AccentColor = Color.Transparent, CutSize = 9 };
        // MaxLength 16 caps the typed nickname.
        txtNick = new TextBox
        {
            Location = new Point(12, 9), Size = new Size(226, 24), BorderStyle = BorderStyle.None, MaxLength = 16,
            BackColor = Color.FromArgb(10, 18, 36), ForeColor = VrStyle.GoldA, Font = new Font("Segoe UI", 11.5f, FontStyle.Bold)
        };
        nickFrame.Controls.Add(txtNick);

        chkAutoBackup = new VrCheckBox
        {
            Text = "Backup auto avant lancement", Checked = true, CheckAccent = VrStyle.CyanA,
            Location = new Point(286, 48), Size = new Size(224, 24), ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        // Click (not CheckedChanged) so that LoadConfig setting the box does not save mid-load.
        chkAutoBackup.Click += delegate { SaveConfig(); };
        uiToolTip.SetToolTip(chkAutoBackup, "Copie la sauvegarde active avant chaque partie (5 gardées)");
        // A hidden, unchecked box whose Checked value stays false unless code changes it.
        chkWifi = new CheckBox { Checked = false, Visible = false, Location = new Point(0, 0) };

        Label lblDiffCaption = MakeLabel("DIFFICULTÉ", new Rectangle(20, 98, 240, 18), 8.5f, FontStyle.Bold | FontStyle.Italic, VrStyle.CyanA);
        string[] diffNames = { "NORMAL", "DIFFICILE", "HARDCORE" };
        // Buttons sit at x 20, 184 and 348 with width 156, so the last ends at 504, inside the
        // 524-wide card.
        for (int i = 0; i < 3; i++)
        {
            // A for loop shares one i across iterations, so without this copy each delegate would
            // see i after the loop, 3, and set an invalid difficulty.
            int idx = i;
            diffButtons[i] = new VrSlantButton
            {
                Text = diffNames[i], Location = new Point(20 + i * 164, 120), Size = new Size(156, 36), Skew = 10,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic)
            };
            // The order matters: the field is set first, RefreshPills then reflects it, and
            // SaveConfig stores it.
            diffButtons[i].Click += delegate { selectedDiff = idx; RefreshPills(); SaveConfig(); };
            cardSettings.Controls.Add(diffButtons[i]);
        }
        diffDetailsBox = new VrDiffDetailsPanel { Location = new Point(20, 166), Size = new Size(484, 122) };

        btnVoiceToggle = new VrSlantButton { Location = new Point(20, 304), Size = new Size(484, 44), Skew = 10, Font = new Font("Segoe UI", 10f, FontStyle.Bold | FontStyle.Italic) };
        btnVoiceToggle.Click += delegate { voicesEnabled = !voicesEnabled; RefreshPills(); SaveConfig(); };

        cardSettings.Controls.AddRange(new Control[] { lblNickCaption, nickFrame, chkAutoBackup, chkWifi, lblDiffCaption, diffDetailsBox, btnVoiceToggle });

        // No text is set here; UpdateKickOffText fills it when the room code changes.
        btnKickOff = new VrSlantButton
        {
            Location = new Point(572, 520), Size = new Size(524, 72), Skew = 18, DrawSheen = true,
            Font = new Font("Segoe UI", 15f, FontStyle.Bold | FontStyle.Italic)
        };
        btnKickOff.Click += new EventHandler(BtnKickOff_Click);
        ie3Panel.Controls.Add(btnKickOff);

        // Called last, once every control built above exists.
        RefreshPills();
    }

    /// <summary>
    /// Every tab sits at y 132, 168 wide. A click sets currentTab before ApplyTabUI reads it. The
    /// tab is added to ie3Panel, so ie3Panel must exist first.
    /// </summary>
    VrSlantButton MakeTab(string text, int x, TabMode mode)
    {
        VrSlantButton tab = new VrSlantButton
        {
            Text = text, Location = new Point(x, 132), Size = new Size(168, 42), Skew = 12,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold | FontStyle.Italic)
        };
        tab.Click += delegate { currentTab = mode; ApplyTabUI(); };
        ie3Panel.Controls.Add(tab);
        return tab;
    }

    /// <summary>
    /// The caller adds the button to a container.
    /// </summary>
    VrSlantButton MakeDarkButton(string text, VrIconKind icon, Rectangle bounds)
    {
        return new VrSlantButton
        {
            Text = text, Icon = icon, Location = bounds.Location, Size = bounds.Size, Skew = 8,
            ColorA = Color.FromArgb(20, 56, 88), ColorB = Color.FromArgb(12, 36, 62),
            BorderColor = VrStyle.CyanA, ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.4f, FontStyle.Bold | FontStyle.Italic)
        };
    }

    /// <summary>
    /// UseMnemonic false shows '&amp;' literally instead of underlining the next character.
    /// </summary>
    static Label MakeLabel(string text, Rectangle bounds, float size, FontStyle style, Color color)
    {
        return new Label
        {
            Text = text, UseMnemonic = false, Location = bounds.Location, Size = bounds.Size,
            Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent
        };
    }

    void OnRoomCodeTyped()
    {
        // This guard stops the handler from reacting to its own rewrite of Text below.
        if (suppressRoomTextEvent) return;
        string clean = SanitizeRoomCodeInput(txtRoomCode.Text);
        if (clean != txtRoomCode.Text)
        {
            int caret = txtRoomCode.SelectionStart;
            suppressRoomTextEvent = true;
            txtRoomCode.Text = clean;
            // The caret is kept where it was, limited to the new length: caret 5 with a
            // 4-character result lands at 4.
            txtRoomCode.SelectionStart = Math.Min(caret, clean.Length);
            suppressRoomTextEvent = false;
        }
        // In Solo, neither stored code changes, but the kick-off text is still refreshed.
        if (currentTab == TabMode.Host) hostRoomCode = clean;
        else if (currentTab == TabMode.Join) joinRoomCode = clean;
        UpdateKickOffText();
    }

    void CopyOrPasteRoomCode()
    {
        // In Join, pasting sets Text, so OnRoomCodeTyped stores the result in joinRoomCode.
        // Clipboard errors count as an empty clipboard.
        if (currentTab == TabMode.Join)
        {
            string pasted = "";
            try { if (Clipboard.ContainsText()) pasted = SanitizeRoomCodeInput(Clipboard.GetText()); } catch { }
            if (pasted.Length > 0) txtRoomCode.Text = pasted;
            else lblStatus.Text = "Aucun code de salle dans le presse-papiers.";
            return;
        }
        string code = txtRoomCode.Text.Trim();
        if (code.Length == 0) return;
        // If the clipboard refuses the text, the method returns without showing any feedback.
        try { Clipboard.SetText(code); } catch { return; }
        // Short "COPIÉ" feedback; the timer puts the idle look back.
        btnCopyCode.Text = "COPIÉ";
        btnCopyCode.Icon = VrIconKind.Check;
        btnCopyCode.ColorA = VrStyle.GreenA;
        btnCopyCode.ColorB = VrStyle.GreenB;
        btnCopyCode.BorderColor = Color.White;
        btnCopyCode.ForeColor = VrStyle.TextDark;
        btnCopyCode.Invalidate();
        // Stop then Start restarts the count, so repeated clicks extend the feedback.
        copyFeedbackTimer.Stop();
        copyFeedbackTimer.Start();
    }

    private void HeroPanel_Paint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        int w = heroPanel.Width;
        int h = heroPanel.Height;
        float s = uiScale;
        Color accentCol = activeGameIsCS ? Color.FromArgb(55, 225, 165) : VrStyle.GoldA;
        // The band uses the active game's banner image and accent colour.
        PaintHeaderBand(g, w, h, s, activeGameIsCS ? csBannerImg : bannerImg, accentCol);

        string title = activeGameIsCS ? "CHRONO STONES" : "INAZUMA ELEVEN 3";
        string sub = activeGameIsCS ? "INAZUMA ELEVEN GO 2  •  TONNERRE  •  COOP ONLINE 60 FPS" : "LES OGRES ATTAQUENT !  •  COOP ONLINE";
        using (Font logo = new Font("Segoe UI", 22 * s, FontStyle.Bold | FontStyle.Italic))
        {
            // The title is drawn twice, first 2 px down and right in translucent black as a
            // shadow. At uiScale 1.5 the font is 33 pt and the shadow offset is 3 px.
            VrStyle.DrawCleanText(g, title, logo, new RectangleF(30 * s, 42 * s, 520 * s, 40 * s), Color.FromArgb(135, 0, 0, 0), StringAlignment.Near, StringAlignment.Near, false);
            VrStyle.DrawCleanText(g, title, logo, new RectangleF(28 * s, 40 * s, 520 * s, 40 * s), Color.White, StringAlignment.Near, StringAlignment.Near, false);
        }
        using (Font logoSub = new Font("Segoe UI", 9.5f * s, FontStyle.Bold | FontStyle.Italic))
        {
            VrStyle.DrawCleanText(g, sub, logoSub, new RectangleF(32 * s, 80 * s, 520 * s, 22 * s), accentCol, StringAlignment.Near, StringAlignment.Near, true);
        }

        // The pill is drawn last so it sits above the band and texts.
        DrawOnlinePill(g, w, s);
    }
}
