using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class IE3V2Launcher : Form
{
    private partial class VrSaveRowCard : Control
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool empty = !Profile.HasSaveFiles;
            Color accent = IsActiveSave ? VrStyle.GoldA : VrStyle.CyanA;

            RectangleF r = new RectangleF(1f, 1f, Math.Max(4f, Width - 3f), Math.Max(4f, Height - 3f));
            using (GraphicsPath path = VrStyle.CutCornerRectF(r, 10f))
            {
                Color top = IsSelected ? Color.FromArgb(30, 52, 92) : (hovered ? Color.FromArgb(22, 38, 70) : VrStyle.BgCard);
                using (LinearGradientBrush fill = VrStyle.MakeLinearBrush(r, top, VrStyle.Shift(top, -6), LinearGradientMode.Vertical))
                    g.FillPath(fill, path);
                // A selected row gets a solid accent bar on its left edge.
                if (IsSelected)
                {
                    g.SetClip(path);
                    using (SolidBrush bar = new SolidBrush(accent))
                        g.FillRectangle(bar, r.X, r.Y, 4f, r.Height);
                    g.ResetClip();
                }
                Color borderCol = IsSelected ? accent : (hovered ? Color.FromArgb(200, VrStyle.CyanA) : VrStyle.BorderDim);
                using (Pen border = new Pen(borderCol, IsSelected ? 1.8f : 1.2f))
                {
                    border.LineJoin = LineJoin.Bevel;
                    if (empty && !IsSelected) border.DashStyle = DashStyle.Dash;
                    g.DrawPath(border, path);
                }
            }

            float x = r.X + 18f;
            using (Font nameFont = new Font("Segoe UI", 11f, FontStyle.Bold | FontStyle.Italic))
            using (Font badgeFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (Font infoFont = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            {
                float nameW = Math.Min(g.MeasureString(Profile.Name ?? "", nameFont).Width + 4f, r.Width * 0.55f);
                VrStyle.DrawCleanText(g, Profile.Name, nameFont, new RectangleF(x, r.Y + 8f, nameW, 24f),
                    empty ? Color.FromArgb(165, 185, 215) : Color.White, StringAlignment.Near, StringAlignment.Center, true);

                // Badges follow the name: "PAR DÉFAUT" for the default slot, "ACTIVE" for the
                // save used at the next launch.
                float bx = x + nameW + 8f;
                if (Profile.IsDefault) bx = DrawBadge(g, "PAR DÉFAUT", badgeFont, bx, r.Y + 11f, VrStyle.CyanA);
                if (IsActiveSave) DrawBadge(g, "ACTIVE", badgeFont, bx, r.Y + 11f, VrStyle.GoldA);

                string info;
                if (empty) info = "Emplacement vide — aucune sauvegarde pour l'instant";
                else
                {
                    info = "Dernière utilisation : " + (Profile.LastUsed == DateTime.MinValue ? "jamais" : Profile.LastUsed.ToString("dd/MM/yyyy HH:mm"));
                    string played = FormatPlayTime(Profile.PlaySeconds);
                    if (played.Length > 0) info += "   •   Temps de jeu : " + played;
                }
                VrStyle.DrawCleanText(g, info, infoFont, new RectangleF(x, r.Y + 34f, r.Width - 36f, 20f),
                    empty ? Color.FromArgb(120, 140, 170) : Color.FromArgb(165, 198, 235), StringAlignment.Near, StringAlignment.Center, true);
            }
        }

        // Draws a small outlined tag and returns the x where the next one may start.
        private static float DrawBadge(Graphics g, string text, Font font, float x, float y, Color color)
        {
            float w = g.MeasureString(text, font).Width + 14f;
            RectangleF badgeRect = new RectangleF(x, y, w, 18f);
            using (GraphicsPath bp = VrStyle.SlantRectF(badgeRect, 5f))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, color)))
            using (Pen pen = new Pen(color, 1.1f))
            {
                g.FillPath(fill, bp);
                g.DrawPath(pen, bp);
            }
            VrStyle.DrawCleanText(g, text, font, badgeRect, color, StringAlignment.Center, StringAlignment.Center, false);
            return badgeRect.Right + 6f;
        }
    }
}
