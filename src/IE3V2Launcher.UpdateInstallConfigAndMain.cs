/*
 * Installs game and music data updates, saves and loads the launcher settings, tears down the main
 * form and starts the application. StartUpdateDownload closes running game processes once the user
 * confirms, then shows a modal progress dialog. A thread-pool worker downloads every needed
 * archive through DownloadFileFromRelay into a temp folder, and LauncherData then prepares and
 * applies them; progress reaches the dialog through Invoke. LoadConfig and SaveConfig share the
 * KEY=value file at configPath, and SaveConfig also runs on close and before a self-replacing
 * restart. Main sets up crash logging and refuses to start from inside a temporary archive folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Reflection;
using System.Net.Sockets;
using System.Globalization;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Threading;

internal partial class IE3V2Launcher : Form
{
    // ============================================================
    // Téléchargement d'un fichier via le serveur relay
    // ============================================================
    private void DownloadFileFromRelay(string remoteName, string destPath, Action<long, long> onProgress)
    {
        // Holds the most recent failure, so that once all attempts are used up the caller sees the
        // real cause instead of the generic fallback message.
        Exception lastError = null;
        // Makes up to three attempts. Each failed attempt except the last deletes the partial file
        // and then waits 1200 ms times the attempt number: 1200 ms after the first failure and
        // 2400 ms after the second.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // BeginConnect with WaitOne(5000) puts a five-second bound on the connection;
                    // on timeout the exception counts as a failed attempt.
                    IAsyncResult connectResult = client.BeginConnect(relayHost, relayPort, null, null);
                    if (!connectResult.AsyncWaitHandle.WaitOne(5000))
                        throw new Exception("Impossible de joindre le serveur.");
                    // EndConnect rethrows any connection error, which sends it to the catch block
                    // and the retry logic.
                    client.EndConnect(connectResult);
                    // The 25-second receive timeout applies to each Read, so a transfer that
                    // stalls throws instead of hanging the worker thread.
                    client.ReceiveTimeout = 25000;
                    client.SendTimeout = 5000;

                    NetworkStream stream = client.GetStream();
                    // The protocol uses one ASCII request line, "GET_FILE name" plus a newline.
                    // The server answers with a line "OK <size>" followed by that many raw bytes.
                    byte[] reqBytes = Encoding.ASCII.GetBytes("GET_FILE " + remoteName + "\n");
                    stream.Write(reqBytes, 0, reqBytes.Length);

                    // The header line must be read before any file bytes. An empty or null reply,
                    // or any reply not starting with "OK ", ends the attempt.
                    string resp = ReadTcpLine(stream);
                    if (string.IsNullOrEmpty(resp) || !resp.StartsWith("OK "))
                        throw new Exception("Erreur serveur (" + (resp ?? "vide") + ")");
                    long totalSize;
                    // For the reply "OK 1048576", Substring(3) gives "1048576". A zero, negative
                    // or non-numeric size is rejected.
                    if (!long.TryParse(resp.Substring(3).Trim(), out totalSize) || totalSize <= 0)
                        throw new Exception("Taille de fichier invalide.");

                    byte[] buf = new byte[65536];
                    long received = 0;
                    Stopwatch reportSw = Stopwatch.StartNew();
                    long lastReport = -100;
                    // File.Create truncates any existing file at destPath, so bytes left by an
                    // earlier attempt are overwritten.
                    using (FileStream fs = File.Create(destPath))
                    {
                        while (received < totalSize)
                        {
                            // Never asks for more than remains, so nothing past totalSize is
                            // consumed. For a 100000-byte file, the first read asks for 65536
                            // bytes and the next for 34464.
                            int want = (int)Math.Min(buf.Length, totalSize - received);
                            int got = stream.Read(buf, 0, want);
                            // A Read returning zero means the peer closed the connection before
                            // sending the announced size.
                            if (got <= 0) throw new Exception("Connexion interrompue pendant le téléchargement.");
                            fs.Write(buf, 0, got);
                            received += got;
                            if (onProgress != null)
                            {
                                long elapsedMs = reportSw.ElapsedMilliseconds;
                                // Throttles callbacks to about one per 60 ms, but always reports
                                // the final chunk so the caller sees done equal to total. Starting
                                // lastReport at -100 makes the first chunk report at once.
                                if (received >= totalSize || elapsedMs - lastReport >= 60)
                                {
                                    lastReport = elapsedMs;
                                    onProgress(received, totalSize);
                                }
                            }
                        }
                    }
                    // Returning here leaves the retry loop; the using blocks close the file and
                    // the socket.
                    return; // succès
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < 3)
                {
                    // Only attempts that will be retried delete the partial file; after the last
                    // attempt it stays on disk. Errors while deleting are ignored.
                    try { if (File.Exists(destPath)) File.Delete(destPath); } catch { }
                    Thread.Sleep(1200 * attempt);
                }
            }
        }
        // Every pass through the loop that does not return sets lastError in the catch block, so
        // the original exception is the one rethrown.
        throw lastError ?? new Exception("Échec du téléchargement de " + remoteName);
    }

    /// <summary>
    /// Runs on the UI thread. It closes the games if confirmed, builds the dialog, starts the
    /// worker when the dialog is shown, blocks in ShowDialog until the worker closes it, then
    /// handles failure, a restart, or success.
    /// </summary>
    private void StartUpdateDownload()
    {
        // Auto-quit dialog
        List<Process> gameProcs = new List<Process>();
        try {
            // Gathers processes only for the games whose data will be replaced: boej_v2 for the
            // boej flag, and cs_v2 for either of the two cs flags that include it.
            if (needBoejUpdate) gameProcs.AddRange(Process.GetProcessesByName("boej_v2"));
            if (needCsUpdate || needCsDllUpdate) gameProcs.AddRange(Process.GetProcessesByName("cs_v2"));
            if (gameProcs.Count > 0) {
                // Declining returns before any dialog or download, leaving the install untouched.
                if (!ShowVrConfirmDialog(this, "JEU ACTUELLEMENT OUVERT", "FERMETURE REQUISE",
                        "Le jeu est actuellement ouvert.\nLe fermer automatiquement pour installer la mise à jour ?",
                        "FERMER ET INSTALLER", VrStyle.GoldA)) return;
                foreach (Process p in gameProcs) {
                    // Waits up to two seconds after Kill so the process releases its files. Errors
                    // are ignored, for example when the process has already exited.
                    try { p.Kill(); p.WaitForExit(2000); } catch {}
                }
            }
        } finally {
            // The finally block disposes the Process handles on every path, including the early
            // return when the user declines.
            foreach (Process p in gameProcs) { try { p.Dispose(); } catch {} }
        }

        // A borderless dialog with no control box cannot be closed by the user; only the worker's
        // final Invoke closes it.
        using (Form dlg = new Form())
        {
            dlg.Text = "Mise à jour en cours..."; dlg.AutoScaleMode = AutoScaleMode.None;
            dlg.ClientSize = new Size(468, 176);
            dlg.StartPosition = FormStartPosition.CenterParent; dlg.FormBorderStyle = FormBorderStyle.None; dlg.ControlBox = false; dlg.ShowInTaskbar = false;
            dlg.BackColor = VrStyle.BgDeep; dlg.ForeColor = Color.White;
            dlg.HandleCreated += (s, e) => DwmNative.ApplyWindowPolish(((Form)s).Handle, true);
            // DoubleBuffered is a protected property, so it is set through reflection to reduce
            // flicker during frequent repaints.
            typeof(Form).InvokeMember("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty, null, dlg, new object[] { true });
            dlg.Paint += (s, e) => PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(155, VrStyle.GoldA));

            Panel hdr = new Panel();
            hdr.Location = new Point(2, 2); hdr.Size = new Size(dlg.ClientSize.Width - 4, 48);
            hdr.BackColor = Color.Transparent;
            // Paints a 3-pixel gradient band along the top edge and a separator line with a
            // 2-pixel gradient strip at the bottom of the 48-pixel header.
            hdr.Paint += (s, e) =>
            {
                Rectangle r = new Rectangle(0, 0, ((Panel)s).Width, 3);
                e.Graphics.FillRectangle(VrStyle.MakeLinearBrush(r, VrStyle.GoldA, VrStyle.Magenta, LinearGradientMode.Horizontal), 0, 0, r.Width, 3);
                using (Pen headerPen = new Pen(Color.FromArgb(70, 196, 174, 255))) e.Graphics.DrawLine(headerPen, 0, 47, ((Panel)s).Width, 47);
                using (Brush headerLine = VrStyle.MakeLinearBrush(r, Color.FromArgb(0, 0, 0, 0), Color.FromArgb(210, 130, 225, 255), LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(headerLine, 0, 46, ((Panel)s).Width, 2);
            };

            Label lbl = new Label(); lbl.Text = "Connexion au serveur de mise à jour...";
            lbl.Location = new Point(22, 66); lbl.Size = new Size(424, 24);
            lbl.Font = new Font("Segoe UI", 9.6f, FontStyle.Bold); lbl.ForeColor = VrStyle.GoldA;
            lbl.BackColor = Color.Transparent;

            VrProgressBar pb = new VrProgressBar();
            // A range of 0 to 1000 lets progress move in per-mille steps rather than whole
            // percents.
            pb.Location = new Point(22, 98); pb.Size = new Size(424, 24); pb.Minimum = 0; pb.Maximum = 1000;
            Label lblSub = new Label(); lblSub.Text = "";
            lblSub.Location = new Point(22, 132); lblSub.Size = new Size(424, 22);
            lblSub.Font = new Font("Segoe UI", 8.8f, FontStyle.Italic); lblSub.ForeColor = Color.FromArgb(165, 200, 240);
            lblSub.BackColor = Color.Transparent;
            dlg.Controls.AddRange(new Control[] { hdr, lbl, pb, lblSub });

            // The worker writes failMsg before closing the dialog, and the UI thread reads it
            // after ShowDialog returns. A non-null value means the update failed.
            string failMsg = null;
            bool restartLauncher = false;

            // Runs on the UI thread through Invoke. A negative progress switches to the marquee
            // style; any other value is clamped into 0..1000 on the continuous bar, so 1200 shows
            // as 1000.
            Action<string, string, int> setUi = (msg, sub, progress) => {
                if (lbl == null || lbl.IsDisposed) return;
                lbl.Text = msg;
                lblSub.Text = sub ?? "";
                if (progress >= 0) {
                    if (pb.Style != ProgressBarStyle.Continuous) pb.Style = ProgressBarStyle.Continuous;
                    pb.Value = Math.Min(1000, Math.Max(0, progress));
                } else {
                    if (pb.Style != ProgressBarStyle.Marquee) pb.Style = ProgressBarStyle.Marquee;
                    pb.MarqueeAnimationSpeed = 30;
                }
                // Processes pending messages so the new text and bar value paint before the
                // worker's next report.
                Application.DoEvents();
            };

            // The music is stopped while its assets\bgm folder is replaced. The flag records this
            // so the music is restarted after either failure or success.
            bool bgmStoppedForUpdate = needBgmUpdate;
            if (bgmStoppedForUpdate) ShutdownBgm();

            // The worker starts from Shown, so the dialog's handle exists before the first Invoke
            // from the worker.
            dlg.Shown += (s, e) => ThreadPool.QueueUserWorkItem(delegate
            {
                Action<string, string, int> report = (msg, sub, progress) => {
                    // Invoke blocks the worker until the UI has been updated. Any exception, such
                    // as one from a closed dialog, is swallowed so reporting can never abort the
                    // install.
                    try { dlg.Invoke(setUi, msg, sub, progress); } catch { }
                };
                try
                {
                    List<string> toReplace = new List<string>();
                    List<string> downloads = new List<string>();

                    // Each flag adds a local folder to replace and its relay archive, and the two
                    // lists grow in step. Because tempZips follows the download order, folder and
                    // archive share an index when passed to LauncherData.
                    if (needBoejUpdate) { toReplace.Add("launcher\\boej_v2_data"); downloads.Add("launcher/boej_v2_data.zip"); }
                    if (needCsUpdate) { toReplace.Add("launcher\\cs_v2_data"); downloads.Add("launcher/cs_v2_data.zip"); }
                    if (needCsDllUpdate) { toReplace.Add(@"system\cs_v2_data"); downloads.Add("launcher/cs_v2_dll.zip"); }
                    if (needCsReglagesUpdate) { toReplace.Add(@"fonts\Fonts\Reglages_FILE"); downloads.Add("launcher/cs_v2_reglages.zip"); }
                    if (needCsIpsUpdate) { toReplace.Add(@"fonts\Fonts\In_Preparation_Sur_Story_V3_Community_Edition\V3CE_ips"); downloads.Add("launcher/cs_v2_ips.zip"); }
                    if (needBgmUpdate) { toReplace.Add("assets\\bgm"); downloads.Add("launcher/launcher_bgm.zip"); }

                    // PHASE 1 — download all archives BEFORE touching the current install
                    report("Téléchargement des nouveautés...", restartLauncher ? "Installation d'une mise à jour du launcher" : (toReplace.Count > 0 ? "Dossiers : " + string.Join(", ", toReplace) : null), -1);

                    // Deleting and recreating the temp folder keeps archives from an earlier
                    // interrupted run out of this update.
                    string tempDir = Path.Combine(baseDir, "Mise_a_jour_temp");
                    if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                    Directory.CreateDirectory(tempDir);

                    List<string> tempZips = new List<string>();
                    // Every archive is downloaded before phase two begins. A download that throws
                    // jumps to the catch block while the current folders are still untouched.
                    for (int i = 0; i < downloads.Count; i++)
                    {
                        string dlName = downloads[i];
                        // For "launcher/boej_v2_data.zip", GetFileName gives "boej_v2_data.zip",
                        // and removing ".zip" leaves "boej_v2_data" as the label.
                        string fileLbl = Path.GetFileName(dlName).Replace(".zip", "").Replace("launcher/", "");
                        string destPath = Path.Combine(tempDir, Path.GetFileName(dlName));

                        // A second 80 ms throttle, measured with Environment.TickCount on top of
                        // the download's own 60 ms one, limits how often the worker blocks on
                        // Invoke.
                        long lastReportMs = -1;
                        DownloadFileFromRelay(dlName, destPath, delegate(long done, long total)
                        {
                            long nowMs = Environment.TickCount;
                            if (lastReportMs < 0 || nowMs - lastReportMs >= 80 || done >= total)
                            {
                                lastReportMs = nowMs;
                                // Progress is in per mille and computed in long arithmetic: 30 MB
                                // done of 120 MB gives 250. The label shows the archive's
                                // position, for example 2/3.
                                report("Téléchargement de " + fileLbl + " (" + (i + 1) + "/" + downloads.Count + ")", null, (int)(done * 1000L / total));
                            }
                        });

                        tempZips.Add(destPath);
                    }

                   // PHASE 2 — hot-swap des dossiers de données
                        // On prépare d'abord les zips (extraction),
                        // puis on swap tout d'un coup : aucune fenêtre de dossier manquant pendant l'extraction.
                        if (toReplace.Count > 0 || restartLauncher)
                        {
                            // Preparation extracts the archives before any folder is swapped. The
                            // bar stays fixed at 900 through both steps.
                            report("Préparation de la restauration...", restartLauncher ? "Intégration du personnage personnalisé" : null, 900);
                            // Returns null on success, or an error message that becomes failMsg.
                            string applyPrepErr = LauncherData.PrepareApplyPacks(
                                toReplace, tempZips, baseDir, tempDir, restartLauncher,
                                (msg) => report("Préparation de la restauration... " + msg, null, 900));
                            if (applyPrepErr != null) failMsg = applyPrepErr;
                        }

                        // The apply step runs only when preparation produced no error.
                        if (failMsg == null && (toReplace.Count > 0 || restartLauncher))
                        {
                            report("Installation des mises à jour...", null, 900);
                            string applyErr = LauncherData.ApplyPreparedPack(
                                toReplace, baseDir, "MAJ_V2", restartLauncher,
                                (msg) => report("Installation des mises à jour... " + msg, null, 900));
                            if (applyErr != null) failMsg = applyErr;
                        }

                    // The temp folder is removed best-effort on the normal path. After an
                    // exception it stays until the next update run wipes it before downloading.
                    try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                }
                catch (Exception ex)
                {
                    // Any exception from downloading, preparing or applying becomes the message
                    // shown to the user.
                    failMsg = ex.Message;
                }

                // Closing the dialog here unblocks ShowDialog on the UI thread whether the worker
                // succeeded or failed.
                try { dlg.Invoke((Action)dlg.Close); } catch { }
            });

            dlg.ShowDialog(this);

            if (failMsg != null)
            {
                // On failure the update flags stay set, so the update buttons still offer the
                // update.
                if (bgmStoppedForUpdate) { EnsureBgmStarted(); RefreshBgmButtons(); }
                ShowVrMessageDialog(this, "ERREUR DE MISE À JOUR", "INSTALLATION INTERROMPUE", "Échec de la mise à jour :\n" + failMsg, VrStyle.RedA, VrIconKind.Warning);
                return;
            }

            if (restartLauncher)
            {
                // Self-replacement path: the new executable is expected at IE3_V2_Launcher.new.exe
                // in baseDir.
                string currentExe = Application.ExecutablePath;
                string newExe = Path.Combine(baseDir, "IE3_V2_Launcher.new.exe");
                string applyScript = Path.Combine(baseDir, "_apply_update.bat");
                // Media is stopped and settings saved here because Environment.Exit below ends the
                // process without going through OnFormClosing.
                ShutdownMfPlayer(); ShutdownBgm(); SaveConfig();
                // Libère Discord RPC sans bloquer le thread UI.
                DiscordRpcClient rpcUpdate = discordRpc; discordRpc = null;
                // The field is cleared first, so nothing else picks up the RPC client while it is
                // disposed on a pool thread.
                ThreadPool.QueueUserWorkItem(delegate { try { if (rpcUpdate != null) rpcUpdate.Dispose(); } catch { } });

                // Le script remplace l'exécutable une fois le launcher fermé, puis le relance.
                string updScript =
                    "@echo off\r\n" +
                    "chcp 65001 >nul\r\n" +
                    "set /a tries=0\r\n" +
                    ":retry\r\n" +
                    "ping -n 2 127.0.0.1 >nul\r\n" +
                    "move /y \"%UPD_SRC%\" \"%UPD_DST%\" >nul 2>&1\r\n" +
                    "if errorlevel 1 (\r\n" +
                    "  set /a tries+=1\r\n" +
                    "  if %tries% LSS 15 goto retry\r\n" +
                    ")\r\n" +
                    "start \"\" \"%UPD_DST%\"\r\n" +
                    "del \"%~f0\" >nul 2>&1\r\n";
                // The script waits about a second with ping and retries the move up to 15 times
                // until the old executable is released. It then starts the new one and deletes
                // itself. UTF-8 is written without a BOM because cmd would read BOM bytes as part
                // of the first command.
                File.WriteAllText(applyScript, updScript, new UTF8Encoding(false));

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // /d skips cmd AutoRun commands. The doubled quotes keep the quoted script path
                // intact under cmd's /c quote handling.
                psi.Arguments = "/d /c \"\"" + applyScript + "\"\"";
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The paths are passed as environment variables rather than embedded in the script
                // text, so they need no batch escaping.
                psi.EnvironmentVariables["UPD_SRC"] = newExe;
                psi.EnvironmentVariables["UPD_DST"] = currentExe;
                Process.Start(psi);
                // Exits at once so the running executable is unlocked for the script's move.
                Environment.Exit(0);
                return;
            }

            // Normal Sync Success
            updateAvailable = false; needBoejUpdate = false; needCsUpdate = false; needCsDllUpdate = false; needCsReglagesUpdate = false; needCsIpsUpdate = false; needBgmUpdate = false; needLauncherUpdate = false;
            // Runs after all update flags are cleared, so the buttons reflect that nothing is
            // pending.
            RefreshUpdateButtons();
            if (bgmStoppedForUpdate) { EnsureBgmStarted(); RefreshBgmButtons(); }
            if (lblStatus != null) lblStatus.Text = "Mise à jour v" + latestVersionStr + " installée avec succès !";
            ShowVrMessageDialog(this, "MISE À JOUR INSTALLÉE", "VERSION v" + latestVersionStr, "Mise à jour v" + latestVersionStr + " installée avec succès !\nTu peux maintenant lancer le jeu.", VrStyle.GreenA, VrIconKind.Check);
        }
    }

    /// <summary>
    /// Splits each line at the first '=' so values may contain '='. Lines without '=' or starting
    /// with it are skipped, unknown keys are ignored, and a later duplicate overrides an earlier
    /// one. DIFF is clamped to 0..2 and the volumes to 0..1. Volumes parse with the invariant
    /// culture, so "0,5" is rejected and the current value kept.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            if (!File.Exists(configPath)) return;
            string[] lines = File.ReadAllLines(configPath);
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key == "NICK" && !string.IsNullOrEmpty(value)) txtNick.Text = value;
                else if (key == "RELAY" && !string.IsNullOrEmpty(value)) ParseRelay(value);
                else if (key == "USE_RELAY") chkUseRelay.Checked = true;
                else if (key == "DIRECT_IP" && !string.IsNullOrEmpty(value)) txtDirectIp.Text = value;
                else if (key == "DIRECT_PORT" && !string.IsNullOrEmpty(value)) txtDirectPort.Text = value;
                else if (key == "DIFF" && int.TryParse(value, out int parsedDiff)) selectedDiff = Math.Max(0, Math.Min(2, parsedDiff));
                else if (key == "WIFI") chkWifi.Checked = false;
                else if (key == "BACKUP") chkAutoBackup.Checked = value == "1";
                else if (key == "VOICES") voicesEnabled = value != "0";
                else if (key == "SKIP_INTRO") skipIntros = value == "1";
                else if (key == "MINIMIZE_ON_LAUNCH") minimizeOnLaunch = value == "1";
                else if (key == "DISCORD_RPC") discordRpcEnabled = value != "0";
                else if (key == "BGM_ON") bgmEnabled = value != "0";
                else if (key == "BGM_VOL"
                         && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedBgm))
                    bgmVolume = Math.Max(0.0, Math.Min(1.0, parsedBgm));
                else if (key == "ROM_IE3") customIe3RomPath = value;
                else if (key == "INTRO_VOL"
                         && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedIntroVol))
                    savedIntroVolume = Math.Max(0.0, Math.Min(1.0, parsedIntroVol));
                else if (key == "ACTIVE_SAVE") activeSaveId = value;
                else if (key == "ACTIVE_CS_SAVE") activeCsSaveId = value;
            }
            // The refreshes run only when the file exists and parsing did not throw; any exception
            // skips them silently.
            RefreshBgmButtons();
            RefreshPills();
            UpdateActiveSaveStatus();
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file with every key on each call. Null strings are written as empty
    /// values. Volumes use the invariant "0.00" format that LoadConfig parses back, so 0.5 becomes
    /// "0.50". Write errors are swallowed.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            List<string> lines = new List<string>();
            lines.Add("NICK=" + txtNick.Text.Trim());
            // Saved in the host:port form that LoadConfig hands to ParseRelay.
            lines.Add("RELAY=" + relayHost + ":" + relayPort);
            lines.Add("USE_RELAY=" + (chkUseRelay.Checked ? "1" : "0"));
            lines.Add("DIRECT_IP=" + txtDirectIp.Text.Trim());
            lines.Add("DIRECT_PORT=" + txtDirectPort.Text.Trim());
            lines.Add("DIFF=" + selectedDiff);
            lines.Add("WIFI=" + (chkWifi.Checked ? "1" : "0"));
            lines.Add("BACKUP=" + (chkAutoBackup.Checked ? "1" : "0"));
            lines.Add("VOICES=" + (voicesEnabled ? "1" : "0"));
            lines.Add("SKIP_INTRO=" + (skipIntros ? "1" : "0"));
            lines.Add("MINIMIZE_ON_LAUNCH=" + (minimizeOnLaunch ? "1" : "0"));
            lines.Add("DISCORD_RPC=" + (discordRpcEnabled ? "1" : "0"));
            lines.Add("BGM_ON=" + (bgmEnabled ? "1" : "0"));
            lines.Add("BGM_VOL=" + bgmVolume.ToString("0.00", CultureInfo.InvariantCulture));
            lines.Add("ROM_IE3=" + (customIe3RomPath ?? ""));
            lines.Add("INTRO_VOL=" + savedIntroVolume.ToString("0.00", CultureInfo.InvariantCulture));
            lines.Add("ACTIVE_SAVE=" + (activeSaveId ?? ""));
            lines.Add("ACTIVE_CS_SAVE=" + (activeCsSaveId ?? ""));
            File.WriteAllLines(configPath, lines.ToArray());
        }
        catch { }
    }

    /// <summary>
    /// Stops the players and every timer so no tick runs against torn-down state, then saves the
    /// settings before the bounded background shutdown.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        ShutdownMfPlayer();
        ShutdownBgm();
        if (bgmVolumePopup != null && !bgmVolumePopup.IsDisposed) { try { bgmVolumePopup.Hide(); } catch { } }
        if (bgmTimer != null) { bgmTimer.Stop(); bgmTimer.Dispose(); bgmTimer = null; }
        HideFadeCurtain();
        if (uiAnimTimer != null) { uiAnimTimer.Stop(); uiAnimTimer.Dispose(); uiAnimTimer = null; }
        if (copyFeedbackTimer != null) { copyFeedbackTimer.Stop(); copyFeedbackTimer.Dispose(); copyFeedbackTimer = null; }
        if (fadeTimer != null) { fadeTimer.Stop(); fadeTimer.Dispose(); fadeTimer = null; }
        if (hudAutoHideTimer != null) { hudAutoHideTimer.Stop(); hudAutoHideTimer.Dispose(); hudAutoHideTimer = null; }
        if (mfPollTimer != null) { mfPollTimer.Stop(); mfPollTimer.Dispose(); mfPollTimer = null; }
        if (heartbeatTimer != null) { heartbeatTimer.Stop(); heartbeatTimer.Dispose(); heartbeatTimer = null; }
        if (uiToolTip != null) { uiToolTip.Dispose(); uiToolTip = null; }
        SaveConfig();
        // Déconnexion Discord et message de départ au relay en arrière-plan,
        // avec une attente bornée pour ne pas bloquer la fermeture.
        DiscordRpcClient rpcSnap = discordRpc; discordRpc = null;
        // A background thread cannot keep the process alive, and Join(180) caps the wait at 180
        // ms. If disposal or the relay goodbye takes longer, closing continues without them.
        Thread rpcShutdown = new Thread(() => {
            try { if (rpcSnap != null) rpcSnap.Dispose(); } catch { }
            SendRelayByeBestEffort();
        });
        rpcShutdown.IsBackground = true;
        rpcShutdown.Start();
        rpcShutdown.Join(180);
        base.OnFormClosing(e);
    }

    /// <summary>
    /// The popups are detached from their Owner before disposal, then the cover and banner images
    /// are released.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        if (bgmVolumePopup != null && !bgmVolumePopup.IsDisposed)
        {
            try { bgmVolumePopup.Owner = null; bgmVolumePopup.Dispose(); } catch { }
        }
        if (fadeCurtain != null && !fadeCurtain.IsDisposed)
        {
            try { fadeCurtain.Owner = null; fadeCurtain.Dispose(); } catch { }
        }
        if (videoHudOverlay != null && !videoHudOverlay.IsDisposed)
        {
            try { videoHudOverlay.Owner = null; videoHudOverlay.Dispose(); } catch { }
        }
        for (int i = 0; i < tileCovers.Length; i++)
        {
            // A tile cover can be the same Image object as bannerImg or csBannerImg. Skipping
            // those keeps the shared image from being disposed twice; the banners are disposed
            // once below.
            if (tileCovers[i] != null && !object.ReferenceEquals(tileCovers[i], bannerImg) && !object.ReferenceEquals(tileCovers[i], csBannerImg))
            {
                try { tileCovers[i].Dispose(); } catch { }
            }
            tileCovers[i] = null;
        }
        if (bannerImg != null)
        {
            try { bannerImg.Dispose(); } catch { }
            bannerImg = null;
        }
        if (csBannerImg != null)
        {
            try { csBannerImg.Dispose(); } catch { }
            csBannerImg = null;
        }
    }

    /// <summary>
    /// Normalizes slashes, lowercases, and requires the directory to lie under the user temp path.
    /// It then looks for any of a fixed set of folder-name fragments. Null or empty input returns
    /// false.
    /// </summary>
    private static bool IsRunningInsideTempArchive(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return false;
        string p = dir.Replace('/', '\\').ToLowerInvariant();
        string t = Path.GetTempPath().Replace('/', '\\').ToLowerInvariant();
        if (!p.StartsWith(t)) return false;
        return p.Contains("\\temp1_") || p.Contains("\\temp2_") || p.Contains("\\temp3_") ||
               p.Contains(".zip\\") || p.Contains("\\7zo") || p.Contains("\\rar$") || p.Contains("\\wz");
    }

    /// <summary>
    /// Appends a timestamp, the source tag, the launcher version and the full exception text with
    /// stack trace. A null exception is ignored, and write errors are swallowed so logging never
    /// throws from the handlers.
    /// </summary>
    private static void LogFatalCrash(string source, Exception ex)
    {
        if (ex == null) return;
        try {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_crash.log");
            string content = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] (" + source + ") v" + LAUNCHER_VERSION + "\r\n" + ex + "\r\n\r\n";
            File.AppendAllText(logPath, content, Encoding.UTF8);
        } catch {}
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // DPI behavior is set before any window is created.
        DwmNative.EnableCrispDpi();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to the ThreadException handler, which only
        // logs them, so the app keeps running afterward. The AppDomain handler logs exceptions
        // from other threads; a non-Exception object becomes null and is skipped.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += new System.Threading.ThreadExceptionEventHandler((s, e) => {
            LogFatalCrash("UIThread", e.Exception);
        });
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((s, e) => {
            LogFatalCrash("AppDomain", e.ExceptionObject as Exception);
        });
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        // Returns before any form is created, so no settings or save data are touched from the
        // temp folder.
        if (IsRunningInsideTempArchive(exeDir))
        {
            MessageBox.Show(
                "Tu as lancé le launcher directement depuis l'aperçu du fichier .zip (dossier temporaire Windows) !\n\n" +
                "Fais un clic droit sur le fichier .zip -> « Extraire tout... » dans un vrai dossier (ex : Bureau ou Mes Jeux) " +
                "avant de lancer IE3_V2_Launcher.exe, sinon tes sauvegardes et les jeux ne pourront pas se charger.",
                "Extraction du .zip requise — PritaTo Launcher",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        Application.Run(new IE3V2Launcher());
    }

    static readonly Random Rng = new Random();

    /// <summary>
    /// Mutable record for one save profile, filled and read by the save-management code.
    /// </summary>
    private class SaveProfileInfo
    {
        public string Id;
        public string Name;
        public string DataDir;
        public DateTime LastUsed;
        public long PlaySeconds;
        public bool HasSaveFiles;
        public bool IsDefault;
    }

    private partial class VrSaveRowCard : Control
    {
        /// <summary>
        /// hovered is set by mouse enter and leave. Each change calls Invalidate so the card
        /// repaints in its new state.
        /// </summary>
        public SaveProfileInfo Profile; public bool IsActiveSave; public bool IsSelected; private bool hovered;
        public VrSaveRowCard(SaveProfileInfo profile, bool isActive, bool isSelected)
        {
            Profile = profile; IsActiveSave = isActive; IsSelected = isSelected;
            // User painting with double buffering and a transparent background. Each card has a
            // fixed height of 64 pixels.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Cursor = Cursors.Hand; Height = 64;
        }
        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
    }
}
