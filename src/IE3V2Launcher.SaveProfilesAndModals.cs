/*
 * Manages per-game save profiles and builds the themed modal dialogs used around them. Each
 * profile is a folder under the saves root holding a line-based meta file with NAME, LAST_USED and
 * PLAY_SECONDS keys; the default profile keeps its meta in "_default_meta.txt" at that root
 * instead. The readers scan those lines and fall back to a default on a missing key or any I/O
 * error, while the writers always rewrite all three keys together, so anything that changes one
 * key must first read the others back. ListSaveProfiles combines the readers into one list, with
 * the active profile first and the rest ordered by most recent use. The dialog half shares a
 * painted background and a draggable header between a text prompt and a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;

partial class IE3V2Launcher : Form
{
    /// <summary>
    /// Returns the later of the LAST_USED value in the meta file and the newest write time of any
    /// file in dataDir/user/savedata/&lt;current title id&gt;, or DateTime.MinValue when neither
    /// source gives a date. hasFiles becomes true only if that save folder holds at least one file.
    /// Each source has its own try block, so an unreadable meta file does not stop the save-file
    /// scan.
    /// </summary>
    private DateTime ReadProfileLastUsed(string dataDir, string metaPath, out bool hasFiles)
    {
        hasFiles = false;
        DateTime best = DateTime.MinValue;
        try
        {
            if (File.Exists(metaPath))
            {
                foreach (string ln in File.ReadAllLines(metaPath))
                {
                    if (ln.StartsWith("LAST_USED="))
                    {
                        DateTime dt;
                        // Substring(10) removes the 10-character "LAST_USED=" prefix. The format
                        // must match what WriteProfileMeta writes; a line that does not parse is
                        // skipped, and if several lines parse the latest date wins.
                        if (DateTime.TryParseExact(ln.Substring(10).Trim(), "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                            if (dt > best) best = dt;
                    }
                }
            }
        }
        catch { }
        try
        {
            // The folder depends on GetCurrentTitleId, so the same profile can report different
            // dates and hasFiles depending on which title is current.
            string saveDir = Path.Combine(dataDir, "user", "savedata", GetCurrentTitleId());
            if (Directory.Exists(saveDir))
            {
                string[] files = Directory.GetFiles(saveDir);
                if (files.Length > 0)
                {
                    hasFiles = true;
                    foreach (string f in files)
                    {
                        // File times are local, like the DateTime.Now values written into
                        // LAST_USED, so the two sources compare on the same clock.
                        DateTime w = File.GetLastWriteTime(f);
                        if (w > best) best = w;
                    }
                }
            }
        }
        catch { }
        return best;
    }

    /// <summary>
    /// Returns the first NAME= line whose trimmed value is non-empty; Substring(5) drops the
    /// "NAME=" prefix. A missing file, empty names or a read error all yield fallback.
    /// </summary>
    private string ReadProfileName(string metaPath, string fallback)
    {
        try
        {
            if (File.Exists(metaPath))
            {
                foreach (string ln in File.ReadAllLines(metaPath))
                {
                    if (ln.StartsWith("NAME="))
                    {
                        string n = ln.Substring(5).Trim();
                        if (!string.IsNullOrEmpty(n)) return n;
                    }
                }
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Returns the first PLAY_SECONDS= value that parses as a non-negative long; Substring(13)
    /// drops the 13-character prefix. Negative or unparseable lines are skipped, and 0 is returned
    /// when nothing qualifies.
    /// </summary>
    private long ReadProfilePlaySeconds(string metaPath)
    {
        try
        {
            if (File.Exists(metaPath))
            {
                foreach (string ln in File.ReadAllLines(metaPath))
                {
                    if (ln.StartsWith("PLAY_SECONDS="))
                    {
                        long s;
                        if (long.TryParse(ln.Substring(13).Trim(), out s) && s >= 0L) return s;
                    }
                }
            }
        }
        catch { }
        return 0L;
    }

    /// <summary>
    /// The file is rewritten whole, so this overload reads the stored play time first; otherwise a
    /// rename or touch would reset it to zero.
    /// </summary>
    private void WriteProfileMeta(string metaPath, string name, DateTime lastUsed)
    {
        WriteProfileMeta(metaPath, name, lastUsed, ReadProfilePlaySeconds(metaPath));
    }

    /// <summary>
    /// Replaces the file with exactly these three lines, so any other line in it is lost. The
    /// parent folder is created first, a negative play time is stored as 0, and any failure is
    /// swallowed without telling the caller.
    /// </summary>
    private void WriteProfileMeta(string metaPath, string name, DateTime lastUsed, long playSeconds)
    {
        try
        {
            string dir = Path.GetDirectoryName(metaPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(metaPath, new string[] {
                "NAME=" + name,
                "LAST_USED=" + lastUsed.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "PLAY_SECONDS=" + Math.Max(0L, playSeconds)
            });
        }
        catch { }
    }

    /// <summary>
    /// Adds play time to a profile and stamps LAST_USED with the current time. Non-positive amounts
    /// and ids beginning with "_" are ignored, matching the ids that ListSaveProfiles hides. It
    /// resolves the root through GetSavesRootForGame(isCS) rather than GetSavesRoot, so the caller
    /// picks the game. Example: stored 3600 plus addSeconds 120 writes PLAY_SECONDS=3720.
    /// </summary>
    private void AddSavePlaySeconds(bool isCS, string saveId, long addSeconds)
    {
        if (addSeconds <= 0L) return;
        if (!string.IsNullOrEmpty(saveId) && saveId.StartsWith("_")) return;
        try
        {
            string savesRoot = GetSavesRootForGame(isCS);
            string metaPath;
            string fallback;
            if (string.IsNullOrEmpty(saveId))
            {
                metaPath = Path.Combine(savesRoot, "_default_meta.txt");
                fallback = "Sauvegarde Principale";
            }
            else
            {
                string pDir = Path.Combine(savesRoot, saveId);
                // A named profile whose folder is gone is left alone rather than having a meta
                // file recreated for it; the default profile needs no folder check.
                if (!Directory.Exists(pDir)) return;
                metaPath = Path.Combine(pDir, "meta.txt");
                fallback = saveId;
            }
            string name = ReadProfileName(metaPath, fallback);
            long current = ReadProfilePlaySeconds(metaPath);
            WriteProfileMeta(metaPath, name, DateTime.Now, current + addSeconds);
        }
        catch { }
    }

    /// <summary>
    /// Stamps LAST_USED with the current time and keeps the name and play time. An empty id targets
    /// the default meta and creates it if it is absent; a named profile is updated only if its
    /// folder still exists.
    /// </summary>
    private void TouchSaveLastUsed(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            string metaPath = Path.Combine(GetSavesRoot(), "_default_meta.txt");
            string name = ReadProfileName(metaPath, "Sauvegarde Principale");
            WriteProfileMeta(metaPath, name, DateTime.Now);
            return;
        }
        string pDir = Path.Combine(GetSavesRoot(), id);
        if (Directory.Exists(pDir))
        {
            string metaPath = Path.Combine(pDir, "meta.txt");
            string name = ReadProfileName(metaPath, id);
            WriteProfileMeta(metaPath, name, DateTime.Now);
        }
    }

    /// <summary>
    /// Builds the profile list. The default entry is always added, with Id "" and its DataDir taken
    /// from GetDefaultGameDataDir even though its meta lives under the saves root.
    /// </summary>
    private List<SaveProfileInfo> ListSaveProfiles()
    {
        List<SaveProfileInfo> list = new List<SaveProfileInfo>();
        string defDir = GetDefaultGameDataDir();
        string defMeta = Path.Combine(GetSavesRoot(), "_default_meta.txt");
        string defName = ReadProfileName(defMeta, "Sauvegarde Principale");
        bool defHas;
        DateTime defLast = ReadProfileLastUsed(defDir, defMeta, out defHas);
        list.Add(new SaveProfileInfo {
            Id = "", Name = defName, DataDir = defDir,
            LastUsed = defLast, PlaySeconds = ReadProfilePlaySeconds(defMeta), HasSaveFiles = defHas, IsDefault = true
        });

        string savesRoot = GetSavesRoot();
        if (Directory.Exists(savesRoot))
        {
            foreach (string pDir in Directory.GetDirectories(savesRoot))
            {
                string pid = Path.GetFileName(pDir);
                // Folder names beginning with "_" are skipped, which keeps reserved entries out of
                // the list.
                if (string.IsNullOrEmpty(pid) || pid.StartsWith("_")) continue;
                string meta = Path.Combine(pDir, "meta.txt");
                string pname = ReadProfileName(meta, pid);
                bool pHas;
                DateTime pLast = ReadProfileLastUsed(pDir, meta, out pHas);
                // A named profile with no stored date and no save files falls back to its folder
                // creation time, so it still sorts sensibly; the default entry can keep
                // DateTime.MinValue and sort last among inactive entries.
                if (pLast == DateTime.MinValue) pLast = Directory.GetCreationTime(pDir);
                list.Add(new SaveProfileInfo {
                    Id = pid, Name = pname, DataDir = pDir,
                    LastUsed = pLast, PlaySeconds = ReadProfilePlaySeconds(meta), HasSaveFiles = pHas, IsDefault = false
                });
            }
        }

        // Sorting descending on the boolean puts the active profile first, and the rest follow
        // newest first. Example: if "B" is active but "A" was used more recently, the order is B,
        // A. The default matches when the active id is "".
        string curId = CurrentActiveSaveId;
        return list
            .OrderByDescending(p => p.Id == curId)
            .ThenByDescending(p => p.LastUsed)
            .ToList();
    }

    /// <summary>
    /// Resolves the display name of the active profile. If the active folder no longer exists,
    /// CurrentActiveSaveId is reset to "" as a side effect and the default profile's name is
    /// returned.
    /// </summary>
    private string GetActiveSaveName()
    {
        string id = CurrentActiveSaveId;
        if (string.IsNullOrEmpty(id))
            return ReadProfileName(Path.Combine(GetSavesRoot(), "_default_meta.txt"), "Sauvegarde Principale");
        string pDir = Path.Combine(GetSavesRoot(), id);
        if (!Directory.Exists(pDir))
        {
            CurrentActiveSaveId = "";
            return ReadProfileName(Path.Combine(GetSavesRoot(), "_default_meta.txt"), "Sauvegarde Principale");
        }
        return ReadProfileName(Path.Combine(pDir, "meta.txt"), id);
    }

    private void UpdateActiveSaveStatus()
    {
        if (lblStatus != null)
            lblStatus.Text = "Sauvegarde active (" + (activeGameIsCS ? "Chrono Stones" : "IE3") + ") : " + GetActiveSaveName();
    }

    /// <summary>
    /// Renames a profile in its meta file and in the passed object, keeping the existing last-used
    /// time, or using now if none was known.
    /// </summary>
    private void RenameSaveProfile(SaveProfileInfo p, string newName)
    {
        if (p == null || string.IsNullOrWhiteSpace(newName)) return;
        // Retire tout caractere CR/LF eventuel colle depuis le presse-papier
        string safe = newName.Trim().Replace("\r", "").Replace("\n", "");
        // CR and LF must go because the meta file is line-based: a newline in the name would push
        // the rest onto a separate line that is no longer read as part of NAME.
        if (string.IsNullOrEmpty(safe)) return;
        DateTime keepLast = p.LastUsed == DateTime.MinValue ? DateTime.Now : p.LastUsed;
        if (p.IsDefault)
        {
            string metaPath = Path.Combine(GetSavesRoot(), "_default_meta.txt");
            WriteProfileMeta(metaPath, safe, keepLast);
        }
        else
        {
            string metaPath = Path.Combine(p.DataDir, "meta.txt");
            WriteProfileMeta(metaPath, safe, keepLast);
        }
        p.Name = safe;
        // The status label is refreshed only when the renamed profile is the active one.
        if (CurrentActiveSaveId == p.Id) UpdateActiveSaveStatus();
    }


    /// <summary>
    /// Fills the dialog with a vertical gradient and faint diagonal lines spaced 42 pixels apart,
    /// each running from (x, h) up to (x + h/2, 0). Starting at -h and running to w+h lets the
    /// slanted lines reach both edges. The border rectangle is inset by 1 and shrunk by 3 so the
    /// 1.8-pixel pen stays inside the client area.
    /// </summary>
    private static void PaintVrModalBackground(Graphics g, int w, int h, Color borderCol)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (LinearGradientBrush b = VrStyle.MakeLinearBrush(new Rectangle(0,0,w,h), Color.FromArgb(9,16,34), VrStyle.BgDeep, LinearGradientMode.Vertical))
            g.FillRectangle(b, 0,0,w,h);
        using (Pen grid = new Pen(Color.FromArgb(12, 0, 210, 255), 1.0f))
            for (int x=-h; x<w+h; x+=42) g.DrawLine(grid, x,h,x+h/2,0);
        using (Pen p = new Pen(borderCol, 1.8f)) g.DrawRectangle(p, 1, 1, w-3, h-3);
    }

    /// <summary>
    /// Adds the shared header to a borderless dialog. It must be called after the dialog's
    /// ClientSize is set, because the header width and the close button position are computed from
    /// it once. AutoScaleMode.None keeps the fixed pixel layout from being rescaled.
    /// </summary>
    private static Panel BuildVrModalHeader(Form dlg, string title, string subtitle, Color accentCol)
    {
        dlg.AutoScaleMode = AutoScaleMode.None;
        dlg.HandleCreated += (s, e) => DwmNative.ApplyWindowPolish(dlg.Handle, true);

        Panel hdr = new Panel();
        hdr.Location = new Point(2, 2);
        hdr.Size = new Size(dlg.ClientSize.Width - 4, 52);
        hdr.BackColor = Color.Transparent;
        // DoubleBuffered is a protected property, so it is set through reflection to keep the
        // custom-painted header from flickering.
        typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.SetProperty | BindingFlags.NonPublic, null, hdr, new object[]{true});
        hdr.Paint += delegate(object s, PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (LinearGradientBrush b = VrStyle.MakeLinearBrush(new Rectangle(0,0,hdr.Width,hdr.Height), Color.FromArgb(20,36,68), Color.FromArgb(12,22,44), LinearGradientMode.Horizontal))
                g.FillRectangle(b, 0,0,hdr.Width,hdr.Height);
            using (SolidBrush ab = new SolidBrush(accentCol)) g.FillRectangle(ab, 14, 11, 5, 30);
            using (Font f = new Font("Segoe UI", 12, FontStyle.Bold | FontStyle.Italic))
                VrStyle.DrawCleanText(g, title, f,
                    new RectangleF(28, 6, hdr.Width-88, 24), Color.White,
                    StringAlignment.Near, StringAlignment.Near, true);
            using (Font f2 = new Font("Segoe UI", 7.8f, FontStyle.Bold))
                VrStyle.DrawCleanText(g, subtitle, f2,
                    new RectangleF(29, 30, hdr.Width-88, 16), Color.FromArgb(156,190,228),
                    StringAlignment.Near, StringAlignment.Near, true);
            using (Pen line = new Pen(Color.FromArgb(95, accentCol), 1.5f)) g.DrawLine(line, 0, hdr.Height-1, hdr.Width, hdr.Height-1);
        };
        hdr.MouseDown += delegate(object s, MouseEventArgs e) {
            // Releasing mouse capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows
            // drag the borderless dialog as if the header were a title bar.
            if (e.Button == MouseButtons.Left) { IE3V2Launcher.ReleaseCapture(); IE3V2Launcher.SendMessage(dlg.Handle, 0xA1, 2, 0); }
        };

        VrSlantButton closeBtn = new VrSlantButton();
        closeBtn.Text = "";
        closeBtn.Icon = VrIconKind.Close;
        closeBtn.Location = new Point(hdr.Width - 48, 10);
        closeBtn.Size = new Size(38, 30);
        closeBtn.Skew = 8;
        closeBtn.ColorA = Color.FromArgb(68, 24, 40);
        closeBtn.ColorB = Color.FromArgb(42, 14, 26);
        closeBtn.BorderColor = Color.FromArgb(208, 72, 96);
        closeBtn.ForeColor = Color.FromArgb(255, 194, 206);
        closeBtn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        closeBtn.Click += delegate(object s, EventArgs e) { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        hdr.Controls.Add(closeBtn);
        return hdr;
    }

    /// <summary>
    /// Shows a modal text prompt and returns the text box contents on OK, or null on cancel, Escape
    /// or the header close button. Input is limited to 32 characters; the returned text can still
    /// be empty or whitespace, so callers must validate it.
    /// </summary>
    private string ShowVrTextPromptDialog(IWin32Window owner, string title, string subtitle, string promptLabel, string initialValue, string okText, Color okA, Color okB, Color accentCol)
    {
        using (Form dlg = new Form())
        {
            dlg.ClientSize = new Size(468, 214);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.BackColor = VrStyle.BgDeep;
            dlg.ForeColor = Color.White;
            dlg.ShowInTaskbar = false;
            dlg.KeyPreview = true;
            // DoubleBuffered is set through reflection here too, to avoid flicker while the
            // background is painted.
            typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.SetProperty | BindingFlags.NonPublic, null, dlg, new object[]{true});
            dlg.Paint += delegate(object s, PaintEventArgs e) { PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(145, accentCol)); };

            Panel hdr = BuildVrModalHeader(dlg, title, subtitle, accentCol);

            Label lbl = new Label();
            lbl.Text = promptLabel;
            lbl.Location = new Point(22, 68);
            lbl.Size = new Size(424, 22);
            lbl.BackColor = Color.Transparent;
            lbl.ForeColor = Color.FromArgb(205, 225, 250);
            lbl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

            VrCard inputCard = new VrCard();
            inputCard.Location = new Point(20, 95);
            inputCard.Size = new Size(428, 44);
            inputCard.FillColor = Color.FromArgb(10, 18, 36);
            inputCard.BorderColor = accentCol;
            inputCard.AccentColor = accentCol;
            inputCard.CutSize = 10;

            TextBox tb = new TextBox();
            tb.Text = initialValue ?? "";
            tb.Location = new Point(14, 10);
            tb.Size = new Size(400, 24);
            tb.BackColor = Color.FromArgb(10, 18, 36);
            tb.ForeColor = VrStyle.GoldA;
            tb.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            // Mode plat Panzer : jeu borderless, jamais de reliefs 3D Win32
            tb.BorderStyle = BorderStyle.None;
            tb.MaxLength = 32;
            inputCard.Controls.Add(tb);

            VrSlantButton cancelBtn = new VrSlantButton();
            cancelBtn.Text = "ANNULER";
            cancelBtn.Location = new Point(20, 156);
            cancelBtn.Size = new Size(134, 38);
            cancelBtn.Skew = 10;
            cancelBtn.ColorA = Color.FromArgb(28, 46, 80);
            cancelBtn.ColorB = Color.FromArgb(16, 28, 52);
            cancelBtn.BorderColor = Color.FromArgb(76, 114, 174);
            cancelBtn.ForeColor = Color.FromArgb(208, 224, 246);
            cancelBtn.Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic);
            cancelBtn.Click += delegate(object s, EventArgs e) { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };

            VrSlantButton okBtn = new VrSlantButton();
            okBtn.Text = okText;
            okBtn.Location = new Point(222, 156);
            okBtn.Size = new Size(226, 38);
            okBtn.Skew = 10;
            okBtn.ColorA = okA;
            okBtn.ColorB = okB;
            okBtn.BorderColor = Color.White;
            // Dark text is used only when the OK colour is the gold accent, keeping the label
            // readable on a light fill.
            okBtn.ForeColor = (okA == VrStyle.GoldA) ? VrStyle.TextDark : Color.White;
            okBtn.DrawSheen = true;
            okBtn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic);
            okBtn.Click += delegate(object s, EventArgs e) { dlg.DialogResult = DialogResult.OK; dlg.Close(); };

            // KeyPreview lets the form see Enter and Escape before the text box does, so both keys
            // close the dialog from inside the field.
            dlg.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) { dlg.DialogResult = DialogResult.OK; dlg.Close(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); e.Handled = true; }
            };
            // Focusing and selecting all on Shown lets typing replace the initial value straight
            // away.
            dlg.Shown += delegate(object s, EventArgs e) { tb.Focus(); tb.SelectAll(); };

            dlg.Controls.AddRange(new Control[] { hdr, lbl, inputCard, cancelBtn, okBtn });
            DialogResult res = dlg.ShowDialog(owner);
            // tb is read before the using block disposes the form and its controls.
            if (res == DialogResult.OK) return tb.Text;
        }
        return null;
    }

    /// <summary>
    /// Shows a modal message with an icon and a single OK button, sized vertically to fit the
    /// message. Enter, Escape, OK and the header close button all just close it, so nothing is
    /// returned.
    /// </summary>
    private static void ShowVrMessageDialog(IWin32Window owner, string title, string subtitle, string message, Color accentCol, VrIconKind iconKind)
    {
        using (Form dlg = new Form())
        {
            // Hauteur dynamique : GDI TextRenderer.MeasureText retourne la hauteur DIP exacte d'un texte dense (rapports multi-lignes)
            int txtH;
            using (Font measF = new Font("Segoe UI", 9.6f))
            {
                System.Drawing.Size measured = TextRenderer.MeasureText(message ?? "", measF, new Size(376, 400), TextFormatFlags.WordBreak);
                // The text area height is the measured height plus 14, clamped to 46–260.
                // Examples: 60 gives 74, 20 gives 46, 300 gives 260. The dialog height (134 +
                // txtH) and the OK button position (78 + txtH) both follow from it.
                txtH = Math.Max(46, Math.Min(260, measured.Height + 14));
            }
            dlg.ClientSize = new Size(476, 134 + txtH);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.BackColor = VrStyle.BgDeep;
            dlg.ForeColor = Color.White;
            dlg.ShowInTaskbar = false;
            dlg.KeyPreview = true;
            typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.SetProperty | BindingFlags.NonPublic, null, dlg, new object[]{true});
            dlg.Paint += delegate(object s, PaintEventArgs e) {
                PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(155, accentCol));
                RectangleF iconRect = new RectangleF(22, 68, 38, 38);
                using (GraphicsPath ip = VrStyle.CutCornerRectF(iconRect, 8))
                {
                    using (SolidBrush ib = new SolidBrush(Color.FromArgb(36, accentCol))) e.Graphics.FillPath(ib, ip);
                    using (Pen ipen = new Pen(Color.FromArgb(165, accentCol), 1.3f)) { ipen.LineJoin = LineJoin.Bevel; e.Graphics.DrawPath(ipen, ip); }
                }
                VrStyle.DrawVectorIcon(e.Graphics, iconKind, new RectangleF(31, 77, 20, 20), accentCol);
            };

            Panel hdr = BuildVrModalHeader(dlg, title, subtitle, accentCol);

            Label lblMsg = new Label();
            lblMsg.Text = message ?? "";
            // With mnemonics off, an ampersand in the message is shown literally instead of
            // underlining the next character.
            lblMsg.UseMnemonic = false;
            lblMsg.Location = new Point(74, 68);
            lblMsg.Size = new Size(380, txtH);
            lblMsg.BackColor = Color.Transparent;
            lblMsg.ForeColor = Color.FromArgb(228, 238, 254);
            lblMsg.Font = new Font("Segoe UI", 9.6f);

            int accArgb = accentCol.ToArgb();
            double lum = 0.299 * accentCol.R + 0.587 * accentCol.G + 0.114 * accentCol.B;
            // Perceived brightness uses the 0.299/0.587/0.114 luma weights; above 145 the button
            // gets dark text. Example: (255, 200, 0) gives about 76.2 + 117.4 = 193.6, so the text
            // is dark.
            bool lightAccent = (lum > 145);
            // Known palette accents get their matching second gradient colour, compared by ARGB
            // value so that colours built from the same numbers match. Any other accent is
            // darkened by 36 through VrStyle.Shift.
            Color okB = (accArgb == VrStyle.RedA.ToArgb()) ? VrStyle.RedB
                      : (accArgb == VrStyle.GoldA.ToArgb()) ? VrStyle.GoldB
                      : (accArgb == VrStyle.GreenA.ToArgb()) ? VrStyle.GreenB
                      : (accArgb == VrStyle.CyanA.ToArgb()) ? VrStyle.CyanB : VrStyle.Shift(accentCol, -36);

            VrSlantButton okBtn = new VrSlantButton();
            okBtn.Text = "OK";
            okBtn.Icon = VrIconKind.Check;
            okBtn.Location = new Point(296, 78 + txtH);
            okBtn.Size = new Size(158, 38);
            okBtn.Skew = 10;
            okBtn.ColorA = accentCol;
            okBtn.ColorB = okB;
            okBtn.BorderColor = Color.White;
            okBtn.ForeColor = lightAccent ? VrStyle.TextDark : Color.White;
            okBtn.DrawSheen = true;
            okBtn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic);
            okBtn.Click += delegate(object s, EventArgs e) { dlg.Close(); };

            dlg.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) { dlg.Close(); e.Handled = true; }
            };

            dlg.Controls.AddRange(new Control[] { hdr, lblMsg, okBtn });
            dlg.ShowDialog(owner);
        }
    }

}
