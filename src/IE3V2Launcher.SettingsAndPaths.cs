/*
 * Builds the launcher's settings and diagnostic modals and resolves the per-game folders, title
 * IDs and save-data paths that the rest of the form uses. The settings modal keeps every edit in
 * local variables that its event handlers capture, and writes them to the form's fields only when
 * it closes with OK. Music volume is the exception: it is applied live while the slider moves, so
 * the cancel path restores it. The diagnostic modal checks files, folders and DLLs once before it
 * opens and shows the result as a fixed text report that can be copied. The path helpers build on
 * one another: GetIe3Dir and GetCsDir choose a game folder, GetSavesRoot and GetDefaultGameDataDir
 * build on that folder, and GetSaveDataDir combines the active save slot, or the default data
 * folder, with user\savedata\<title id>.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Media;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

partial class IE3V2Launcher : Form
{
    /// <summary>
    /// Pending values live in locals such as tempVol, tempBgmVol, tempIe3Rom and tempCsRom, and the
    /// click and slider lambdas close over them. Nothing reaches the fields or the config until
    /// ShowDialog returns OK, except music volume, which is previewed live and undone on any other
    /// result.
    /// </summary>
    private void ShowSettingsDialog()
    {
        // Returns without showing anything while a fade runs or an intro plays, so the modal never
        // opens during those transitions.
        if (fadeKind != FadeKind.None || isPlayingIntro) return;

        using (Form dlg = new Form())
        {
            // With scaling off, every Location and Size below is an absolute pixel value inside
            // the 580x512 client area.
            dlg.AutoScaleMode = AutoScaleMode.None;
            dlg.ClientSize = new Size(580, 512);
            dlg.StartPosition = FormStartPosition.CenterParent;
            // A borderless form has no system close box, so the Cancel and Save buttons and the
            // Escape handler are the ways to close it.
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.BackColor = VrStyle.BgDeep;
            dlg.ForeColor = Color.White;
            dlg.ShowInTaskbar = false;
            // KeyPreview sends key presses to the form's KeyDown first, so Escape works even while
            // a child control has focus.
            dlg.KeyPreview = true;
            // DoubleBuffered is a protected property, so it is set through reflection to cut
            // flicker when the custom Paint handler redraws the whole background.
            typeof(Form).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, null, dlg, new object[] { true });
            dlg.Paint += (s, e) =>
            {
                PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(155, VrStyle.GoldA));
            };

            // The header panel is built here but only added to the dialog's controls together with
            // the cards and buttons further down.
            Panel header = BuildVrModalHeader(dlg, "PARAMÈTRES DU LAUNCHER", "PRÉFÉRENCES, AUDIO & ROMS  —  v" + LAUNCHER_VERSION, VrStyle.GoldA);

            // Child controls added to this card are placed relative to the card, not to the
            // dialog.
            VrCard expCard = new VrCard()
            {
                Location = new Point(20, 68),
                Size = new Size(540, 202),
                FillColor = Color.FromArgb(12, 22, 44),
                BorderColor = VrStyle.BorderDim,
                AccentColor = VrStyle.CyanA,
                CutSize = 12
            };

            Label lblExpTitle = new Label()
            {
                Text = "EXPÉRIENCE & AUDIO",
                UseMnemonic = false,
                Location = new Point(18, 12),
                Size = new Size(340, 20),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold | FontStyle.Italic),
                ForeColor = VrStyle.CyanA,
                BackColor = Color.Transparent
            };

            VrCheckBox chkSkipIntros = new VrCheckBox()
            {
                Text = "Passer les vidéos d'intro automatiquement",
                Checked = skipIntros,
                CheckAccent = VrStyle.CyanA,
                Location = new Point(20, 38),
                Size = new Size(496, 22),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };

            VrCheckBox chkMinimize = new VrCheckBox()
            {
                Text = "Minimiser le launcher au lancement du jeu",
                Checked = minimizeOnLaunch,
                CheckAccent = VrStyle.CyanA,
                Location = new Point(20, 64),
                Size = new Size(496, 22),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };

            VrCheckBox chkDiscord = new VrCheckBox()
            {
                Text = "Afficher l'activité sur Discord (Rich Presence)",
                Checked = discordRpcEnabled,
                CheckAccent = Color.FromArgb(132, 148, 255),
                Location = new Point(20, 90),
                Size = new Size(496, 22),
                ForeColor = Color.FromArgb(195, 210, 255),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };

            Label lblVolTitle = new Label()
            {
                Text = "Volume des intros :",
                Location = new Point(20, 126),
                Size = new Size(140, 22),
                Font = new Font("Segoe UI", 8.9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 210, 245),
                BackColor = Color.Transparent
            };

            // This is the pending intro volume in the 0..1 range. The label shows it as a rounded
            // percentage, for example 0.456 becomes "46 %".
            double tempVol = savedIntroVolume;
            Label lblVolPct = new Label()
            {
                Text = ((int)Math.Round(tempVol * 100)) + " %",
                Location = new Point(468, 126),
                Size = new Size(52, 22),
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Consolas", 9.5f, FontStyle.Bold),
                ForeColor = VrStyle.GoldA,
                BackColor = Color.Transparent
            };

            VrVolumeBar volBar = new VrVolumeBar()
            {
                Location = new Point(162, 123),
                Size = new Size(302, 26),
                Value = (float)tempVol
            };
            // The intro slider only updates the pending value and its label. Unlike the music
            // slider, it applies nothing live.
            volBar.VolumeChanged += (v) =>
            {
                tempVol = v;
                lblVolPct.Text = ((int)Math.Round(v * 100)) + " %";
            };

            // The original enabled state and volume are captured here so the cancel branch can
            // restore them after the live preview. Nothing in this dialog changes tempBgmEnabled.
            bool tempBgmEnabled = bgmEnabled;
            double prevBgmVol = bgmVolume;
            double tempBgmVol = bgmVolume;

            Label lblBgmTitle = new Label()
            {
                Text = "Volume musique :",
                Location = new Point(20, 162),
                Size = new Size(140, 22),
                Font = new Font("Segoe UI", 8.9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 210, 245),
                BackColor = Color.Transparent
            };

            Label lblBgmPct = new Label()
            {
                Text = ((int)Math.Round(tempBgmVol * 100)) + " %",
                Location = new Point(468, 162),
                Size = new Size(52, 22),
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Consolas", 9.5f, FontStyle.Bold),
                ForeColor = VrStyle.CyanA,
                BackColor = Color.Transparent
            };

            VrVolumeBar bgmBar = new VrVolumeBar()
            {
                Location = new Point(162, 159),
                Size = new Size(302, 26),
                Value = (float)tempBgmVol
            };
            // Each change is pushed to the running music right away. If the dialog is then
            // cancelled, the revert branch reapplies prevBgmVol.
            bgmBar.VolumeChanged += (v) =>
            {
                tempBgmVol = v;
                lblBgmPct.Text = ((int)Math.Round(v * 100)) + " %";
                ApplyBgmVolumeLive(v);
            };

            expCard.Controls.AddRange(new Control[] { lblExpTitle, chkSkipIntros, chkMinimize, chkDiscord, lblVolTitle, volBar, lblVolPct, lblBgmTitle, bgmBar, lblBgmPct });

            VrCard romCard = new VrCard()
            {
                Location = new Point(20, 282),
                Size = new Size(540, 112),
                FillColor = Color.FromArgb(12, 22, 44),
                BorderColor = VrStyle.BorderDim,
                AccentColor = VrStyle.GoldA,
                CutSize = 12
            };

            Label lblRomTitle = new Label()
            {
                Text = "ROMS DES JEUX",
                UseMnemonic = false,
                Location = new Point(18, 12),
                Size = new Size(360, 20),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold | FontStyle.Italic),
                ForeColor = VrStyle.GoldA,
                BackColor = Color.Transparent
            };

            // The IE3 path starts from the current romPath. The Chrono Stones path is found again
            // each time the dialog opens, not read from a field.
            string tempIe3Rom = romPath;
            string csRomDiag;
            string tempCsRom = FindChronoStonesRomPath(out csRomDiag);

            Label lblIe3Title = new Label()
            {
                Text = "ROM IE3 :",
                Location = new Point(20, 42),
                Size = new Size(138, 22),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 210, 245),
                BackColor = Color.Transparent
            };

            // When the path is empty or the file does not exist, the label shows "Introuvable" in
            // red; otherwise it shows only the file name in green. The same test is repeated for
            // the text and for the colour.
            Label lblIe3Val = new Label()
            {
                Text = string.IsNullOrEmpty(tempIe3Rom) || !File.Exists(tempIe3Rom) ? "Introuvable" : Path.GetFileName(tempIe3Rom),
                UseMnemonic = false,
                Location = new Point(162, 42),
                Size = new Size(262, 22),
                Font = new Font("Segoe UI", 8.6f, FontStyle.Regular),
                ForeColor = string.IsNullOrEmpty(tempIe3Rom) || !File.Exists(tempIe3Rom) ? VrStyle.RedA : VrStyle.GreenA,
                BackColor = Color.Transparent,
                AutoEllipsis = true
            };

            VrSlantButton btnChooseIe3 = new VrSlantButton()
            {
                Text = "CHOISIR",
                Location = new Point(432, 38),
                Size = new Size(88, 28),
                Skew = 7,
                ColorA = Color.FromArgb(24, 46, 84),
                ColorB = Color.FromArgb(15, 30, 58),
                BorderColor = Color.FromArgb(72, 114, 178),
                Font = new Font("Segoe UI", 7.8f, FontStyle.Bold | FontStyle.Italic)
            };
            // VerifyIe3Rom checks the chosen file. If it is rejected, the reason is shown and the
            // earlier pending path and label stay as they were. An accepted file changes only
            // tempIe3Rom, not romPath.
            btnChooseIe3.Click += (s, e) =>
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Sélectionner la ROM Inazuma Eleven 3 : Les Ogres attaquent ! EUR (00040000000F7F00)";
                    // The first filter entry limits the list to 3DS ROM extensions and the second
                    // allows any file, so the verification call, not the extension, decides
                    // whether a file is accepted.
                    ofd.Filter = "ROM Nintendo 3DS (*.3ds;*.cci;*.cxi;*.cia)|*.3ds;*.cci;*.cxi;*.cia|Tous les fichiers (*.*)|*.*";
                    if (ofd.ShowDialog(dlg) == DialogResult.OK)
                    {
                        string reason;
                        if (!VerifyIe3Rom(ofd.FileName, out reason))
                        {
                            ShowVrMessageDialog(dlg, "MAUVAISE ROM", "INAZUMA ELEVEN 3 : LES OGRES ATTAQUENT !",
                                "ROM refusée !\n\n" + reason, VrStyle.RedA, VrIconKind.Warning);
                            return;
                        }
                        tempIe3Rom = ofd.FileName;
                        lblIe3Val.Text = Path.GetFileName(tempIe3Rom);
                        lblIe3Val.ForeColor = VrStyle.GreenA;
                    }
                }
            };

            Label lblCsTitle = new Label()
            {
                Text = "ROM Chrono Stones :",
                Location = new Point(20, 76),
                Size = new Size(140, 22),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 210, 245),
                BackColor = Color.Transparent
            };

            Label lblCsVal = new Label()
            {
                Text = string.IsNullOrEmpty(tempCsRom) || !File.Exists(tempCsRom) ? "Introuvable" : Path.GetFileName(tempCsRom),
                UseMnemonic = false,
                Location = new Point(162, 76),
                Size = new Size(262, 22),
                Font = new Font("Segoe UI", 8.6f, FontStyle.Regular),
                ForeColor = string.IsNullOrEmpty(tempCsRom) || !File.Exists(tempCsRom) ? VrStyle.RedA : VrStyle.GreenA,
                BackColor = Color.Transparent,
                AutoEllipsis = true
            };

            VrSlantButton btnChooseCs = new VrSlantButton()
            {
                Text = "CHOISIR",
                Location = new Point(432, 72),
                Size = new Size(88, 28),
                Skew = 7,
                ColorA = Color.FromArgb(24, 46, 84),
                ColorB = Color.FromArgb(15, 30, 58),
                BorderColor = Color.FromArgb(72, 114, 178),
                Font = new Font("Segoe UI", 7.8f, FontStyle.Bold | FontStyle.Italic)
            };
            // Same flow as the IE3 button, but checked with VerifyChronoStonesRom. A rejected file
            // shows the reason and leaves tempCsRom and its label unchanged.
            btnChooseCs.Click += (s, e) =>
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Sélectionner la ROM Chrono Stones Tonnerre EUR (0004000000136D00)";
                    ofd.Filter = "ROM Nintendo 3DS (*.3ds;*.cci;*.cxi;*.cia)|*.3ds;*.cci;*.cxi;*.cia|Tous les fichiers (*.*)|*.*";
                    if (ofd.ShowDialog(dlg) == DialogResult.OK)
                    {
                        ulong tid;
                        string productCode;
                        bool isDecrypted;
                        string reason;

                        if (!VerifyChronoStonesRom(ofd.FileName, out tid, out productCode, out isDecrypted, out reason))
                        {
                            ShowVrMessageDialog(dlg, "MAUVAISE ROM", "CHRONO STONES TONNERRE EUR",
                                "ROM refusée !\n\n" + reason, VrStyle.RedA, VrIconKind.Warning);
                            return;
                        }

                        tempCsRom = ofd.FileName;
                        lblCsVal.Text = Path.GetFileName(tempCsRom);
                        lblCsVal.ForeColor = VrStyle.GreenA;
                    }
                }
            }
            ;
            romCard.Controls.AddRange(new Control[] { lblRomTitle, lblIe3Title, lblIe3Val, btnChooseIe3, lblCsTitle, lblCsVal, btnChooseCs });

            Color utilA = Color.FromArgb(22, 38, 70);
            Color utilB = Color.FromArgb(14, 25, 48);
            Color utilBorder = Color.FromArgb(76, 118, 182);

            VrSlantButton btnOpenFolder = new VrSlantButton()
            {
                Text = "OUVRIR LE DOSSIER",
                Icon = VrIconKind.Folder,
                Location = new Point(20, 406),
                Size = new Size(264, 34),
                Skew = 9,
                ColorA = utilA,
                ColorB = utilB,
                BorderColor = utilBorder,
                ForeColor = Color.FromArgb(215, 232, 255),
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold | FontStyle.Italic)
            };
            // Opens the launcher's base folder, not either game's subfolder.
            btnOpenFolder.Click += (s, e) => OpenFolderInExplorer(baseDir);

            VrSlantButton btnDiag = new VrSlantButton()
            {
                Text = "DIAGNOSTIC",
                Icon = VrIconKind.Info,
                Location = new Point(296, 406),
                Size = new Size(264, 34),
                Skew = 9,
                ColorA = utilA,
                ColorB = utilB,
                BorderColor = VrStyle.CyanA,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold | FontStyle.Italic)
            };
            // The diagnostic modal is owned by the settings dialog, so it centres on it and blocks
            // it. The report is rebuilt on every click.
            btnDiag.Click += (s, e) => ShowDiagnosticDialog(dlg);

            VrSlantButton btnCancel = new VrSlantButton()
            {
                Text = "ANNULER",
                Location = new Point(20, 454),
                Size = new Size(156, 38),
                Skew = 10,
                ColorA = Color.FromArgb(28, 46, 80),
                ColorB = Color.FromArgb(16, 28, 52),
                BorderColor = Color.FromArgb(76, 114, 174),
                ForeColor = Color.FromArgb(208, 224, 246),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)
            };
            btnCancel.Click += (s, e) =>
            {
                // Cancel, Escape and any other close without OK all lead to the revert branch
                // after ShowDialog.
                dlg.DialogResult = DialogResult.Cancel;
                dlg.Close();
            };

            VrSlantButton btnSave = new VrSlantButton()
            {
                Text = "ENREGISTRER",
                Icon = VrIconKind.Check,
                Location = new Point(314, 454),
                Size = new Size(246, 38),
                Skew = 10,
                ColorA = VrStyle.GoldA,
                ColorB = VrStyle.GoldB,
                BorderColor = Color.White,
                ForeColor = VrStyle.TextDark,
                DrawSheen = true,
                Font = new Font("Segoe UI", 9.6f, FontStyle.Bold | FontStyle.Italic)
            };
            btnSave.Click += (s, e) =>
            {
                // Setting DialogResult to OK makes ShowDialog return OK, which is the only way the
                // pending values get applied.
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            };

            dlg.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    dlg.DialogResult = DialogResult.Cancel;
                    dlg.Close();
                    e.Handled = true;
                }
            };

            dlg.Controls.AddRange(new Control[] {
                header, expCard, romCard, btnOpenFolder, btnDiag, btnCancel, btnSave
            });

            // ShowDialog blocks until the dialog closes. The controls are still reachable inside
            // the using block, so their Checked values can be read here.
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                skipIntros = chkSkipIntros.Checked;
                minimizeOnLaunch = chkMinimize.Checked;
                discordRpcEnabled = chkDiscord.Checked;
                savedIntroVolume = tempVol;
                bgmVolume = tempBgmVol;

                // Sends the new intro volume to an overlay that already exists, so it takes effect
                // without recreating the overlay.
                if (videoHudOverlay != null && !videoHudOverlay.IsDisposed)
                {
                    videoHudOverlay.Volume = (float)savedIntroVolume;
                }

                // The IE3 path is kept only if the file still exists when saving; otherwise
                // romPath stays as it was.
                if (!string.IsNullOrEmpty(tempIe3Rom) && File.Exists(tempIe3Rom))
                {
                    customIe3RomPath = tempIe3Rom;
                    romPath = tempIe3Rom;
                }

                // The Chrono Stones ROM path is stored in cs_data\rom_path.txt rather than in the
                // config. It is rewritten on every save while a ROM is found, even if unchanged. A
                // failed write leaves the previous file as it was and is told in the status line.
                string csRomSaveErr = null;
                if (!string.IsNullOrEmpty(tempCsRom) && File.Exists(tempCsRom))
                {
                    try
                    {
                        // GetCsDir can return baseDir, in which case cs_data is created under
                        // baseDir. CreateDirectory does nothing if the folder already exists.
                        string csDataDir = Path.Combine(GetCsDir(), "cs_data");
                        Directory.CreateDirectory(csDataDir);
                        File.WriteAllText(Path.Combine(csDataDir, "rom_path.txt"), tempCsRom);
                    }
                    catch (Exception ex) { csRomSaveErr = ex.Message; }
                }

                // The Discord setting, music buttons and ROM alert button are refreshed from the
                // new field values first, and SaveConfig then writes those values to disk.
                ApplyDiscordRpcSetting();
                RefreshBgmButtons();
                RefreshRomAlertButton();
                SaveConfig();

                // The hero panel, hub header and the whole form are repainted so they show the
                // changed settings.
                heroPanel.Invalidate();
                hubHeader.Invalidate();
                Invalidate(true);

                // The status label is only written when it exists; on a failed Chrono Stones write
                // it also shows the exception message.
                if (lblStatus != null)
                {
                    lblStatus.Text = csRomSaveErr == null ? "Paramètres du launcher enregistrés." : "Paramètres enregistrés, mais pas la ROM Chrono Stones : " + csRomSaveErr;
                }
            }
            else
            {
                // Undoes the live preview. For example, if the dialog opened at 0.6 and the slider
                // was dragged to 0.2, cancelling calls ApplyBgmVolumeLive(0.6). If music was off
                // when the dialog opened, it is shut down instead.
                bgmEnabled = tempBgmEnabled;
                bgmVolume = prevBgmVol;
                if (!bgmEnabled)
                {
                    ShutdownBgm();
                }
                else
                {
                    ApplyBgmVolumeLive(bgmVolume);
                }
                RefreshBgmButtons();
            }
        }
    }

    /// <summary>
    /// Every check runs before the form is built, so the report is a snapshot of the moment it was
    /// opened; opening it again checks everything anew.
    /// </summary>
    private void ShowDiagnosticDialog(IWin32Window owner)
    {
        string ie3Dir = GetIe3Dir();
        string csDir = GetCsDir();

        string csReason;
        string detectedCsRom = FindChronoStonesRomPath(out csReason);

        // IE3 checks: the executable inside ie3Dir, the current romPath field, and a voix folder
        // either directly in ie3Dir or under assets.
        bool ie3Exe = File.Exists(Path.Combine(ie3Dir, "boej_v2.exe"));
        bool ie3Rom = !string.IsNullOrEmpty(romPath) && File.Exists(romPath);
        bool ie3Voice = Directory.Exists(Path.Combine(ie3Dir, "voix")) || Directory.Exists(Path.Combine(ie3Dir, "assets", "voix"));

        // Chrono Stones checks are relative to csDir. The line labelled as the 60 FPS patch is
        // simply whether code.ips exists under cs_data\mods\<title id>\exefs.
        bool csExe = File.Exists(Path.Combine(csDir, "cs_v2.exe"));
        bool csDll = File.Exists(Path.Combine(csDir, "0004000000136D00.dll"));
        bool csRom = !string.IsNullOrEmpty(detectedCsRom) && File.Exists(detectedCsRom);
        bool csMod = File.Exists(Path.Combine(csDir, "cs_data", "mods", "0004000000136D00", "exefs", "code.ips"));
        bool csVoices = Directory.Exists(Path.Combine(csDir, "Chrono Stone Voice Edition", "01 - Joueurs"));

        // CanLoadDll tells whether each runtime DLL can be loaded. A missing Vulkan DLL is
        // reported as falling back to OpenGL, not as missing.
        bool vcRuntimeOk = DwmNative.CanLoadDll("vcruntime140.dll");
        bool vulkanOk = DwmNative.CanLoadDll("vulkan-1.dll");

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Launcher         : v" + LAUNCHER_VERSION);
        // A negative lastRelayPingMs means offline; a value of 42, for example, gives "En ligne
        // (42 ms)".
        sb.AppendLine("Serveur          : " + (lastRelayPingMs >= 0 ? "En ligne (" + lastRelayPingMs + " ms)" : "Hors ligne"));
        sb.AppendLine("Runtimes PC      : VC++ " + (vcRuntimeOk ? "OK" : "MANQUANT") + " | Vulkan " + (vulkanOk ? "OK" : "Fallback OpenGL"));
        sb.AppendLine();
        sb.AppendLine("[INAZUMA ELEVEN 3]");
        sb.AppendLine("  boej_v2.exe    : " + (ie3Exe ? "OK" : "MANQUANT"));
        sb.AppendLine("  ROM .3ds/.cia  : " + (ie3Rom ? "OK (" + Path.GetFileName(romPath) + ")" : "MANQUANTE"));
        sb.AppendLine("  Pack Voix      : " + (ie3Voice ? "OK" : "Non détecté"));

        sb.AppendLine();
        sb.AppendLine("[CHRONO STONES]");
        sb.AppendLine("  cs_v2.exe      : " + (csExe ? "OK" : "MANQUANT"));
        sb.AppendLine("  DLL 136D00     : " + (csDll ? "OK" : "MANQUANTE"));
        // When the ROM is missing, the detection reason is added with its line breaks turned into
        // spaces, so it stays on a single report line.
        sb.AppendLine("  ROM .3ds/.cia  : " + (csRom ? "OK (" + Path.GetFileName(detectedCsRom) + ")" : "MANQUANTE" + (csReason != null ? " — " + csReason.Replace("\n", " ") : "")));
        sb.AppendLine("  Patch 60 FPS   : " + (csMod ? "OK" : "MANQUANT"));
        sb.AppendLine("  Voice Edition  : " + (csVoices ? "OK" : "Non détecté"));

        // The same string is shown in the text box and copied by the copy button.
        string report = sb.ToString();

        using (Form dlg = new Form())
        {
            dlg.ClientSize = new Size(520, 384);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.BackColor = VrStyle.BgDeep;
            dlg.ForeColor = Color.White;
            dlg.ShowInTaskbar = false;
            dlg.KeyPreview = true;
            typeof(Form).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, null, dlg, new object[] { true });
            dlg.Paint += (s, e) =>
            {
                PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(155, VrStyle.CyanA));
            };

            Panel header = BuildVrModalHeader(dlg, "DIAGNOSTIC SYSTÈME", "ÉTAT DES FICHIERS & CONNEXION", VrStyle.CyanA);

            VrCard scanCard = new VrCard()
            {
                Location = new Point(20, 68),
                Size = new Size(480, 248),
                FillColor = Color.FromArgb(9, 16, 34),
                BorderColor = Color.FromArgb(58, 92, 148),
                AccentColor = VrStyle.CyanA,
                CutSize = 12
            };

            // A read-only text box lets the report be selected but not edited.
            TextBox txt = new TextBox()
            {
                Text = report,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.None,
                Location = new Point(14, 12),
                Size = new Size(452, 224),
                BackColor = Color.FromArgb(9, 16, 34),
                ForeColor = Color.FromArgb(215, 232, 255),
                Font = new Font("Consolas", 9f, FontStyle.Regular),
                BorderStyle = BorderStyle.None
            };
            scanCard.Controls.Add(txt);

            VrSlantButton btnCopy = new VrSlantButton()
            {
                Text = "COPIER LE RAPPORT",
                Location = new Point(20, 330),
                Size = new Size(220, 36),
                Skew = 10,
                ColorA = VrStyle.CyanA,
                ColorB = VrStyle.CyanB,
                BorderColor = Color.White,
                ForeColor = VrStyle.TextDark,
                DrawSheen = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)
            };
            // Clipboard.SetText can throw, for example when another process holds the clipboard.
            // The exception is caught and the button then keeps its original text and icon.
            btnCopy.Click += (s, e) =>
            {
                try
                {
                    Clipboard.SetText(report);
                    btnCopy.Icon = VrIconKind.Check;
                    btnCopy.Text = "COPIÉ !";
                    btnCopy.Invalidate();
                }
                catch { }
            };

            VrSlantButton btnClose = new VrSlantButton()
            {
                Text = "FERMER",
                Location = new Point(360, 330),
                Size = new Size(140, 36),
                Skew = 10,
                ColorA = Color.FromArgb(28, 46, 80),
                ColorB = Color.FromArgb(16, 28, 52),
                BorderColor = Color.FromArgb(76, 114, 174),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)
            };
            // This dialog sets no DialogResult, and the return value of ShowDialog is ignored.
            btnClose.Click += (s, e) => dlg.Close();

            dlg.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    dlg.Close();
                    e.Handled = true;
                }
            };

            dlg.Controls.AddRange(new Control[] { header, scanCard, btnCopy, btnClose });
            dlg.ShowDialog(owner);
        }
    }

    /// <summary>
    /// The caller chooses the game through isCS, whereas GetSavesRoot follows activeGameIsCS.
    /// </summary>
    private string GetSavesRootForGame(bool isCS)
    {
        return Path.Combine(isCS ? GetCsDir() : GetIe3Dir(), "saves");
    }

    /// <summary>
    /// Worked values: 0 or less gives "", 45 gives "&lt; 1 min", 600 gives "10 min", and 3725 gives
    /// 62 minutes, shown as "1h 02m". Leftover seconds are dropped by integer division.
    /// </summary>
    private static string FormatPlayTime(long totalSeconds)
    {
        if (totalSeconds <= 0) return "";
        if (totalSeconds < 60) return "< 1 min";

        long mins = totalSeconds / 60;
        if (mins < 60) return mins + " min";

        long hours = mins / 60;
        long remMins = mins % 60;
        return string.Format("{0}h {1:00}m", hours, remMins);
    }
    /// <summary>
    /// The "Inazuma Eleven 3" subfolder is used only when it exists and holds the executable, a ROM
    /// folder or a saves folder. An empty subfolder, or none at all, falls back to baseDir, so a
    /// flat install also works.
    /// </summary>
    private string GetIe3Dir()
    {
        string sub = Path.Combine(baseDir, "Inazuma Eleven 3");
        if (Directory.Exists(sub))
        {
            if (File.Exists(Path.Combine(sub, "boej_v2.exe")) || Directory.Exists(Path.Combine(sub, "ROM")) || Directory.Exists(Path.Combine(sub, "saves")))
                return sub;
        }
        return baseDir;
    }
    /// <summary>
    /// Same rule as GetIe3Dir, with cs_v2.exe, cs_data or ROM as the markers for the "Chrono
    /// Stones" subfolder.
    /// </summary>
    private string GetCsDir()
    {
        string sub = Path.Combine(baseDir, "Chrono Stones");
        if (Directory.Exists(sub))
        {
            if (File.Exists(Path.Combine(sub, "cs_v2.exe")) || Directory.Exists(Path.Combine(sub, "cs_data")) || Directory.Exists(Path.Combine(sub, "ROM")))
                return sub;
        }
        return baseDir;
    }

    /// <summary>
    /// Chrono Stones uses this literal title ID, and IE3 uses the TITLE_ID constant. GetSaveDataDir
    /// uses the result as the last path segment.
    /// </summary>
    private string GetCurrentTitleId()
    {
        return activeGameIsCS ? "0004000000136D00" : TITLE_ID;
    }

    private string GetSavesRoot()
    {
        return Path.Combine(activeGameIsCS ? GetCsDir() : GetIe3Dir(), "saves");
    }

    /// <summary>
    /// The zakuro folder under the roaming application data folder is the IE3 default data folder.
    /// </summary>
    private string GetDefaultZakuroDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zakuro");
    }

    /// <summary>
    /// IE3 uses the shared folder under application data, while Chrono Stones keeps its data in
    /// cs_data beside its own install.
    /// </summary>
    private string GetDefaultGameDataDir()
    {
        if (!activeGameIsCS)
            return GetDefaultZakuroDir();
        return Path.Combine(GetCsDir(), "cs_data");
    }

    /// <summary>
    /// Copies the mods from the root cs_data into another data folder, such as a save slot, so that
    /// folder has the same mods. The copy is skipped when both paths resolve to the same full path,
    /// compared without regard to case. Any exception is caught, so the method never throws.
    /// </summary>
    private void EnsureCsModsInDataDir(string targetDataDir)
    {
        try
        {
            string rootModsDir = Path.Combine(GetCsDir(), "cs_data", "mods", "0004000000136D00");
            string targetModsDir = Path.Combine(targetDataDir, "mods", "0004000000136D00");
            if (Directory.Exists(rootModsDir) && !string.Equals(Path.GetFullPath(rootModsDir), Path.GetFullPath(targetModsDir), StringComparison.OrdinalIgnoreCase))
            {
                CopyDirRecursive(rootModsDir, targetModsDir);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns null when no save slot is active. If the slot's folder no longer exists,
    /// CurrentActiveSaveId is also cleared, so later calls fall back to the default without
    /// checking the missing folder again.
    /// </summary>
    private string GetActiveDataDir()
    {
        string saveId = CurrentActiveSaveId;
        if (string.IsNullOrEmpty(saveId)) return null;

        string savesRoot = GetSavesRoot();
        string custom = Path.Combine(savesRoot, saveId);

        if (!Directory.Exists(custom))
        {
            CurrentActiveSaveId = "";
            return null;
        }
        return custom;
    }

    private string GetSaveDataDir()
    {
        string active = GetActiveDataDir();
        string dataDir = string.IsNullOrEmpty(active) ? GetDefaultGameDataDir() : active;
        return Path.Combine(dataDir, "user", "savedata", GetCurrentTitleId());
    }
}
