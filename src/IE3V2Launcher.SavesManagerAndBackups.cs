/*
 * Runs a modal dialog that lists save profiles as row cards and lets the user select, create,
 * duplicate, import, rename, open or delete them. The selection lives in captured locals
 * (selectedId, selectedProfile, rowCards) that the row handlers, the buttons and the key handler
 * all read and write. Each action that changes the disk rebuilds the list through the shared
 * populate closure. Static and instance helpers open folders in the shell, copy the active save
 * folder into rotated timestamped backups, clean and generate room codes, read big-endian integers
 * and round up to 64-byte boundaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;

internal partial class IE3V2Launcher : Form
{
#region Saves manager
    /// <summary>
    /// The using block disposes the dialog once ShowDialog returns. CurrentActiveSaveId changes
    /// only through selectChosen, duplicate, import or deleting the active profile, so browsing
    /// rows alone never changes the active save.
    /// </summary>
    private void ShowSavesManagerDialog() {
        using (Form dlg = new Form()) {
            dlg.ClientSize = new Size(780, 544);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.BackColor = VrStyle.BgDeep;
            dlg.ForeColor = Color.White;
            dlg.ShowInTaskbar = false;
            dlg.KeyPreview = true;
            // DoubleBuffered is a protected Control property, so it is set through reflection;
            // this cuts flicker when the custom background repaints.
            typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, dlg, new object[] { true });
            dlg.Paint += (s, e) => {
                // The background is drawn from the current client size on every paint, so it
                // tracks the dialog's dimensions.
                PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(145, 0, 210, 255));
            };

            string subtitle = activeGameIsCS ? "CHRONO STONES TONNERRE — EMPLACEMENTS INDÉPENDANTS" : "INAZUMA ELEVEN 3 — PRITATO ÉDITION ONLINE";
            Panel header = BuildVrModalHeader(dlg, "GESTIONNAIRE DE SAUVEGARDES", subtitle, VrStyle.GoldA);
            Label hint = new Label {
                Text = "Double-clique sur une sauvegarde pour la charger, ou utilise les actions ci-dessous :",
                Location = new Point(22, 64),
                Size = new Size(736, 20),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(165, 198, 235),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold)
            };
            VrCard listCard = new VrCard {
                Location = new Point(20, 88),
                Size = new Size(740, 336),
                FillColor = Color.FromArgb(9, 16, 34),
                BorderColor = VrStyle.BorderDim,
                AccentColor = VrStyle.CyanA,
                CutSize = 14
            };
            // AutoScroll gives the host a vertical scrollbar once the rows grow taller than its
            // 316 px height; populate sizes the rows with that scrollbar in mind.
            Panel listHost = new Panel {
                Location = new Point(10, 10),
                Size = new Size(720, 316),
                BackColor = Color.FromArgb(9, 16, 34),
                AutoScroll = true
            };
            typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, listHost, new object[] { true });
            listCard.Controls.Add(listHost);

            // rowCards keeps the live rows so populate can dispose them and click handlers can
            // refresh highlights. selectedId starts at the active save; selectedProfile stays null
            // until populate resolves it.
            List<VrSaveRowCard> rowCards = new List<VrSaveRowCard>();
            string selectedId = CurrentActiveSaveId;
            SaveProfileInfo selectedProfile = null;

            Color btnFill = Color.FromArgb(22, 38, 70);
            Color btnFillDark = Color.FromArgb(14, 25, 48);
            Color btnBorderMuted = Color.FromArgb(76, 118, 182);

            VrSlantButton btnSelect = new VrSlantButton {
                Text = "SÉLECTIONNER", Icon = VrIconKind.Check,
                Location = new Point(20, 438), Size = new Size(190, 38), Skew = 10,
                ColorA = VrStyle.GoldA, ColorB = VrStyle.GoldB, BorderColor = Color.White,
                ForeColor = VrStyle.TextDark, DrawSheen = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)
            };
            VrSlantButton btnNew = new VrSlantButton {
                Text = "NOUVELLE", Icon = VrIconKind.Plus,
                Location = new Point(218, 438), Size = new Size(172, 38), Skew = 10,
                ColorA = btnFill, ColorB = btnFillDark, BorderColor = VrStyle.CyanA,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)
            };
            VrSlantButton btnDuplicate = new VrSlantButton {
                Text = "DUPLIQUER", Icon = VrIconKind.Copy,
                Location = new Point(398, 438), Size = new Size(178, 38), Skew = 10,
                ColorA = btnFill, ColorB = btnFillDark, BorderColor = VrStyle.CyanA,
                ForeColor = Color.FromArgb(224, 240, 255),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)
            };
            VrSlantButton btnImport = new VrSlantButton {
                Text = "IMPORTER", Icon = VrIconKind.Import,
                Location = new Point(584, 438), Size = new Size(176, 38), Skew = 10,
                ColorA = Color.FromArgb(16, 46, 54), ColorB = Color.FromArgb(10, 30, 38), BorderColor = VrStyle.GreenA,
                ForeColor = Color.FromArgb(204, 255, 232),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)
            };
            VrSlantButton btnRename = new VrSlantButton {
                Text = "RENOMMER (F2)", Icon = VrIconKind.Edit,
                Location = new Point(20, 486), Size = new Size(240, 36), Skew = 10,
                ColorA = btnFill, ColorB = btnFillDark, BorderColor = btnBorderMuted,
                ForeColor = Color.FromArgb(220, 236, 255),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold | FontStyle.Italic)
            };
            VrSlantButton btnOpenFolder = new VrSlantButton {
                Text = "OUVRIR LE DOSSIER", Icon = VrIconKind.Folder,
                Location = new Point(268, 486), Size = new Size(244, 36), Skew = 10,
                ColorA = btnFill, ColorB = btnFillDark, BorderColor = btnBorderMuted,
                ForeColor = Color.FromArgb(220, 236, 255),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold | FontStyle.Italic)
            };
            VrSlantButton btnDelete = new VrSlantButton {
                Text = "SUPPRIMER",
                Location = new Point(520, 486), Size = new Size(240, 36), Skew = 10,
                ColorA = Color.FromArgb(62, 24, 38), ColorB = Color.FromArgb(40, 14, 24),
                BorderColor = Color.FromArgb(185, 62, 84),
                ForeColor = Color.FromArgb(255, 185, 198),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold | FontStyle.Italic)
            };

            // This only recolours the Delete button, muted when nothing is selected or the default
            // profile is selected. The button stays clickable, so the click handler repeats the
            // same checks.
            Action updateDeleteVisual = () => {
                bool canDelete = selectedProfile != null && !selectedProfile.IsDefault;
                btnDelete.ColorA = canDelete ? Color.FromArgb(62, 24, 38) : Color.FromArgb(30, 24, 36);
                btnDelete.ColorB = canDelete ? Color.FromArgb(40, 14, 24) : Color.FromArgb(20, 16, 26);
                btnDelete.BorderColor = canDelete ? Color.FromArgb(185, 62, 84) : Color.FromArgb(65, 50, 62);
                btnDelete.ForeColor = canDelete ? Color.FromArgb(255, 185, 198) : Color.FromArgb(115, 105, 118);
                btnDelete.Invalidate();
            };

            // Commits the selection: persists the config, refreshes the status display and closes
            // with OK. It does nothing when no profile is selected, so Enter on an empty list
            // leaves the dialog open.
            Action selectChosen = () => {
                if (selectedProfile == null) return;
                CurrentActiveSaveId = selectedProfile.Id;
                SaveConfig();
                UpdateActiveSaveStatus();
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            };

            Action populate = null;
            // Removes and disposes the old rows, reloads profiles from disk, reconciles the
            // selection, then stacks new 64 px rows at a 72 px pitch starting 2 px from the top.
            populate = () => {
                listHost.SuspendLayout();
                foreach (VrSaveRowCard old in rowCards) {
                    listHost.Controls.Remove(old);
                    old.Dispose();
                }
                rowCards.Clear();

                List<SaveProfileInfo> profiles = ListSaveProfiles();
                // If the selected id vanished, for example after a delete, it falls back to the
                // active id. If that is also missing, the first profile is used. With no profiles
                // at all, selectedProfile stays null and selectedId is left unchanged.
                if (!profiles.Any(x => x.Id == selectedId)) selectedId = CurrentActiveSaveId;
                selectedProfile = profiles.FirstOrDefault(x => x.Id == selectedId) ?? profiles.FirstOrDefault();
                if (selectedProfile != null) selectedId = selectedProfile.Id;

                // Rows are narrowed to leave room for the scrollbar once the stacked pitch exceeds
                // the host height. With 5 profiles, 360 > 316 gives width 698; with 4, 288 gives
                // width 714.
                int rowWidth = profiles.Count * 72 > listHost.Height ? listHost.Width - 22 : listHost.Width - 6;
                int top = 2;
                foreach (SaveProfileInfo profile in profiles) {
                    SaveProfileInfo captured = profile;
                    bool isActive = profile.Id == CurrentActiveSaveId;
                    bool isSelected = profile.Id == selectedId;
                    VrSaveRowCard row = new VrSaveRowCard(captured, isActive, isSelected);
                    row.Location = new Point(2, top);
                    row.Size = new Size(rowWidth, 64);
                    // A single click only moves the highlight across all rows and updates the
                    // Delete visuals. It does not rebuild the list or touch the config.
                    row.Click += (s, e) => {
                        selectedId = captured.Id;
                        selectedProfile = captured;
                        foreach (VrSaveRowCard rc in rowCards) {
                            rc.IsSelected = rc.Profile.Id == selectedId;
                            rc.Invalidate();
                        }
                        updateDeleteVisual();
                    };
                    // A double click selects the row's profile and commits it at once through
                    // selectChosen.
                    row.DoubleClick += (s, e) => {
                        selectedId = captured.Id;
                        selectedProfile = captured;
                        selectChosen();
                    };
                    listHost.Controls.Add(row);
                    rowCards.Add(row);
                    top += 72;
                }
                listHost.ResumeLayout(true);
                updateDeleteVisual();
            };

            // Rename happens only when the prompt returns non-blank text; cancel or blank input
            // leaves the profile untouched. The list is then rebuilt to show the new name.
            Action doRename = () => {
                if (selectedProfile == null) return;
                string newName = ShowVrTextPromptDialog(dlg, "RENOMMER LA SAUVEGARDE", "MODIFIE LE NOM AFFICHÉ DANS LE LAUNCHER",
                    "Nouveau nom pour « " + selectedProfile.Name + " » :", selectedProfile.Name, "ENREGISTRER",
                    VrStyle.GoldA, VrStyle.GoldB, VrStyle.GoldA);
                if (!string.IsNullOrWhiteSpace(newName)) {
                    RenameSaveProfile(selectedProfile, newName);
                    populate();
                }
            };

            // The first build runs before any button is wired, so selectedProfile is already
            // resolved by the time the dialog appears.
            populate();

            btnSelect.Click += (s, e) => selectChosen();

            btnNew.Click += (s, e) => {
                // After a successful creation, the selection resets to whatever
                // CurrentActiveSaveId now holds, and the list is reloaded.
                if (CreateNewSaveDialog(dlg)) {
                    selectedId = CurrentActiveSaveId;
                    populate();
                }
            };

            btnDuplicate.Click += (s, e) => {
                if (selectedProfile == null) return;
                string defaultName = selectedProfile.Name + " (Copie)";
                string input = ShowVrTextPromptDialog(dlg, "DUPLIQUER LA SAUVEGARDE", "CRÉE UNE COPIE INDÉPENDANTE DE LA PARTIE",
                    "Nom de la copie de « " + selectedProfile.Name + " » :", defaultName, "DUPLIQUER",
                    VrStyle.CyanA, VrStyle.CyanB, VrStyle.CyanA);
                // A null result means the prompt was cancelled. Blank input falls back to the
                // default "(Copie)" name further down.
                if (input == null) return;
                try {
                    // Trims the name and removes CR and LF characters so it stays on one line.
                    string copyName = string.IsNullOrWhiteSpace(input) ? defaultName : input.Trim().Replace("\r", "").Replace("\n", "");
                    // Ids come from the local time at one-second resolution. If that folder
                    // already exists, _2, _3 and so on are appended until a free name is found.
                    string baseId = "save_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string newId = baseId;
                    int n = 2;
                    while (Directory.Exists(Path.Combine(GetSavesRoot(), newId))) {
                        newId = baseId + "_" + n;
                        n++;
                    }
                    string newDataDir = Path.Combine(GetSavesRoot(), newId);
                    Directory.CreateDirectory(newDataDir);
                    string srcSave = Path.Combine(selectedProfile.DataDir, "user", "savedata", GetCurrentTitleId());
                    string dstSave = Path.Combine(newDataDir, "user", "savedata", GetCurrentTitleId());
                    // Save files are copied only when the source folder has at least one top-level
                    // file, together with its sibling .format file. Otherwise the copy starts with
                    // no savedata folder.
                    if (Directory.Exists(srcSave) && Directory.GetFiles(srcSave).Length > 0) {
                        CopyDirRecursive(srcSave, dstSave);
                        if (File.Exists(srcSave + ".format"))
                            File.Copy(srcSave + ".format", dstSave + ".format", true);
                    }
                    if (activeGameIsCS) EnsureCsModsInDataDir(newDataDir);
                    // The copy records the current time but keeps the source's play time. It then
                    // becomes the active save and the selected row.
                    WriteProfileMeta(Path.Combine(newDataDir, "meta.txt"), copyName, DateTime.Now, selectedProfile.PlaySeconds);
                    CurrentActiveSaveId = newId;
                    SaveConfig();
                    UpdateActiveSaveStatus();
                    selectedId = newId;
                    populate();
                } catch (Exception ex) {
                    ShowVrMessageDialog(dlg, "ERREUR", "DUPLICATION IMPOSSIBLE", "Impossible de dupliquer cette sauvegarde :\n" + ex.Message, VrStyle.RedA, VrIconKind.Warning);
                }
            };

            btnImport.Click += (s, e) => {
                using (OpenFileDialog ofd = new OpenFileDialog()) {
                    ofd.Title = "Importer des fichiers de sauvegarde (" + (activeGameIsCS ? "Chrono Stones" : "IE3") + ")";
                    ofd.Filter = "Fichiers de sauvegarde (*.sav;*.ie;*.dat;*.bin;*.*)|*.*";
                    ofd.Multiselect = true;
                    if (ofd.ShowDialog(dlg) != DialogResult.OK || ofd.FileNames.Length == 0) return;

                    string defaultName = "Import " + DateTime.Now.ToString("dd/MM");
                    string input = ShowVrTextPromptDialog(dlg, "IMPORTER UNE SAUVEGARDE", ofd.FileNames.Length + " FICHIER(S) SÉLECTIONNÉ(S)",
                        "Nom du nouvel emplacement :", defaultName, "IMPORTER ET SÉLECTIONNER",
                        VrStyle.GreenA, VrStyle.GreenB, VrStyle.GreenA);
                    if (input == null) return;

                    try {
                        List<string> saveFiles = new List<string>();
                        string formatFile = null;
                        // Splits the chosen files: the first .format file becomes the format
                        // source, and every other existing file counts as a save file. Further
                        // .format files are ignored.
                        foreach (string f in ofd.FileNames) {
                            if (!File.Exists(f)) continue;
                            if (f.EndsWith(".format", StringComparison.OrdinalIgnoreCase)) {
                                if (formatFile == null) formatFile = f;
                            } else {
                                saveFiles.Add(f);
                            }
                        }
                        // Aborts before any directory is created when only .format files were
                        // picked, so nothing is left behind on disk.
                        if (saveFiles.Count == 0) {
                            ShowVrMessageDialog(dlg, "AUCUN FICHIER DE SAVE", "SÉLECTION INCOMPLÈTE",
                                "Sélectionne les fichiers de sauvegarde du jeu (head.dat, game1.dat, etc.), pas uniquement le fichier .format.",
                                VrStyle.GoldA, VrIconKind.Info);
                            return;
                        }
                        string slotName = string.IsNullOrWhiteSpace(input) ? defaultName : input.Trim().Replace("\r", "").Replace("\n", "");
                        string baseId = "save_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        string newId = baseId;
                        int n = 2;
                        while (Directory.Exists(Path.Combine(GetSavesRoot(), newId))) {
                            newId = baseId + "_" + n;
                            n++;
                        }
                        string newDataDir = Path.Combine(GetSavesRoot(), newId);
                        string saveDir = Path.Combine(newDataDir, "user", "savedata", GetCurrentTitleId());
                        Directory.CreateDirectory(saveDir);
                        // Files are copied flat into the title folder by file name; two picks with
                        // the same name overwrite each other.
                        foreach (string f in saveFiles)
                            File.Copy(f, Path.Combine(saveDir, Path.GetFileName(f)), true);

                        // The format source is tried in order: an explicitly picked .format file,
                        // then _archive.format in the first file's folder (the name BackupSaveData
                        // writes), then a sibling "<folder>.format". For files in dir\T, that
                        // means checking dir\T\_archive.format and then dir\T.format.
                        string dstFormat = saveDir + ".format";
                        string srcDir = Path.GetDirectoryName(saveFiles[0]) ?? "";
                        string archiveFormat = Path.Combine(srcDir, "_archive.format");
                        string siblingFormat = srcDir + ".format";
                        string srcFormat = formatFile ?? (File.Exists(archiveFormat) ? archiveFormat : File.Exists(siblingFormat) ? siblingFormat : null);
                        // A source shorter than 13 bytes is not used; a default is generated
                        // instead.
                        if (!string.IsNullOrEmpty(srcFormat) && File.Exists(srcFormat) && new FileInfo(srcFormat).Length >= 13L) {
                            File.Copy(srcFormat, dstFormat, true);
                        } else {
                            // The default is 16 bytes: three uint values at offsets 0, 4 and 8 in
                            // machine byte order, and one byte at offset 12. Values at 4, 8 and 12
                            // depend on activeGameIsCS, and bytes 13–15 stay zero.
                            byte[] fmt = new byte[16];
                            BitConverter.GetBytes(0x40000u).CopyTo(fmt, 0);
                            BitConverter.GetBytes((uint)(activeGameIsCS ? 4 : 64)).CopyTo(fmt, 4);
                            BitConverter.GetBytes((uint)(activeGameIsCS ? 8 : 64)).CopyTo(fmt, 8);
                            fmt[12] = (byte)(activeGameIsCS ? 1 : 0);
                            File.WriteAllBytes(dstFormat, fmt);
                        }
                        if (activeGameIsCS) EnsureCsModsInDataDir(newDataDir);
                        // Imported slots start with zero play time and become the active, selected
                        // save.
                        WriteProfileMeta(Path.Combine(newDataDir, "meta.txt"), slotName, DateTime.Now, 0L);
                        CurrentActiveSaveId = newId;
                        SaveConfig();
                        UpdateActiveSaveStatus();
                        selectedId = newId;
                        populate();
                        ShowVrMessageDialog(dlg, "IMPORTATION RÉUSSIE", "EMPLACEMENT PRÊT À JOUER",
                            saveFiles.Count + " fichier(s) importé(s) dans « " + slotName + " ».\nCette sauvegarde est maintenant sélectionnée !",
                            VrStyle.GreenA, VrIconKind.Check);
                    } catch (Exception ex) {
                        ShowVrMessageDialog(dlg, "ERREUR D'IMPORTATION", "COPIE IMPOSSIBLE", "Impossible d'importer la sauvegarde :\n" + ex.Message, VrStyle.RedA, VrIconKind.Warning);
                    }
                }
            };

            btnRename.Click += (s, e) => doRename();

            btnOpenFolder.Click += (s, e) => {
                // Prefers the selected profile's title save folder, or the active save folder when
                // nothing is selected. Falls back to the data directory when the preferred folder
                // does not exist.
                string saveDir = selectedProfile != null
                    ? Path.Combine(selectedProfile.DataDir, "user", "savedata", GetCurrentTitleId())
                    : GetSaveDataDir();
                if (Directory.Exists(saveDir)) {
                    OpenFolderInExplorer(saveDir);
                    return;
                }
                string dataDir = selectedProfile != null
                    ? selectedProfile.DataDir
                    : (activeGameIsCS ? Path.Combine(GetCsDir(), "cs_data") : GetIe3Dir());
                // Creation failures are ignored, so Explorer is still asked to open the path.
                try { Directory.CreateDirectory(dataDir); } catch { }
                OpenFolderInExplorer(dataDir);
            };

            btnDelete.Click += (s, e) => {
                if (selectedProfile == null) return;
                // The default profile is refused with an explanation rather than deleted.
                if (selectedProfile.IsDefault) {
                    ShowVrMessageDialog(dlg, "SAUVEGARDE PROTÉGÉE", "EMPLACEMENT PRINCIPAL",
                        "La sauvegarde principale ne peut pas être supprimée ici.\nTu peux en revanche la renommer, la dupliquer ou créer une nouvelle sauvegarde !",
                        VrStyle.CyanA, VrIconKind.Info);
                    return;
                }
                if (!ShowVrConfirmDialog(dlg, "SUPPRIMER LA SAUVEGARDE", "ACTION DÉFINITIVE",
                        "Supprimer définitivement la sauvegarde « " + selectedProfile.Name + " » ?\nToutes les données de cet emplacement seront effacées.",
                        "SUPPRIMER", VrStyle.RedA)) return;
                try {
                    if (Directory.Exists(selectedProfile.DataDir))
                        Directory.Delete(selectedProfile.DataDir, true);
                    // Deleting the active profile clears the active id to empty and persists that
                    // before the list is rebuilt.
                    if (CurrentActiveSaveId == selectedProfile.Id) {
                        CurrentActiveSaveId = "";
                        SaveConfig();
                        UpdateActiveSaveStatus();
                    }
                    // The selection falls back to the active id; if that is empty or gone,
                    // populate picks the first remaining profile.
                    selectedId = CurrentActiveSaveId;
                    populate();
                } catch (Exception ex) {
                    ShowVrMessageDialog(dlg, "ERREUR", "SUPPRESSION IMPOSSIBLE", "Impossible de supprimer (ferme le jeu si cette save est ouverte) :\n" + ex.Message, VrStyle.RedA, VrIconKind.Warning);
                }
            };

            // KeyPreview lets the form see keys before the focused control. Escape closes without
            // a result, F2 renames and Enter commits the selection.
            dlg.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) {
                    dlg.Close();
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.F2) {
                    doRename();
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.Enter) {
                    selectChosen();
                    e.Handled = true;
                }
            };

            dlg.Controls.AddRange(new Control[] { header, hint, listCard, btnSelect, btnNew, btnDuplicate, btnImport, btnRename, btnOpenFolder, btnDelete });
            // Blocks until the dialog closes; the result is not read here, because selectChosen
            // has already applied the change.
            dlg.ShowDialog(this);
        }
    }
#endregion

#region Shared system helper API
/// <summary>
/// First tries a shell "open" on the full path when the directory exists. Any failure, or a missing
/// directory, falls through to launching explorer.exe with the quoted path. Null or empty input
/// does nothing, and all errors are swallowed.
/// </summary>
private static void OpenFolderInExplorer(string dir) {
    if (string.IsNullOrEmpty(dir)) return;
    try {
        string full = Path.GetFullPath(dir);
        if (Directory.Exists(full)) {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = full;
            psi.Verb = "open";
            psi.UseShellExecute = true;
            Process.Start(psi);
            return;
        }
    } catch { }
    try {
        string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
        // Trimming turns a drive root such as "C:\" into "C:", which Windows reads as the drive's
        // current directory. Appending "\." points it back at the root.
        if (full.Length == 2 && full[1] == ':') full += "\\.";
        Process.Start("explorer.exe", "\"" + full + "\"");
    } catch { }
}

/// <summary>
/// Keeps only letters, digits, underscore and hyphen; IsLetterOrDigit also accepts non-ASCII
/// letters. For example, "save 1!" becomes "save1". Null, blank or fully stripped input yields
/// "main".
/// </summary>
private static string SanitizeFileTag(string s) {
    if (string.IsNullOrWhiteSpace(s)) return "main";
    StringBuilder sb = new StringBuilder(s.Length);
    foreach (char c in s) {
        if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
    }
    if (sb.Length <= 0) return "main";
    return sb.ToString();
}

/// <summary>
/// Runs only when auto backup is ticked. It copies the active save folder's top-level files into
/// backups\&lt;tag&gt;_backup_&lt;timestamp&gt;, stores the .format file as _archive.format so
/// import can find it, then prunes old backups. Every failure is swallowed, so a failed backup
/// never interrupts the caller.
/// </summary>
private void BackupSaveData() {
    if (!chkAutoBackup.Checked) return;
    try {
        string saveDir = GetSaveDataDir();
        if (!Directory.Exists(saveDir)) return;
        string[] files = Directory.GetFiles(saveDir);
        if (files.Length == 0) return;
        string backupsRoot = Path.Combine(activeGameIsCS ? GetCsDir() : GetIe3Dir(), "backups");
        Directory.CreateDirectory(backupsRoot);
        // An empty active id sanitizes to "main", so the default slot's backups share the
        // "main_backup_" prefix.
        string prefix = SanitizeFileTag(CurrentActiveSaveId) + "_backup_";
        string target = Path.Combine(backupsRoot, prefix + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
        Directory.CreateDirectory(target);
        foreach (string f in files)
            File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
        if (File.Exists(saveDir + ".format"))
            File.Copy(saveDir + ".format", Path.Combine(target, "_archive.format"), true);

        // Only folders with this profile's prefix are ranked, newest creation time first. Indexes
        // 0–4 survive, so each prefix keeps at most five backups, and any folder that fails to
        // delete is skipped.
        List<DirectoryInfo> backups = new DirectoryInfo(backupsRoot).GetDirectories(prefix + "*")
            .OrderByDescending(d => d.CreationTimeUtc).ToList();
        for (int i = 5; i < backups.Count; i++) {
            try { backups[i].Delete(true); } catch { }
        }
    } catch { }
}

private void OpenBackupsFolder() {
    // Creates the per-game backups folder if needed, ignoring failures, so Explorer opens even
    // before the first backup exists.
    string dir = Path.Combine(activeGameIsCS ? GetCsDir() : GetIe3Dir(), "backups");
    try { Directory.CreateDirectory(dir); } catch { }
    OpenFolderInExplorer(dir);
}

private void OpenSaveFolder() {
    // Uses the same fallback chain as the dialog's folder button: the active title save folder,
    // then the active data directory, then the game's default data location.
    string saveDir = GetSaveDataDir();
    if (Directory.Exists(saveDir)) {
        OpenFolderInExplorer(saveDir);
        return;
    }
    string dataDir = GetActiveDataDir();
    if (string.IsNullOrEmpty(dataDir))
        dataDir = activeGameIsCS ? Path.Combine(GetCsDir(), "cs_data") : GetIe3Dir();
    try { Directory.CreateDirectory(dataDir); } catch { }
    OpenFolderInExplorer(dataDir);
}

// ========== Room code ==========
private static string SanitizeRoomCodeInput(string raw) {
    // Uppercases first, then keeps only ASCII A–Z, 0–9, hyphen and underscore, stopping at 12
    // characters. For example, "ab-c d!" becomes "AB-CD". Null or empty input returns "".
    if (string.IsNullOrEmpty(raw)) return "";
    StringBuilder sb = new StringBuilder(12);
    foreach (char c in raw.ToUpperInvariant()) {
        if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_') {
            sb.Append(c);
            if (sb.Length >= 12) break;
        }
    }
    return sb.ToString();
}

private static string GenerateRoomCode() {
    // The alphabet has 32 symbols and omits I, O, 0 and 1. Six draws give 32^6 = 1,073,741,824
    // possible codes, each character picked through Rng.Next over the alphabet length.
    const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    char[] code = new char[6];
    for (int i = 0; i < 6; i++)
        code[i] = alphabet[Rng.Next(alphabet.Length)];
    return new string(code);
}
#endregion

#region Binary helpers
private static long Align64(long v) {
    // Rounds up to the next multiple of 64 by adding 63 and clearing the low six bits. For
    // example, 65 becomes 128, while 64 and 0 are unchanged.
    return (v + 63L) & ~63L;
}

private static ushort ReadU16BE(byte[] b, int off) {
    // Big-endian: the byte at off is the high byte, so 0x12 followed by 0x34 gives 0x1234. Reading
    // past the array end throws.
    return (ushort)((b[off] << 8) | b[off + 1]);
}

private static uint ReadU32BE(byte[] b, int off) {
    // Each byte is cast to uint before shifting, so the top byte shifted by 24 stays unsigned.
    // Four bytes from off are needed.
    return ((uint)b[off] << 24) | ((uint)b[off + 1] << 16) | ((uint)b[off + 2] << 8) | b[off + 3];
}

private static ulong ReadU64BE(byte[] b, int off) {
    // The high 32 bits come from off and the low 32 bits from off + 4, so eight bytes are needed.
    return ((ulong)ReadU32BE(b, off) << 32) | ReadU32BE(b, off + 4);
}
#endregion
}
