using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Hub tile for one game: cover art cropped to fill, an episode badge, title and subtitle. An
/// unavailable tile is dimmed and marked "BIENTÔT"; an available one lights up on hover.
/// </summary>
internal class VrGameTile : Control
{
    private bool hovered;
    private float uiScale = 1f;

    public string EpisodeNumber { get; set; }
    public string GameTitle { get; set; }
    public string GameSubtitle { get; set; }
    public Color AccentColor { get; set; }
    public bool Available { get; set; }
    // Null draws a blank card instead. The tile never disposes the image.
    public Image CoverImage { get; set; }

    public float UiScale
    {
        get { return uiScale; }
        set { uiScale = value > 0f ? value : 1f; Invalidate(); }
    }

    public VrGameTile()
    {
        AccentColor = VrStyle.CyanA;
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true
        );
        BackColor = Color.Transparent;
        ForeColor = Color.White;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = uiScale;
        bool hot = hovered && Available;
        // Dimmed tiles take a greyed accent, so only playable games show their colour.
        Color accent = Available ? AccentColor : VrStyle.Blend(AccentColor, Color.FromArgb(90, 100, 120), 0.65f);

        RectangleF r = new RectangleF(2f, 2f, Math.Max(4f, Width - 5f), Math.Max(4f, Height - 5f));
        float cut = 16f * s;
        using (GraphicsPath path = VrStyle.CutCornerRectF(r, cut))
        {
            using (LinearGradientBrush fill = VrStyle.MakeLinearBrush(r, VrStyle.BgCardLight, VrStyle.BgCard, LinearGradientMode.Vertical))
                g.FillPath(fill, path);

            g.SetClip(path);
            if (CoverImage != null)
            {
                // Crops the cover to the tile's aspect ratio around its centre, so it fills without
                // stretching.
                float ia = CoverImage.Width / (float)Math.Max(1, CoverImage.Height);
                float ta = r.Width / r.Height;
                RectangleF src = ia > ta
                    ? new RectangleF((CoverImage.Width - CoverImage.Height * ta) * 0.5f, 0f, CoverImage.Height * ta, CoverImage.Height)
                    : new RectangleF(0f, (CoverImage.Height - CoverImage.Width / ta) * 0.5f, CoverImage.Width, CoverImage.Width / ta);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(CoverImage, r, src, GraphicsUnit.Pixel);
            }
            // The lower part darkens so the title stays readable over any cover.
            RectangleF shade = new RectangleF(r.X, r.Y + r.Height * 0.38f, r.Width, r.Height * 0.62f);
            using (LinearGradientBrush sh = VrStyle.MakeLinearBrush(shade, Color.FromArgb(0, VrStyle.BgDeep), Color.FromArgb(235, VrStyle.BgDeep), LinearGradientMode.Vertical))
                g.FillRectangle(sh, shade.X, shade.Y + 1f, shade.Width, shade.Height);
            if (hot)
            {
                using (SolidBrush lift = new SolidBrush(Color.FromArgb(22, 255, 255, 255)))
                    g.FillPath(lift, path);
            }
            if (!Available)
            {
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, VrStyle.BgDeep)))
                    g.FillPath(dim, path);
            }
            using (SolidBrush strip = new SolidBrush(accent))
                g.FillRectangle(strip, r.X, r.Bottom - 4f * s, r.Width, 4f * s);
            g.ResetClip();

            if (hot)
            {
                RectangleF glowR = new RectangleF(r.X - 1f, r.Y - 1f, r.Width + 2f, r.Height + 2f);
                using (GraphicsPath glow = VrStyle.CutCornerRectF(glowR, cut))
                using (Pen glowPen = new Pen(Color.FromArgb(90, accent), 3f))
                {
                    glowPen.LineJoin = LineJoin.Bevel;
                    g.DrawPath(glowPen, glow);
                }
            }
            using (Pen border = new Pen(hot ? accent : Color.FromArgb(Available ? 170 : 110, VrStyle.BorderDim), hot ? 1.8f : 1.2f))
            {
                border.LineJoin = LineJoin.Bevel;
                g.DrawPath(border, path);
            }
        }

        // Episode badge in the accent colour at the top left, past the cut corner.
        using (Font numFont = new Font("Segoe UI", 12f * s, FontStyle.Bold | FontStyle.Italic))
        {
            RectangleF badge = new RectangleF(r.X + cut + 4f * s, r.Y + 10f * s, 46f * s, 24f * s);
            using (GraphicsPath bp = VrStyle.SlantRectF(badge, 7f * s))
            using (SolidBrush bb = new SolidBrush(accent))
                g.FillPath(bb, bp);
            VrStyle.DrawCleanText(g, EpisodeNumber, numFont, badge, VrStyle.TextDark, StringAlignment.Center, StringAlignment.Center, false);
        }

        if (!Available)
        {
            using (Font soonFont = new Font("Segoe UI", 8f * s, FontStyle.Bold | FontStyle.Italic))
            {
                RectangleF soon = new RectangleF(r.Right - 86f * s, r.Y + 12f * s, 74f * s, 20f * s);
                using (GraphicsPath sp = VrStyle.SlantRectF(soon, 6f * s))
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(200, VrStyle.BgDeep)))
                using (Pen spen = new Pen(Color.FromArgb(150, 160, 185), 1f))
                {
                    g.FillPath(sb, sp);
                    g.DrawPath(spen, sp);
                }
                VrStyle.DrawCleanText(g, "BIENTÔT", soonFont, soon, Color.FromArgb(170, 182, 205), StringAlignment.Center, StringAlignment.Center, false);
            }
        }

        float pad = 16f * s;
        using (Font titleFont = new Font("Segoe UI", 14f * s, FontStyle.Bold | FontStyle.Italic))
        using (Font subFont = new Font("Segoe UI", 9f * s, FontStyle.Bold))
        {
            Color titleCol = Available ? Color.White : Color.FromArgb(150, 160, 180);
            Color subCol = Available ? VrStyle.Blend(accent, Color.White, 0.45f) : Color.FromArgb(115, 128, 150);
            RectangleF subR = new RectangleF(r.X + pad, r.Bottom - 34f * s, r.Width - pad * 2f, 20f * s);
            RectangleF titleR = new RectangleF(r.X + pad, subR.Y - 30f * s, r.Width - pad * 2f, 30f * s);
            VrStyle.DrawCleanText(g, GameTitle, titleFont, titleR, titleCol, StringAlignment.Near, StringAlignment.Far, true);
            VrStyle.DrawCleanText(g, GameSubtitle, subFont, subR, subCol, StringAlignment.Near, StringAlignment.Near, true);
        }
    }
}
