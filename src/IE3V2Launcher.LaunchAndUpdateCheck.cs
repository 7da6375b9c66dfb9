/*
 * Starts the game emulator, either as one monitored instance or as a two-window local test, and
 * checks a relay server for updated game, mod, music and launcher files. LaunchGame runs its
 * checks in order and returns early with a dialog on the first failure, then builds a command line
 * and hands off to StartMonitoredGameProcess. LaunchLocalDualTest starts a host process at once
 * and a join process from a one-shot timer, each with its own data folder seeded from the main
 * save. CheckUpdatesAsync sends one UPDATE_INFO line on a pool thread, compares the advertised
 * SHA-256 values with local files through ComputeSha256, and applies the results on the UI thread,
 * where RefreshUpdateButtons repaints the update buttons. DownloadAndInstallUpdateFile stages a
 * download, checks its hash, and swaps it in while keeping a .bak copy until the move succeeds.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Collections.Generic;

internal partial class IE3V2Launcher : Form
{
    /// <summary>
    /// Role "solo" and "host" get their own handling; any other role string is treated as joining
    /// someone else's room.
    /// </summary>
    private void LaunchGame(string role)
    {
        // Chrono Stones mode hands the whole launch to LaunchChronoStones, so none of the IE3
        // checks below run for it.
        if (this.activeGameIsCS)
        {
            this.LaunchChronoStones(role);
            return;
        }
        // A nonzero runningGameCount blocks a second launch, so only one game runs from this path
        // at a time.
        if (this.runningGameCount > 0)
        {
            IE3V2Launcher.ShowVrMessageDialog(this, "JEU DÉJÀ LANCÉ", "SESSION EN COURS", "Un jeu est déjà en cours d'exécution !\nFerme d'abord la fenêtre du jeu actuel avant d'en relancer un autre.", VrStyle.GoldA, VrIconKind.Info);
            return;
        }
        // A false result ends the launch here without any further dialog from this method.
        if (!this.CheckSystemPrerequisites())
        {
            return;
        }
        string ie3Dir = GetIe3Dir();
        string exe = Path.Combine(ie3Dir, "boej_v2.exe");
        if (!File.Exists(exe))
        {
            IE3V2Launcher.ShowVrMessageDialog(this, "FICHIER MANQUANT", "INAZUMA ELEVEN 3", "boej_v2.exe introuvable dans :\n" + ie3Dir, VrStyle.RedA, VrIconKind.Warning);
            return;
        }
        // romWarn stays null unless VerifyIe3Rom actually runs. Because of short-circuiting, that
        // only happens when a stored path exists. FindRomPath then replaces a missing path or one
        // the check rejected.
        string romWarn = null;
        if (this.romPath == null || !File.Exists(this.romPath) || !VerifyIe3Rom(this.romPath, out romWarn))
        {
            this.romPath = FindRomPath();
        }
        // If the search found nothing, the user is offered the picker. The message quotes the
        // verification warning when a stored ROM was rejected, and a generic message otherwise.
        // The path is checked again afterwards because the picker can be cancelled.
        if (this.romPath == null || !File.Exists(this.romPath))
        {
            string msgRom = (romWarn != null) ? ("ROM Inazuma Eleven 3 invalide détectée :\n\n" + romWarn + "\n\nVeux-tu sélectionner ta ROM « Les Ogres attaquent ! » EUR (.3ds / .cia déchiffrée) ?") : "Aucune ROM Inazuma Eleven 3 : Les Ogres attaquent ! EUR (00040000000F7F00) n'a été trouvée.\n\nVeux-tu sélectionner ton fichier .3ds / .cia maintenant ?";
            if (IE3V2Launcher.ShowVrConfirmDialog(this, "ROM IE3 REQUISE", "VÉRIFICATION DU FICHIER ROM", msgRom, "SÉLECTIONNER LA ROM", VrStyle.GoldA))
            {
                this.PickActiveGameRom();
            }
            if (this.romPath == null || !File.Exists(this.romPath))
            {
                return;
            }
        }
        // With the relay on and no code typed, a host gets a fresh code. It is stored in
        // hostRoomCode and echoed into the text box so it can be shared. A joiner is stopped
        // instead. Solo and non-relay launches skip this and may pass an empty code to ApplyEnv.
        string code = SanitizeRoomCodeInput(this.txtRoomCode.Text);
        if (role != "solo" && this.chkUseRelay.Checked && string.IsNullOrEmpty(code))
        {
            if (role == "host")
            {
                code = GenerateRoomCode();
                this.hostRoomCode = code;
                this.txtRoomCode.Text = code;
            }
            else
            {
                IE3V2Launcher.ShowVrMessageDialog(this, "CODE DE SALLE REQUIS", "CONNEXION COOP ONLINE", "Entre le code de salle à 6 lettres donné par ton ami avant de rejoindre la partie !", VrStyle.GoldA, VrIconKind.Warning);
                return;
            }
        }
        // A blank nickname falls back by role: solo gives "Joueur", host gives "Hote", and
        // anything else gives "Client".
        string nick = string.IsNullOrWhiteSpace(this.txtNick.Text) ? ((role == "solo") ? "Joueur" : ((role == "host") ? "Hote" : "Client")) : this.txtNick.Text.Trim();
        // Config, save backup and the last-used mark all happen before the process starts, so they
        // take effect even if the start later fails.
        this.SaveConfig();
        this.BackupSaveData();
        TouchSaveLastUsed(this.activeSaveId);
        string dataDir = GetActiveDataDir();
        // The argument string is the quoted ROM path, plus --data when there is an active data
        // folder. For example, C:\r.3ds and D:\s give "\"C:\r.3ds\" --data \"D:\s\"". The folder
        // is created first so the emulator finds it.
        string gameArgs = "\"" + this.romPath + "\"";
        if (!string.IsNullOrEmpty(dataDir))
        {
            Directory.CreateDirectory(dataDir);
            gameArgs += " --data \"" + dataDir + "\"";
        }
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.Arguments = gameArgs;
        psi.WorkingDirectory = ie3Dir;
        // UseShellExecute must be false for environment variables set on ProcessStartInfo, as
        // ApplyEnv does, to reach the child process.
        psi.UseShellExecute = false;
        ApplyEnv(psi, role, this.chkUseRelay.Checked, nick, code);
        // selectedDiff 1 maps to Difficile and 2 to Hardcore; any other value shows Normal. Solo
        // and host both show the difficulty, while a joiner gets a generic line.
        string diffLbl = (this.selectedDiff == 1) ? "Difficile" : ((this.selectedDiff == 2) ? "Hardcore" : "Normal");
        string gameTitleLong = (role == "solo") ? "IE3 — Mode Solo" : ((role == "host") ? "IE3 — Coop Online (Hôte)" : "IE3 — Coop Online (Invité)");
        string gameSubLine = (role == "solo") ? "Difficulté : " + diffLbl : ((role == "host") ? "Difficulté : " + diffLbl : "Partie multijoueur");
        Process p = StartMonitoredGameProcess(psi, false, role, this.romPath, this.activeSaveId, gameTitleLong, gameSubLine, "Inazuma Eleven 3 — PritaTo Édition Online");
        // A null process means the start did not succeed, so the status text and minimizing are
        // skipped.
        if (p == null)
        {
            return;
        }
        string saveLabel = "  [" + GetActiveSaveName() + "]";
        if (role == "solo")
        {
            this.lblStatus.Text = "Mode Solo lancé !" + saveLabel;
        } else if (this.chkUseRelay.Checked)
        {
            this.lblStatus.Text = ((role == "host") ? "Salle créée : " : "Connexion à la salle : ") + code + saveLabel;
        }
        else
        {
            this.lblStatus.Text = "Partie lancée !" + saveLabel;
        }
        if (this.minimizeOnLaunch)
        {
            this.WindowState = FormWindowState.Minimized;
        }
    }

    /// <summary>
    /// Seeds a player data folder with the main save so a fresh instance starts from it. Copying
    /// happens only when the target save folder is missing or has no files and the source has
    /// files, so an existing save in the target is never overwritten. Only top-level files are
    /// copied, not subfolders.
    /// </summary>
    private void SeedSaveIfEmpty(string targetDataDir)
    {
        string rel     = Path.Combine("user", "savedata", TITLE_ID);
        string dst     = Path.Combine(targetDataDir, rel);
        if (Directory.Exists(dst) && Directory.GetFiles(dst).Length > 0)
        {
            return;
        }
        string srcSave = GetSaveDataDir();
        if (!Directory.Exists(srcSave) || Directory.GetFiles(srcSave).Length == 0)
        {
            return;
        }
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(srcSave))
        {
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        }
        // The ".format" companion is a file named after the save folder and stored beside it, so
        // its path is built by appending to the folder path, not by combining.
        if (File.Exists(srcSave + ".format"))
        {
            File.Copy(srcSave + ".format", dst + ".format", true);
        }
    }

    /// <summary>
    /// Mirrors a folder tree depth-first, overwriting files of the same name. Files that exist only
    /// in the destination are left in place. A missing source does nothing.
    /// </summary>
    private void CopyDirRecursive(string srcDir, string dstDir)
    {
        if (!Directory.Exists(srcDir)) return;
        Directory.CreateDirectory(dstDir);
        foreach (string f in Directory.GetFiles(srcDir))
        {
            File.Copy(f, Path.Combine(dstDir, Path.GetFileName(f)), true);
        }
        foreach (string d in Directory.GetDirectories(srcDir))
        {
            CopyDirRecursive(d, Path.Combine(dstDir, Path.GetFileName(d)));
        }
    }

    /// <summary>
    /// Runs two instances on one machine, a host and a joiner sharing one room code, each with its
    /// own data folder so their saves do not collide. The second start is delayed on a WinForms
    /// timer, so it runs on the UI thread after the first process has had time to start.
    /// </summary>
    private void LaunchLocalDualTest()
    {
        if (this.activeGameIsCS)
        {
            this.EnsureChronoStonesDllInstalled();
            string csDir = GetCsDir();
            string csExe = Path.Combine(csDir, "cs_v2.exe");
            string csRomWarn;
            string csRom = this.FindChronoStonesRomPath(out csRomWarn);
            if (!File.Exists(csExe) || csRom == null || !File.Exists(csRom))
            {
                IE3V2Launcher.ShowVrMessageDialog(this, "FICHIERS MANQUANTS", "CHRONO STONES TONNERRE", "cs_v2.exe ou ROM Chrono Stones (0004000000136D00) introuvable !", VrStyle.RedA, VrIconKind.Warning);
                return;
            }
            // The typed code is trimmed and upper-cased, or a new one is generated, and then
            // written back to the box. Unlike LaunchGame, SanitizeRoomCodeInput is not applied
            // here.
            string csCode = string.IsNullOrWhiteSpace(this.txtRoomCode.Text) ? GenerateRoomCode() : this.txtRoomCode.Text.Trim().ToUpper();
            this.txtRoomCode.Text = csCode;
            bool csUseRelay = this.chkUseRelay.Checked;
            this.SaveConfig();
            string csSrcData = Path.Combine(csDir, "cs_data");
            string csD1 = Path.Combine(csDir, "cs_data_j1");
            string csD2 = Path.Combine(csDir, "cs_data_j2");
            string[] dataDirs = new string[] { csD1, csD2 };
            // For each player folder, the mods tree is recopied on every run, overwriting older
            // files. The save is copied only while that player's save folder is empty.
            foreach (string d in dataDirs)
            {
                Directory.CreateDirectory(d);
                CopyDirRecursive(Path.Combine(csSrcData, "mods", "0004000000136D00"), Path.Combine(d, "mods", "0004000000136D00"));
                string srcSave = Path.Combine(csSrcData, "user", "savedata", "0004000000136D00");
                string dstSave = Path.Combine(d, "user", "savedata", "0004000000136D00");
                if (!Directory.Exists(dstSave) || Directory.GetFiles(dstSave).Length == 0)
                {
                    if (Directory.Exists(srcSave) && Directory.GetFiles(srcSave).Length > 0)
                    {
                        CopyDirRecursive(srcSave, dstSave);
                        if (File.Exists(srcSave + ".format"))
                            File.Copy(srcSave + ".format", dstSave + ".format", true);
                    }
                }
            }
            string csDll = Path.Combine(csDir, "0004000000136D00.dll");
            // --recompiled is added only when the DLL is present; otherwise an empty string leaves
            // the argument list unchanged.
            string csRecompArg = File.Exists(csDll) ? " --recompiled \"" + csDll + "\"" : "";
            ProcessStartInfo psi1 = new ProcessStartInfo();
            psi1.FileName = csExe;
            // Both windows use --scale 1. Only the second adds --mute, so just one window plays
            // audio.
            psi1.Arguments = "\"" + csRom + "\" --data \"" + csD1 + "\" --scale 1" + csRecompArg;
            psi1.WorkingDirectory = csDir;
            psi1.UseShellExecute = false;
            ApplyEnv(psi1, "host", csUseRelay, "Joueur1", csCode);
            try { Process.Start(psi1); }
            catch (Exception ex)
            {
                IE3V2Launcher.ShowVrMessageDialog(this, "LANCEMENT IMPOSSIBLE", "CHRONO STONES TONNERRE", "Impossible de lancer cs_v2.exe :\n" + ex.Message, VrStyle.RedA, VrIconKind.Warning);
                return;
            }
            // The timer stops and disposes itself on its first tick, so it fires exactly once,
            // about 2.2 s after the host start. The lambda uses the locals captured above.
            System.Windows.Forms.Timer t2 = new System.Windows.Forms.Timer();
            t2.Interval = 2200;
            t2.Tick += delegate
            {
                t2.Stop();
                t2.Dispose();
                ProcessStartInfo psi2 = new ProcessStartInfo();
                psi2.FileName = csExe;
                psi2.Arguments = "\"" + csRom + "\" --data \"" + csD2 + "\" --scale 1 --mute" + csRecompArg;
                psi2.WorkingDirectory = csDir;
                psi2.UseShellExecute = false;
                ApplyEnv(psi2, "join", csUseRelay, "Joueur2", csCode);
                try { Process.Start(psi2); }
                catch (Exception ex)
                {
                    IE3V2Launcher.ShowVrMessageDialog(this, "LANCEMENT IMPOSSIBLE", "CHRONO STONES TONNERRE", "Impossible de lancer la 2e fenêtre (cs_v2.exe) :\n" + ex.Message, VrStyle.RedA, VrIconKind.Warning);
                    return;
                }
                this.lblStatus.Text = "Chrono Stones Test 2 fenêtres actif (Salle " + csCode + ")";
            };
            t2.Start();
            this.lblStatus.Text = "Lancement des 2 fenêtres Chrono Stones...";
            return;
        }
        // On the IE3 path the ROM is only checked for existence; it is not verified as in
        // LaunchGame.
        string ie3Dir = GetIe3Dir();
        string exe    = Path.Combine(ie3Dir, "boej_v2.exe");
        if (!File.Exists(exe) || this.romPath == null || !File.Exists(this.romPath))
        {
            IE3V2Launcher.ShowVrMessageDialog(this, "FICHIERS MANQUANTS", "INAZUMA ELEVEN 3", "boej_v2.exe ou ROM .3ds introuvable !", VrStyle.RedA, VrIconKind.Warning);
            return;
        }
        string code = string.IsNullOrWhiteSpace(this.txtRoomCode.Text) ? GenerateRoomCode() : this.txtRoomCode.Text.Trim().ToUpper();
        this.txtRoomCode.Text = code;
        bool useRelay = this.chkUseRelay.Checked;
        this.SaveConfig();
        // The main save is backed up before either player folder is seeded from it.
        this.BackupSaveData();
        string data1 = Path.Combine(ie3Dir, "data_j1");
        string data2 = Path.Combine(ie3Dir, "data_j2");
        Directory.CreateDirectory(data1);
        Directory.CreateDirectory(data2);
        this.SeedSaveIfEmpty(data1);
        this.SeedSaveIfEmpty(data2);
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.Arguments = "\"" + this.romPath + "\" --data \"" + data1 + "\" --scale 1";
        psi.WorkingDirectory = ie3Dir;
        psi.UseShellExecute = false;
        ApplyEnv(psi, "host", useRelay, "Joueur1", code);
        Process.Start(psi);
        // The IE3 join instance waits 1.8 s. The same one-shot stop-and-dispose pattern applies,
        // with role "join" and --mute.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 1800;
        timer.Tick += delegate
        {
            timer.Stop();
            timer.Dispose();
            ProcessStartInfo psi2 = new ProcessStartInfo();
            psi2.FileName = exe;
            psi2.Arguments = "\"" + this.romPath + "\" --data \"" + data2 + "\" --scale 1 --mute";
            psi2.WorkingDirectory = ie3Dir;
            psi2.UseShellExecute = false;
            ApplyEnv(psi2, "join", useRelay, "Joueur2", code);
            Process.Start(psi2);
            this.lblStatus.Text = "Test 2 fenêtres actif (Salle " + code + ")";
        };
        timer.Start();
        this.lblStatus.Text = "Lancement des 2 fenêtres...";
    }
    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex characters. For a missing file or any error
    /// it returns "", so callers comparing against an advertised hash treat that file as differing.
    /// The share flags let other processes keep the file open for writing or deleting while it is
    /// hashed.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return "";
            }
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Reads bytes one at a time until LF, dropping every CR, so "OK a\r\n" gives "OK a". A line is
    /// cut off after 4097 bytes, because the size check follows the add. Null comes back only when
    /// the stream ended before any byte was kept; a bare "\n" gives "". Decoding happens after
    /// collection, so multi-byte UTF-8 characters are not split.
    /// </summary>
    private static string ReadTcpLine(Stream s)
    {
        List<byte> buf = new List<byte>(128);
        int b;
        while ((b = s.ReadByte()) != -1)
        {
            if (b == 10)
            {
                break;
            }
            if (b != 13)
            {
                buf.Add((byte)b);
            }
            if (buf.Count > 4096)
            {
                break;
            }
        }
        if (buf.Count == 0 && b == -1)
        {
            return null;
        }
        return Encoding.UTF8.GetString(buf.ToArray());
    }

    private void RefreshUpdateButtons()
    {
        // The loop runs over a ToArray copy of updateButtons. Available updates give a green
        // pulsing button. Otherwise the button shows a check on dark blue, with the pulse off and
        // PulseAmount reset to 0.
        foreach (VrSlantButton btn in this.updateButtons.ToArray())
        {
            if (this.updateAvailable)
            {
                btn.Icon = VrIconKind.None;
                btn.Text = "MISE À JOUR DISPONIBLE";
                btn.ColorA = VrStyle.GreenA;
                btn.ColorB = VrStyle.GreenB;
                btn.BorderColor = Color.FromArgb(200, 255, 232);
                btn.ForeColor = VrStyle.TextDark;
                btn.DrawSheen = true;
                btn.PulseGlow = true;
            }
            else
            {
                btn.Icon = VrIconKind.Check;
                btn.Text = "À JOUR";
                btn.ColorA = Color.FromArgb(18, 40, 74);
                btn.ColorB = Color.FromArgb(12, 26, 52);
                btn.BorderColor = Color.FromArgb(72, 128, 178);
                btn.ForeColor = Color.FromArgb(170, 228, 205);
                btn.DrawSheen = false;
                btn.PulseGlow = false;
                btn.PulseAmount = 0f;
            }
            btn.Invalidate();
        }
        // SyncAnimTimer runs once, after every button has its new PulseGlow setting.
        this.SyncAnimTimer();
    }
    private void OnUpdateButtonClick()
    {
        // Clicks are ignored during a fade or the intro. Otherwise the check runs in interactive
        // mode, which shows a dialog for every outcome.
        if (this.fadeKind != FadeKind.None || this.isPlayingIntro)
        {
            return;
        }
        this.CheckUpdatesAsync(true);
    }
    private static bool IsRemoteVersionOlder(string remoteVer, string localVer)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(remoteVer) || string.IsNullOrWhiteSpace(localVer))
            {
                return false;
            }
            Version remote = new Version(remoteVer.Trim().TrimStart(new char[] { 'v', 'V' }));
            Version local = new Version(localVer.Trim().TrimStart(new char[] { 'v', 'V' }));
            Version r4 = new Version(remote.Major, remote.Minor, Math.Max(0, remote.Build), Math.Max(0, remote.Revision));
            Version l4 = new Version(local.Major, local.Minor, Math.Max(0, local.Build), Math.Max(0, local.Revision));
            return r4 < l4;
        }
        catch
        {
            return false;
        }
    }
    private void CheckUpdatesAsync(bool interactive)
    {
        // isCheckingUpdates is set here on the UI thread and cleared in the BeginInvoke callback
        // or the fallbacks below, so overlapping checks are dropped, not queued.
        if (this.isCheckingUpdates)
        {
            return;
        }
        this.isCheckingUpdates = true;
        // Host and port are copied to locals before queuing, so the worker does not read the
        // form's fields.
        string cHost = this.relayHost;
        int cPort = this.relayPort;
        ThreadPool.QueueUserWorkItem(delegate(object _)
        {
            string ver = "";
            string notes = "";
            string boejSha = "";
            string csSha   = "";
            string csDllSha = "";
            string csRegSha = "";
            string csIpsSha = "";
            string bgmSha = "";
            string launcherSha = "";
            string err = null;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // The connect is bounded to 2.5 s through the wait handle; TcpClient has no
                    // connect timeout of its own. Reads then time out after 4 s and writes after 3
                    // s.
                    IAsyncResult ar = client.BeginConnect(cHost, cPort, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(2500))
                    {
                        throw new Exception("Serveur injoignable.");
                    }
                    client.EndConnect(ar);
                    client.ReceiveTimeout = 4000;
                    client.SendTimeout = 3000;
                    NetworkStream ns = client.GetStream();
                    byte[] req = Encoding.ASCII.GetBytes("UPDATE_INFO\n");
                    ns.Write(req, 0, req.Length);
                    string line = ReadTcpLine(ns);
                    if (string.IsNullOrEmpty(line))
                    {
                        throw new Exception("Réponse vide du serveur.");
                    }
                    // A success reply is "OK " followed by KEY=VALUE pairs separated by '|'. For
                    // example, "OK VERSION=1.3|BOEJ_SHA=AB12" gives ver "1.3" and boejSha "ab12".
                    // Any other reply sets err, with NO_UPDATE or UNKNOWN_CMD mapped to a
                    // friendlier message.
                    if (!line.StartsWith("OK "))
                    {
                        if (line.IndexOf("NO_UPDATE") >= 0 || line.IndexOf("UNKNOWN_CMD") >= 0)
                        {
                            err = "Aucune mise à jour publiée sur le serveur pour le moment.";
                        }
                        else
                        {
                            err = "Réponse serveur : " + line;
                        }
                    }
                    else
                    {
                        string payload = line.Substring(3);
                        string[] parts = payload.Split(new char[] { '|' });
                        foreach (string part in parts)
                        {
                            int eq = part.IndexOf('=');
                            // Entries with no '=' or an empty key are skipped. Keys are trimmed,
                            // stripped of a BOM and upper-cased. Unknown keys are ignored, and a
                            // repeated key keeps its last value.
                            if (eq <= 0)
                            {
                                continue;
                            }
                            string key = part.Substring(0, eq).Trim().Trim(new char[] { '\uFEFF' }).ToUpper();
                            string val = part.Substring(eq + 1).Trim();
                            if (key == "VERSION")
                            {
                                ver = val;
                            }
                            else if (key == "NOTES")
                            {
                                notes = val;
                            }
                            else if (key == "BOEJ_SHA")
                            {
                                boejSha = val.ToLower();
                            }
                            else if (key == "CS_SHA")
                            {
                                csSha = val.ToLower();
                            }
                            else if (key == "CS_DLL_SHA")
                            {
                                csDllSha = val.ToLower();
                            }
                            else if (key == "CS_REGLAGES_SHA")
                            {
                                csRegSha = val.ToLower();
                            }
                            else if (key == "CS_IPS_SHA")
                            {
                                csIpsSha = val.ToLower();
                            }
                            else if (key == "BGM_SHA")
                            {
                                bgmSha = val.ToLower();
                            }
                            else if (key == "LAUNCHER_SHA")
                            {
                                launcherSha = val.ToLower();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            bool needBoej = false;
            bool needCs   = false;
            bool needCsDll = false;
            bool needCsReg = false;
            bool needCsIps = false;
            bool needBgm   = false;
            bool needLauncher = false;
            // Hashes are compared only when there was no error and the advertised version is not
            // older than LAUNCHER_VERSION. A file whose hash key was not sent is not checked. A
            // missing local file hashes to "" and so is always flagged.
            if (err == null && !IsRemoteVersionOlder(ver, LAUNCHER_VERSION))
            {
                string localBoejPath = Path.Combine(GetIe3Dir(), "boej_v2.exe");
                string localCsPath   = Path.Combine(GetCsDir(), "cs_v2.exe");
                if (!string.IsNullOrEmpty(boejSha))
                {
                    string localSha = ComputeSha256(localBoejPath);
                    needBoej = !string.Equals(localSha, boejSha, StringComparison.OrdinalIgnoreCase);
                }
                if (!string.IsNullOrEmpty(csSha))
                {
                    string localSha = ComputeSha256(localCsPath);
                    needCs = !string.Equals(localSha, csSha, StringComparison.OrdinalIgnoreCase);
                }
                if (!string.IsNullOrEmpty(csDllSha))
                {
                    string localSha = ComputeSha256(Path.Combine(GetCsDir(), "0004000000136D00.dll"));
                    needCsDll = !string.Equals(localSha, csDllSha, StringComparison.OrdinalIgnoreCase);
                }
                if (!string.IsNullOrEmpty(csRegSha))
                {
                    string localSha = ComputeSha256(Path.Combine(GetCsDir(), "Chrono Stone Voice Edition", "reglages-audio-cs.tsv"));
                    needCsReg = !string.Equals(localSha, csRegSha, StringComparison.OrdinalIgnoreCase);
                }
                if (!string.IsNullOrEmpty(csIpsSha))
                {
                    string csIpsLocal = Path.Combine(new string[] { GetCsDir(), "cs_data", "mods", "0004000000136D00", "exefs", "code.ips" });
                    string localSha = ComputeSha256(csIpsLocal);
                    needCsIps = !string.Equals(localSha, csIpsSha, StringComparison.OrdinalIgnoreCase);
                }
                if (!string.IsNullOrEmpty(bgmSha))
                {
                    string localBgm = FindLauncherBgmPath();
                    // When no local music file is found, its hash counts as "", so a music update
                    // is flagged whenever the server sends BGM_SHA.
                    string localSha = (!string.IsNullOrEmpty(localBgm)) ? ComputeSha256(localBgm) : "";
                    needBgm = !string.Equals(localSha, bgmSha, StringComparison.OrdinalIgnoreCase);
                }
                if (!string.IsNullOrEmpty(launcherSha))
                {
                    // The launcher compares the hash of its own running executable.
                    string localSha = ComputeSha256(Application.ExecutablePath);
                    needLauncher = !string.Equals(localSha, launcherSha, StringComparison.OrdinalIgnoreCase);
                }
            }
            try
            {
                // Results are posted back with BeginInvoke. If the form is disposed or has no
                // handle, or posting throws, the flag is cleared directly on the worker so later
                // checks are not blocked.
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        // The flag is cleared before any branch, so every return path inside the
                        // callback resets it.
                        this.isCheckingUpdates = false;
                        if (err != null)
                        {
                            if (interactive)
                            {
                                IE3V2Launcher.ShowVrMessageDialog(this, "MISE À JOUR", "SERVEUR INDISPONIBLE", err, VrStyle.CyanA, VrIconKind.Info);
                            }
                            return;
                        }
                        // Results are stored even in silent mode. updateAvailable is the OR of the
                        // seven need flags, and RefreshUpdateButtons repaints from it.
                        this.latestVersionStr = ver;
                        this.latestNotesStr   = notes;
                        this.expectedBoejSha  = boejSha;
                        this.expectedCsSha    = csSha;
                        this.expectedCsDllSha = csDllSha;
                        this.expectedCsReglagesSha = csRegSha;
                        this.expectedCsIpsSha = csIpsSha;
                        this.expectedBgmSha   = bgmSha;
                        this.expectedLauncherSha = launcherSha;
                        this.needBoejUpdate   = needBoej;
                        this.needCsUpdate     = needCs;
                        this.needCsDllUpdate  = needCsDll;
                        this.needCsReglagesUpdate = needCsReg;
                        this.needCsIpsUpdate  = needCsIps;
                        this.needBgmUpdate    = needBgm;
                        this.needLauncherUpdate = needLauncher;
                        this.updateAvailable  = needBoej || needCs || needCsDll || needCsReg || needCsIps || needBgm || needLauncher;
                        this.RefreshUpdateButtons();
                        if (this.updateAvailable && this.lblStatus != null)
                        {
                            this.lblStatus.Text = "Mise à jour disponible (v" + ver + ") ! Clique sur « Mise à jour disponible » en haut.";
                        }
                        // Only interactive checks open dialogs: one saying everything is current,
                        // or a confirm listing each flagged file, with StartUpdateDownload called
                        // only if it is accepted.
                        if (interactive)
                        {
                            if (!this.updateAvailable)
                            {
                                IE3V2Launcher.ShowVrMessageDialog(this, "LAUNCHER À JOUR", "VERSION v" + LAUNCHER_VERSION, "Tes jeux (IE3 + Chrono Stones) et ton launcher sont déjà à jour !", VrStyle.GreenA, VrIconKind.Check);
                                return;
                            }
                            List<string> files = new List<string>();
                            if (needBoej)
                            {
                                files.Add("IE3 (boej_v2.exe)");
                            }
                            if (needCs)
                            {
                                files.Add("Chrono Stones (cs_v2.exe)");
                            }
                            if (needCsDll)
                            {
                                files.Add("Chrono Stones DLL");
                            }
                            if (needCsReg)
                            {
                                files.Add("Timings Voix CS");
                            }
                            if (needCsIps)
                            {
                                files.Add("Patch 60 FPS CS");
                            }
                            if (needBgm)
                            {
                                files.Add("Musique d'ambiance (MP3)");
                            }
                            if (needLauncher)
                            {
                                files.Add("Launcher");
                            }
                            string fileList = string.Join(", ", files.ToArray());
                            string msg = "Une nouvelle mise à jour est disponible (v" + ver + ").\n\n";
                            if (!string.IsNullOrEmpty(notes))
                            {
                                msg += "Nouveautés : " + notes + "\n\n";
                            }
                            msg += "Fichiers concernés : " + fileList + "\nVos sauvegardes et vos ROMs ne seront pas modifiées.\n\nVoulez-vous effectuer la mise à jour maintenant ?";
                            if (IE3V2Launcher.ShowVrConfirmDialog(this, "MISE À JOUR DISPONIBLE", "NOUVELLE VERSION v" + ver, msg, "METTRE À JOUR", VrStyle.GreenA))
                            {
                                this.StartUpdateDownload();
                            }
                        }
                    }));
                }
                else
                {
                    this.isCheckingUpdates = false;
                }
            }
            catch
            {
                this.isCheckingUpdates = false;
            }
        });
    }

    /// <summary>
    /// Progress runs from pctStart to pctStart+pctSpan: 80% of the span for the download, a point
    /// in the remainder for verification, and the end on success. For example, start 20 and span 30
    /// give dlSpan 24, so download covers 20 to 44, verification shows 44+max(1,3)=47, and
    /// completion shows 50.
    /// </summary>
    private void DownloadAndInstallUpdateFile(string remoteName, string destPath, string expectedSha, bool isGzip, string displayLabel, int pctStart, int pctSpan, Action<string, string, int> setUi)
    {
        string dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // Gzip downloads land in .gz.tmp and are decompressed into .new. Plain downloads go
        // straight to .new, so for them tmpDownload and tmpStaged are the same path.
        string tmpDownload = destPath + (isGzip ? ".gz.tmp" : ".new");
        string tmpStaged = destPath + ".new";
        int dlSpan = (int)((double)pctSpan * 0.8);
        try
        {
            setUi("Téléchargement de " + displayLabel + "...", "Démarrage...", pctStart);
            this.DownloadFileFromRelay(remoteName, tmpDownload, delegate(long got, long tot)
            {
                // Math.Max keeps the division defined when the total is 0. Totals of at least 1
                // MiB show in Mo, otherwise in Ko. For example, 512 KiB of 2 MiB shows "0.5 / 2.0
                // Mo (25%)".
                int pct = pctStart + (int)((got * (long)dlSpan) / Math.Max(1L, tot));
                string info = (tot >= 1048576L) ? string.Format("{0:0.0} / {1:0.0} Mo ({2}%)", (double)got / 1048576.0, (double)tot / 1048576.0, (got * 100L) / Math.Max(1L, tot)) : string.Format("{0:0} / {1:0} Ko ({2}%)", (double)got / 1024.0, (double)tot / 1024.0, (got * 100L) / Math.Max(1L, tot));
                setUi("Téléchargement de " + displayLabel + "...", info, pct);
            });
            setUi("Installation de " + displayLabel + "...", "Vérification SHA-256...", pctStart + dlSpan + Math.Max(1, (pctSpan - dlSpan) / 2));
            string actualSha;
            if (isGzip)
            {
                // Decompressing and hashing happen in one pass over 64 KiB chunks.
                // TransformFinalBlock with an empty array closes the hash so sha.Hash can be read.
                // The compressed file is then removed, and a failed delete is ignored.
                using (FileStream fsIn = File.OpenRead(tmpDownload))
                {
                    using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(fsIn, System.IO.Compression.CompressionMode.Decompress))
                    {
                        using (FileStream fsOut = File.Create(tmpStaged))
                        {
                            using (SHA256 sha = SHA256.Create())
                            {
                                byte[] buf = new byte[65536];
                                int r;
                                while ((r = gz.Read(buf, 0, buf.Length)) > 0)
                                {
                                    fsOut.Write(buf, 0, r);
                                    sha.TransformBlock(buf, 0, r, null, 0);
                                }
                                sha.TransformFinalBlock(new byte[0], 0, 0);
                                byte[] hash = sha.Hash;
                                StringBuilder sb = new StringBuilder(hash.Length * 2);
                                for (int i = 0; i < hash.Length; i++)
                                {
                                    sb.Append(hash[i].ToString("x2"));
                                }
                                actualSha = sb.ToString();
                            }
                        }
                    }
                }
                try
                {
                    File.Delete(tmpDownload);
                }
                catch
                {
                }
            }
            else
            {
                actualSha = ComputeSha256(tmpStaged);
            }
            // An empty expected hash also rejects the file. The staged copy is deleted and the
            // error thrown, so an unverified file never reaches destPath.
            if (string.IsNullOrEmpty(expectedSha) || !string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(tmpStaged);
                }
                catch
                {
                }
                throw new Exception("Fichier " + displayLabel + " corrompu pendant le téléchargement (SHA-256 invalide). Réessaie.");
            }
        }
        catch
        {
            // On any failure both temporary files are removed, and "throw;" rethrows the original
            // exception to the caller.
            try
            {
                if (File.Exists(tmpDownload))
                {
                    File.Delete(tmpDownload);
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(tmpStaged))
                {
                    File.Delete(tmpStaged);
                }
            }
            catch
            {
            }
            throw;
        }
        // The swap removes any leftover .bak, renames the current file to .bak, moves the staged
        // file into place, then deletes the .bak.
        string bak = destPath + ".bak";
        try
        {
            if (File.Exists(bak))
            {
                File.Delete(bak);
            }
        }
        catch
        {
        }
        bool movedOld = false;
        try
        {
            if (File.Exists(destPath))
            {
                // Each rename is retried up to 10 times, 250 ms apart, only on IOException, for
                // about 2.25 s of waiting in all. Other exceptions fail at once.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        File.Move(destPath, bak);
                        movedOld = true;
                        break;
                    }
                    catch (IOException)
                    {
                        if (i == 9)
                        {
                            throw;
                        }
                        Thread.Sleep(250);
                    }
                }
            }
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    File.Move(tmpStaged, destPath);
                    break;
                }
                catch (IOException)
                {
                    if (i == 9)
                    {
                        throw;
                    }
                    Thread.Sleep(250);
                }
            }
            try
            {
                if (File.Exists(bak))
                {
                    File.Delete(bak);
                }
            }
            catch
            {
            }
        }
        catch
        {
            // Rollback removes the staged file and restores .bak only if this call moved the old
            // file and destPath is now absent, so an existing destination is never overwritten.
            try
            {
                if (File.Exists(tmpStaged))
                {
                    File.Delete(tmpStaged);
                }
            }
            catch
            {
            }
            if (movedOld && !File.Exists(destPath) && File.Exists(bak))
            {
                try
                {
                    File.Move(bak, destPath);
                }
                catch
                {
                }
            }
            throw;
        }
        // Progress reaches pctStart+pctSpan only after the new file is in place and the backup
        // cleanup has been attempted.
        setUi(displayLabel + " mis à jour !", "Vérifié et prêt.", pctStart + pctSpan);
    }
}
