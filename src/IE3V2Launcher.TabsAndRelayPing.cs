/*
 * Keeps the launcher's tab strip, difficulty pills, voice toggle, copy button and ROM alert in
 * step with shared form fields such as currentTab, selectedDiff, voicesEnabled, activeGameIsCS and
 * romPath. ApplyTabUI restyles the tabs and shows or hides the room-code controls, then calls
 * UpdateKickOffText so the launch button label matches the tab. PickActiveGameRom lets the user
 * choose a ROM, checks it, stores its path and then refreshes the ROM alert button. ParseRelay
 * fills relayHost and relayPort, which are read by both the heartbeat ping and the closing BYE
 * message. The ping runs on a thread-pool thread and hands its result back to the UI thread
 * through BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Net.Sockets;

internal partial class IE3V2Launcher : Form {
    /// <summary>
    /// Restores the copy button's idle look. Its label depends on the tab: Join shows "COLLER" and
    /// every other tab shows "COPIER". The null check lets this run before the button exists.
    /// </summary>
    void ResetCopyButtonVisual() {
        if (btnCopyCode == null) return;
        btnCopyCode.Icon = VrIconKind.None;
        btnCopyCode.Text = (currentTab == TabMode.Join) ? "COLLER" : "COPIER";
        btnCopyCode.ColorA = Color.FromArgb(20, 56, 88);
        btnCopyCode.ColorB = Color.FromArgb(12, 36, 62);
        btnCopyCode.BorderColor = VrStyle.CyanA;
        btnCopyCode.ForeColor = Color.White;
        btnCopyCode.Invalidate();
    }

    /// <summary>
    /// Shows btnMissingRom only when no existing ROM file is found for the active game. For Chrono
    /// Stones the lookup is repeated on every call and its error text is ignored. For IE3 the
    /// current romPath is kept while its file exists; otherwise FindRomPath runs again and its
    /// result is written back, so this call can change romPath.
    /// </summary>
    void RefreshRomAlertButton() {
        if (btnMissingRom == null) return;
        bool needsRom;
        if (activeGameIsCS) {
            string csErr;
            string csPath = FindChronoStonesRomPath(out csErr);
            needsRom = string.IsNullOrEmpty(csPath) || !File.Exists(csPath);
            btnMissingRom.Text = "SÉLECTIONNER LA ROM CS (.3DS)";
        } else {
            if (string.IsNullOrEmpty(romPath) || !File.Exists(romPath)) {
                romPath = FindRomPath();
            }
            needsRom = string.IsNullOrEmpty(romPath) || !File.Exists(romPath);
            btnMissingRom.Text = "SÉLECTIONNER LA ROM IE3 (.3DS)";
        }
        btnMissingRom.Visible = needsRom;
        btnMissingRom.Invalidate();
    }

    void PickActiveGameRom() {
        using (OpenFileDialog dlg = new OpenFileDialog()) {
            dlg.Title = activeGameIsCS
                ? "Sélectionner la ROM Chrono Stones Tonnerre EUR (0004000000136D00)"
                : "Sélectionner la ROM Inazuma Eleven 3 : Les Ogres attaquent ! EUR (00040000000F7F00)";
            dlg.Filter = "ROM Nintendo 3DS (*.3ds;*.cci;*.cxi;*.cia)|*.3ds;*.cci;*.cxi;*.cia|Tous les fichiers (*.*)|*.*";
            // Cancelling returns before anything is checked or saved, so all stored paths stay as
            // they were.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            if (activeGameIsCS) {
                ulong tid;
                string productCode, err;
                bool isDecrypted;
                // A rejected file shows the verifier's message and returns before the alert
                // refresh, so the missing-ROM button keeps its state.
                if (!VerifyChronoStonesRom(dlg.FileName, out tid, out productCode, out isDecrypted, out err)) {
                    ShowVrMessageDialog(this, "MAUVAISE ROM", "CHRONO STONES TONNERRE EUR", "ROM refusée !" + "\n\n" + err, VrStyle.RedA, VrIconKind.Warning);
                    return;
                }
                try {
                    string dataDir = Path.Combine(GetCsDir(), "cs_data");
                    // The folder is created first so that writing rom_path.txt also works when
                    // cs_data does not exist yet.
                    Directory.CreateDirectory(dataDir);
                    File.WriteAllText(Path.Combine(dataDir, "rom_path.txt"), dlg.FileName);
                } catch (Exception ex) {
                    ShowVrMessageDialog(this, "ROM NON ENREGISTRÉE", "CHRONO STONES TONNERRE EUR", "Le chemin de la ROM n'a pas pu être enregistré :\n" + ex.Message, VrStyle.RedA, VrIconKind.Warning);
                    return;
                }
                lblStatus.Text = "ROM Chrono Stones prête : " + Path.GetFileName(dlg.FileName);
            } else {
                string err;
                if (!VerifyIe3Rom(dlg.FileName, out err)) {
                    ShowVrMessageDialog(this, "MAUVAISE ROM", "INAZUMA ELEVEN 3 : LES OGRES ATTAQUENT !", "ROM refusée !" + "\n\n" + err, VrStyle.RedA, VrIconKind.Warning);
                    return;
                }
                // The IE3 choice is kept both as the custom path and as the current romPath before
                // SaveConfig persists it.
                customIe3RomPath = dlg.FileName;
                romPath = dlg.FileName;
                SaveConfig();
                lblStatus.Text = "ROM IE3 prête : " + Path.GetFileName(romPath);
            }
            // Reached only after a successful verify and save on either branch, so the alert can
            // hide at once.
            RefreshRomAlertButton();
            heroPanel.Invalidate();
        }
    }

    /// <summary>
    /// An active tab gets a gold fill, a white border and a cyan accent strip. An inactive tab gets
    /// card colours and a transparent strip.
    /// </summary>
    void StyleTab(VrSlantButton btn, bool active) {
        btn.Selected = active;
        if (active) {
            btn.ColorA = VrStyle.GoldA; btn.ColorB = VrStyle.GoldB; btn.BorderColor = Color.White;
            btn.AccentStrip = VrStyle.CyanA; btn.ForeColor = VrStyle.TextDark;
        } else {
            btn.ColorA = VrStyle.BgCardLight; btn.ColorB = VrStyle.BgCard; btn.BorderColor = Color.FromArgb(58, 92, 148);
            btn.AccentStrip = Color.Transparent; btn.ForeColor = Color.FromArgb(175, 204, 240);
        }
        btn.Invalidate();
    }

    /// <summary>
    /// Colours the three difficulty buttons from the parallel arrays dc, db and dt, indexed 0 to 2.
    /// Only the index equal to selectedDiff is highlighted; a value outside 0 to 2 leaves all three
    /// unselected. For example, selectedDiff 2 gives red fills with white text. The method then
    /// passes the difficulty and game to the details box and redraws the voice toggle from
    /// voicesEnabled.
    /// </summary>
    void RefreshPills() {
        Color[] dc = new Color[] { VrStyle.CyanA, VrStyle.GoldA, VrStyle.RedA };
        Color[] db = new Color[] { VrStyle.CyanB, VrStyle.GoldB, VrStyle.RedB };
        Color[] dt = new Color[] { VrStyle.TextDark, VrStyle.TextDark, Color.White };
        for (int i = 0; i < 3; i++) {
            bool on = (i == selectedDiff);
            diffButtons[i].Selected = on;
            diffButtons[i].ColorA = on ? dc[i] : VrStyle.BgCardLight;
            diffButtons[i].ColorB = on ? db[i] : VrStyle.BgCard;
            diffButtons[i].BorderColor = on ? Color.White : Color.FromArgb(58, 92, 148);
            diffButtons[i].ForeColor = on ? dt[i] : Color.FromArgb(172, 198, 232);
            diffButtons[i].Invalidate();
        }
        if (diffDetailsBox != null) {
            diffDetailsBox.Difficulty = selectedDiff;
            diffDetailsBox.IsChronoStones = activeGameIsCS;
            diffDetailsBox.Invalidate();
        }
        if (btnVoiceToggle != null) {
            btnVoiceToggle.Selected = false; btnVoiceToggle.IsToggle = true; btnVoiceToggle.VerticalGradient = true; btnVoiceToggle.ToggleOn = voicesEnabled;
            btnVoiceToggle.Icon = voicesEnabled ? VrIconKind.VoiceOn : VrIconKind.VoiceOff;
            btnVoiceToggle.Text = "VOIX DES PERSONNAGES";
            btnVoiceToggle.ToggleBadgeText = voicesEnabled ? "ACTIVÉES" : "DÉSACTIVÉES";
            // FromArgb(alpha, colour) keeps cyan's RGB values at alpha 46, which gives the badge a
            // faint tinted background.
            btnVoiceToggle.ToggleBadgeBg = voicesEnabled ? Color.FromArgb(46, VrStyle.CyanA) : Color.FromArgb(30, 125, 148, 188);
            btnVoiceToggle.ToggleBadgeBorder = voicesEnabled ? Color.FromArgb(215, VrStyle.CyanA) : Color.FromArgb(105, 125, 155, 195);
            btnVoiceToggle.ToggleBadgeFg = voicesEnabled ? VrStyle.CyanA : Color.FromArgb(158, 182, 215);
            btnVoiceToggle.ColorA = voicesEnabled ? Color.FromArgb(17, 48, 78) : Color.FromArgb(17, 29, 54);
            btnVoiceToggle.ColorB = voicesEnabled ? Color.FromArgb(11, 30, 54) : Color.FromArgb(11, 20, 39);
            btnVoiceToggle.BorderColor = voicesEnabled ? Color.FromArgb(225, VrStyle.CyanA) : Color.FromArgb(62, 94, 148);
            btnVoiceToggle.AccentStrip = Color.Transparent;
            btnVoiceToggle.ForeColor = voicesEnabled ? Color.White : Color.FromArgb(165, 190, 222);
            btnVoiceToggle.Invalidate();
        }
    }

    void ApplyTabUI() {
        StyleTab(tabHost, currentTab == TabMode.Host); StyleTab(tabJoin, currentTab == TabMode.Join); StyleTab(tabSolo, currentTab == TabMode.Solo);
        bool isCoop = (currentTab == TabMode.Host || currentTab == TabMode.Join);
        // The relay box is forced on at every tab change, so showRelayCode equals isCoop. The
        // header therefore takes the relay wording on both coop tabs.
        chkUseRelay.Checked = true;
        bool showRelayCode = isCoop;

        lblSoloBanner.Visible = (currentTab == TabMode.Solo);
        lblRoomCaption.Visible = showRelayCode; roomCodeFrame.Visible = showRelayCode;
        btnNewCode.Visible = showRelayCode; btnCopyCode.Visible = showRelayCode;
        btnNewCode.Text = (currentTab == TabMode.Join) ? "EFFACER" : "NOUVEAU";
        btnNewCode.Invalidate();
        
        // The copy-feedback timer is stopped before the button is reset, so the feedback state
        // from the previous tab is cleared at once.
        if (copyFeedbackTimer != null) copyFeedbackTimer.Stop();
        ResetCopyButtonVisual();
        
        ApplyScaledRoomBoxSize();
        // The direct-IP caption and fields are hidden on every tab.
        lblDirectCaption.Visible = false; txtDirectIp.Visible = false; txtDirectPort.Visible = false;

        if (currentTab == TabMode.Host) {
            // A host code is generated only when none is stored yet, so switching away and back
            // shows the same code.
            if (string.IsNullOrEmpty(hostRoomCode)) hostRoomCode = GenerateRoomCode();
            // The flag is raised only while the text is set from code, so logic that checks it can
            // tell this change apart from typing.
            suppressRoomTextEvent = true; txtRoomCode.Text = hostRoomCode; suppressRoomTextEvent = false;
            lblConnHeader.Text = showRelayCode ? "HÉBERGER UNE PARTIE" : "HÉBERGER (IP DIRECTE)";
            btnKickOff.ColorA = VrStyle.CyanA; btnKickOff.ColorB = VrStyle.CyanB; btnKickOff.BorderColor = Color.White; btnKickOff.AccentStrip = VrStyle.GoldA; btnKickOff.ForeColor = VrStyle.TextDark;
        } else if (currentTab == TabMode.Join) {
            // Join shows the last stored join code; null becomes an empty box.
            suppressRoomTextEvent = true; txtRoomCode.Text = joinRoomCode ?? ""; suppressRoomTextEvent = false;
            lblConnHeader.Text = showRelayCode ? "REJOINDRE UNE PARTIE" : "REJOINDRE (IP DIRECTE)";
            btnKickOff.ColorA = VrStyle.GreenA; btnKickOff.ColorB = VrStyle.GreenB; btnKickOff.BorderColor = Color.White; btnKickOff.AccentStrip = VrStyle.GoldA; btnKickOff.ForeColor = VrStyle.TextDark;
        } else {
            lblConnHeader.Text = "MODE SOLO";
            btnKickOff.ColorA = VrStyle.GoldA; btnKickOff.ColorB = VrStyle.GoldB; btnKickOff.BorderColor = Color.White; btnKickOff.AccentStrip = VrStyle.CyanA; btnKickOff.ForeColor = VrStyle.TextDark;
        }
        UpdateKickOffText();
    }

    /// <summary>
    /// A blank or whitespace box shows "------"; otherwise the text is trimmed and upper-cased. For
    /// example, " ab12cd " on the Host tab gives "HÉBERGER   [ AB12CD ]".
    /// </summary>
    void UpdateKickOffText() {
        string displayCode = string.IsNullOrWhiteSpace(txtRoomCode.Text) ? "------" : txtRoomCode.Text.Trim().ToUpper();
        if (currentTab == TabMode.Host) {
            btnKickOff.Text = chkUseRelay.Checked ? "HÉBERGER   [ " + displayCode + " ]" : "HÉBERGER LA PARTIE";
        } else if (currentTab == TabMode.Join) {
            btnKickOff.Text = chkUseRelay.Checked ? "REJOINDRE   [ " + displayCode + " ]" : "REJOINDRE LA PARTIE";
        } else {
            btnKickOff.Text = "JOUER EN SOLO";
        }
        btnKickOff.Invalidate();
    }

    void BtnKickOff_Click(object sender, EventArgs e) {
        if (currentTab == TabMode.Host) LaunchGame("host");
        else if (currentTab == TabMode.Join) LaunchGame("join");
        else LaunchGame("solo");
    }

    void ParseRelay(string addr) {
        string a = (addr ?? DEFAULT_RELAY).Trim();
        int idx = a.LastIndexOf(':');
        int p; if (idx > 0 && int.TryParse(a.Substring(idx + 1), out p) && p > 0 && p <= 65535) {
            string hostPortion = a.Substring(0, idx).Trim();
            if (string.IsNullOrEmpty(hostPortion) || string.Equals(hostPortion, "127.0.0.1", StringComparison.OrdinalIgnoreCase) || string.Equals(hostPortion, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(hostPortion, "0.0.0.0", StringComparison.OrdinalIgnoreCase)) {
                relayHost = "203.0.113.10";
                relayPort = 22448;
                return;
            }
            relayHost = hostPortion;
            relayPort = p;
        } else {
            relayHost = "203.0.113.10";
            relayPort = 22448;
        }
    }

    void PingRelayAsync() {
        PingRelayAsync(false);
    }

    /// <summary>
    /// A non-silent ping resets lastRelayPingMs to -1 and repaints at once. A silent ping leaves
    /// the previous reading on screen until the new one arrives.
    /// </summary>
    void PingRelayAsync(bool silent) {
        if (!silent) {
            lastRelayPingMs = -1; hubHeader.Invalidate(); heroPanel.Invalidate();
        }
        // The relay address and session id are copied into locals before queueing, so the worker
        // uses the values from call time even if ParseRelay runs again meanwhile.
        string host = relayHost; int port = relayPort;
        string sid = launcherSessionId;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _) {
            // res stays -2 on timeout or error, and online stays -1 when the count is unknown.
            int res = -2; int online = -1; int matches = 0;
            try {
                Stopwatch sw = Stopwatch.StartNew();
                using (TcpClient tcp = new TcpClient()) {
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    // The connect wait is limited to 2.5 seconds; on timeout res keeps -2.
                    if (ar.AsyncWaitHandle.WaitOne(2500)) {
                        // Only the connect time is measured. It is clamped to at least 1 ms so
                        // that a successful ping never reads 0.
                        tcp.EndConnect(ar); sw.Stop(); res = (int)Math.Max(1, sw.ElapsedMilliseconds);
                        // The heartbeat has its own try block, so a failed reply keeps the
                        // measured latency and only leaves the counts at their defaults.
                        try {
                            tcp.ReceiveTimeout = 2000;
                            tcp.SendTimeout = 2000;
                            NetworkStream ns = tcp.GetStream();
                            byte[] req = Encoding.UTF8.GetBytes("HEARTBEAT " + sid + "\n");
                            ns.Write(req, 0, req.Length);
                            ns.Flush();
                            using (StreamReader sr = new StreamReader(ns, Encoding.UTF8)) {
                                string line = sr.ReadLine();
                                // The reply has the form "OK <online> <matches>", so "OK 12 3"
                                // gives online 12 and matches 3. Missing or non-numeric tokens
                                // leave the defaults.
                                if (!string.IsNullOrEmpty(line) && line.StartsWith("OK ")) {
                                    string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                    int tmp;
                                    if (tokens.Length >= 2 && int.TryParse(tokens[1], out tmp)) online = tmp;
                                    if (tokens.Length >= 3 && int.TryParse(tokens[2], out tmp)) matches = tmp;
                                }
                            }
                        } catch { }
                    }
                }
            } catch { res = -2; }
            // Results are applied on the UI thread and skipped if the form is disposed or has no
            // handle. On failure the online count becomes -1 and the coop count 0. Exceptions from
            // BeginInvoke racing the form's close are swallowed.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => { lastRelayPingMs = res; onlinePlayersCount = (res >= 0) ? online : -1; activeCoopCount = (res >= 0) ? matches : 0; hubHeader.Invalidate(); heroPanel.Invalidate(); })); } catch { }
        });
    }

    /// <summary>
    /// Runs synchronously on the caller's thread. It waits at most 300 ms to connect, uses a 300 ms
    /// send timeout and never reads a reply. Every error is swallowed, so the caller cannot tell
    /// whether the BYE arrived.
    /// </summary>
    void SendRelayByeBestEffort() {
        string host = relayHost; int port = relayPort;
        string sid = launcherSessionId;
        try {
            using (TcpClient tcp = new TcpClient()) {
                IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                if (ar.AsyncWaitHandle.WaitOne(300)) {
                    tcp.EndConnect(ar);
                    tcp.SendTimeout = 300;
                    byte[] req = Encoding.UTF8.GetBytes("BYE " + sid + "\n");
                    NetworkStream ns = tcp.GetStream();
                    ns.Write(req, 0, req.Length);
                    ns.Flush();
                }
            }
        } catch { }
    }
}
