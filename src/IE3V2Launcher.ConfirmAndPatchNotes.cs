/*
 * Builds three modal dialogs for the launcher form: a styled confirmation that reports whether the
 * user accepted, a patch notes viewer, and a prompt that creates a new save slot. Each dialog is a
 * borderless Form laid out with fixed pixel coordinates, double-buffered, and painted with the
 * shared modal background and header helpers. Buttons or keys close it, and it is disposed when
 * its using block ends. Creating a save asks for a name, makes a unique timestamped folder under
 * the saves root, writes its metadata, makes that folder the active save and persists the
 * configuration.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;

internal partial class IE3V2Launcher : Form
{
    /// <summary>
    /// Returns true only when the confirm button closed the dialog; the cancel button, Escape or
    /// any other way of closing yields false.
    /// </summary>
    private static bool ShowVrConfirmDialog(IWin32Window owner, string title, string subtitle, string message, string confirmText, Color accentCol)
    {
        using (Form dlg = new Form())
        {
            int msgH;
            using (Font f = new Font("Segoe UI", 9.6f, FontStyle.Regular))
            {
                // Measures with the same font and the same 428 width as the label, so the wrapped
                // height matches what the label will show.
                Size sz = TextRenderer.MeasureText(message ?? "", f, new Size(428, 420), TextFormatFlags.WordBreak);
                // Adds 16 of padding and clamps to 56..290; a measured height of 100 gives 116,
                // and the client height becomes 138 + 116 = 254. A message taller than 274 is
                // clamped to 290 and the label cuts it off.
                msgH = Math.Max(56, Math.Min(290, sz.Height + 16));
            }
            dlg.ClientSize = new Size(476, 138 + msgH);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.BackColor = VrStyle.BgDeep; dlg.ForeColor = Color.White;
            dlg.ShowInTaskbar = false; dlg.KeyPreview = true;
            // DoubleBuffered is protected on Control, so it is set through reflection to cut
            // flicker when the Paint handler redraws the background.
            typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, dlg, new object[] { true });
            dlg.Paint += (s, e) => PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(155, accentCol));

            Panel head = BuildVrModalHeader(dlg, title, subtitle, accentCol);
            Label lbl = new Label();
            lbl.Text = message ?? ""; lbl.UseMnemonic = false;
            lbl.Location = new Point(24, 68); lbl.Size = new Size(428, msgH);
            lbl.BackColor = Color.Transparent; lbl.ForeColor = Color.FromArgb(225, 236, 252);
            lbl.Font = new Font("Segoe UI", 9.6f, FontStyle.Regular);
            // Places the buttons 14 pixels below the label's bottom edge, which is 68 + msgH.
            int by = 82 + msgH;
            VrSlantButton cancel = new VrSlantButton();
            cancel.Text = "ANNULER"; cancel.Location = new Point(22, by); cancel.Size = new Size(146, 38); cancel.Skew = 10;
            cancel.ColorA = Color.FromArgb(28, 46, 80); cancel.ColorB = Color.FromArgb(16, 28, 52);
            cancel.BorderColor = Color.FromArgb(76, 114, 174); cancel.ForeColor = Color.FromArgb(208, 224, 246);
            cancel.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold | FontStyle.Italic);
            cancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
            // Compares ARGB integers rather than Color values, because Color equality also
            // compares how the color was named. Any accent other than red, green or gold gets the
            // cyan style.
            int ac = accentCol.ToArgb();
            bool isRed = ac == VrStyle.RedA.ToArgb(), isGreen = ac == VrStyle.GreenA.ToArgb(), isGold = ac == VrStyle.GoldA.ToArgb();
            VrSlantButton ok = new VrSlantButton();
            ok.Text = confirmText; ok.Location = new Point(236, by); ok.Size = new Size(218, 38); ok.Skew = 10;
            ok.ColorA = isRed ? VrStyle.RedA : isGreen ? VrStyle.GreenA : isGold ? VrStyle.GoldA : VrStyle.CyanA;
            ok.ColorB = isRed ? VrStyle.RedB : isGreen ? VrStyle.GreenB : isGold ? VrStyle.GoldB : VrStyle.CyanB;
            // A red accent gets a pink border and white text; every other accent gets a white
            // border and dark text.
            ok.BorderColor = isRed ? Color.FromArgb(255, 190, 200) : Color.White;
            ok.ForeColor = isRed ? Color.White : VrStyle.TextDark;
            ok.DrawSheen = true;
            ok.Font = new Font("Segoe UI", 9.4f, FontStyle.Bold | FontStyle.Italic);
            ok.Click += (s, e) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
            // KeyPreview lets the form see Escape even while a button has focus, and Escape is
            // treated like the cancel button.
            dlg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); e.Handled = true; } };
            dlg.Controls.AddRange(new Control[] { head, lbl, cancel, ok });
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Does nothing while a fade is running or the intro is playing.
    /// </summary>
    private void ShowPatchNotesDialog()
    {
        if (fadeKind != FadeKind.None || isPlayingIntro) return;
        using (Form dlg = new Form())
        {
            dlg.ClientSize = new Size(560, 444);
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.BackColor = VrStyle.BgDeep; dlg.ForeColor = Color.White;
            dlg.ShowInTaskbar = false; dlg.KeyPreview = true;
            typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, dlg, new object[] { true });
            dlg.Paint += delegate (object s, PaintEventArgs e) { PaintVrModalBackground(e.Graphics, dlg.ClientSize.Width, dlg.ClientSize.Height, Color.FromArgb(155, VrStyle.GoldA)); };

            Panel head = BuildVrModalHeader(dlg, "NOUVEAUTÉS & PATCH NOTES", "PRITATO ÉDITION ONLINE  —  v" + LAUNCHER_VERSION, VrStyle.GoldA);
            VrCard panel = new VrCard();
            panel.Location = new Point(20, 68); panel.Size = new Size(520, 306);
            panel.FillColor = Color.FromArgb(10, 18, 36); panel.BorderColor = Color.FromArgb(58, 92, 148);
            panel.AccentColor = VrStyle.GoldA; panel.CutSize = 12;
            Panel body = new Panel();
            body.Location = new Point(12, 12); body.Size = new Size(496, 282);
            body.BackColor = Color.Transparent;
            // Evaluated once before the dialog opens. The server notes are painted only when both
            // strings are non-blank and IsRemoteVersionOlder returns true for the local and server
            // versions; otherwise the placeholder is drawn.
            bool hasFutureServerNotes = !string.IsNullOrWhiteSpace(latestNotesStr) &&
                !string.IsNullOrWhiteSpace(latestVersionStr) &&
                IsRemoteVersionOlder(LAUNCHER_VERSION, latestVersionStr);
            body.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                if (hasFutureServerNotes)
                {
                    int ty = 6;
                    using (Font fHead = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic))
                    using (Font fNotes = new Font("Segoe UI", 9.0f, FontStyle.Regular))
                    using (SolidBrush bNotes = new SolidBrush(Color.FromArgb(206, 224, 248)))
                    using (StringFormat sfLeft = new StringFormat())
                    {
                        // HotkeyPrefix.None makes ampersands in the notes appear literally instead
                        // of being read as mnemonics.
                        sfLeft.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
                        VrStyle.DrawCleanText(g, "MISE À JOUR  —  v" + latestVersionStr, fHead, new RectangleF(4, ty, body.Width - 8, 22), VrStyle.GoldA, StringAlignment.Near, StringAlignment.Center, true);
                        ty += 28;
                        // Notes start at y 34 under the heading and wrap inside a box 244 pixels
                        // high (282 - 34 - 4); text that does not fit is cut off, since the panel
                        // does not scroll.
                        g.DrawString(latestNotesStr, fNotes, bNotes, new RectangleF(8, ty, body.Width - 16, body.Height - ty - 4), sfLeft);
                    }
                }
                else
                {
                    using (Font fTitle = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic))
                    using (Font fBody = new Font("Segoe UI", 10.2f, FontStyle.Regular))
                    using (SolidBrush bBody = new SolidBrush(Color.FromArgb(206, 224, 248)))
                    using (Pen sep = new Pen(Color.FromArgb(90, VrStyle.GoldA), 1.5f))
                    using (StringFormat sfCenter = new StringFormat())
                    {
                        sfCenter.Alignment = StringAlignment.Center;
                        sfCenter.LineAlignment = StringAlignment.Center;
                        sfCenter.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
                        // With a body height of 282, mid is 141: the title spans 93..117, the
                        // 140-pixel separator sits at 123, and the text box spans 133..189.
                        int mid = body.Height / 2;
                        VrStyle.DrawCleanText(g, "CHANGELOG  —  v" + LAUNCHER_VERSION, fTitle, new RectangleF(12, mid - 48, body.Width - 24, 24), VrStyle.GoldA, StringAlignment.Center, StringAlignment.Center, true);
                        g.DrawLine(sep, body.Width / 2 - 70, mid - 18, body.Width / 2 + 70, mid - 18);
                        g.DrawString("Le contenu des futures mises à jour sera marqué ici.", fBody, bBody, new RectangleF(24, mid - 8, body.Width - 48, 56), sfCenter);
                    }
                }
            };
            panel.Controls.Add(body);
            VrSlantButton close = new VrSlantButton();
            close.Text = "FERMER"; close.Icon = VrIconKind.Check;
            close.Location = new Point(380, 390); close.Size = new Size(160, 38); close.Skew = 10;
            close.ColorA = VrStyle.GoldA; close.ColorB = VrStyle.GoldB;
            close.BorderColor = Color.White; close.ForeColor = VrStyle.TextDark;
            close.DrawSheen = true;
            close.Font = new Font("Segoe UI", 9.2f, FontStyle.Bold | FontStyle.Italic);
            close.Click += delegate { dlg.Close(); };
            // Escape and Enter both just close the dialog; no DialogResult is set because the
            // caller ignores the result.
            dlg.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) { dlg.Close(); e.Handled = true; } };
            dlg.Controls.AddRange(new Control[] { head, panel, close });
            dlg.ShowDialog(this);
        }
    }

    private bool CreateNewSaveDialog()
    {
        return CreateNewSaveDialog(this);
    }

    private bool CreateNewSaveDialog(IWin32Window owner)
    {
        // The suggested name is the profile count plus one, so three existing profiles give
        // "Partie 4"; it is not checked against existing names.
        List<SaveProfileInfo> existing = ListSaveProfiles();
        string base_ = "Partie " + (existing.Count + 1);
        string name = ShowVrTextPromptDialog(owner, "NOUVELLE SAUVEGARDE", "CRÉE UN EMPLACEMENT VIERGE (0%)", "Nom de la nouvelle sauvegarde :", base_, "CRÉER ET SÉLECTIONNER", VrStyle.GreenA, VrStyle.GreenB, VrStyle.GreenA);
        // A null result means the prompt was cancelled, and the method returns false without
        // touching the disk.
        if (name != null)
        {
            // A blank entry falls back to the suggested name; line breaks are stripped so the name
            // stays on one line in the metadata file.
            string cleanName = string.IsNullOrWhiteSpace(name) ? base_ : name.Trim().Replace("\r", "").Replace("\n", "");
            // The id has one-second resolution, so two saves in the same second would clash; the
            // loop appends _2, _3 and so on until the folder name is free.
            string id = "save_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string uniq = id;
            int n = 2;
            while (Directory.Exists(Path.Combine(GetSavesRoot(), uniq)))
            {
                uniq = id + "_" + n.ToString(); n++;
            }
            string path = Path.Combine(GetSavesRoot(), uniq);
            Directory.CreateDirectory(path);
            // Called only when activeGameIsCS is set, with the new folder as its argument.
            if (activeGameIsCS) EnsureCsModsInDataDir(path);
            string metaPath = Path.Combine(path, "meta.txt");
            WriteProfileMeta(metaPath, cleanName, DateTime.Now);
            // The folder name, not the display name, becomes the active save id, and SaveConfig
            // persists that choice.
            CurrentActiveSaveId = uniq;
            SaveConfig();
            lblStatus.Text = "Nouvelle sauvegarde prête (0%) : " + cleanName;
            return true;
        }
        return false;
    }
}
