/*
 * Paints a panel as a card: a vertical gradient inside the path from VrStyle.CutCornerRectF, faint
 * diagonal stripes clipped to that path, a border stroke, and an optional accent tab along the top
 * edge. The colour and size properties are plain auto-properties that OnPaint reads on each paint,
 * so changing one does not repaint the card until something invalidates it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class VrCard : Panel
{
    public Color FillColor { get; set; }
    public Color BorderColor { get; set; }
    public Color AccentColor { get; set; }
    public int CutSize { get; set; }

    public VrCard()
    {
        FillColor = VrStyle.BgCard;
        BorderColor = VrStyle.BorderDim;
        AccentColor = VrStyle.CyanA;
        CutSize = 14;

        // These flags make OnPaint draw every pixel into a buffer. ResizeRedraw repaints the whole
        // card on resize, because all geometry comes from Width and Height.
        // SupportsTransparentBackColor allows the Transparent BackColor set below.
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
            true
        );
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Insetting by 1 and subtracting 3 keeps the 1.2 px border inside the client area, and the
        // floor of 4 keeps the path valid on tiny controls. For example, 200×100 gives (1, 1, 197,
        // 97).
        RectangleF r = new RectangleF(1f, 1f, Math.Max(4f, Width - 3f), Math.Max(4f, Height - 3f));
        using (GraphicsPath path = VrStyle.CutCornerRectF(r, CutSize))
        using (LinearGradientBrush fillBrush = VrStyle.MakeLinearBrush(r, FillColor, VrStyle.Shift(FillColor, -5), LinearGradientMode.Vertical))
        using (Pen border = new Pen(BorderColor, 1.2f))
        {
            border.LineJoin = LineJoin.Bevel;
            g.FillPath(fillBrush, path);
            g.SetClip(path);
            using (Pen scan = new Pen(Color.FromArgb(8, 255, 255, 255), 14f))
            {
                // Each stripe runs from (x, Height) up to (x + Height/2, 0), 68 px apart. Starting
                // at -Height covers the left edge: with Height 100 the x values are -100, -32, 36
                // and so on.
                for (int x = -Height; x < Width + Height; x += 68)
                    g.DrawLine(scan, x, Height, x + Height / 2, 0);
            }
            // The clip is removed before the border is stroked so the outer half of the stroke is
            // not cut off.
            g.ResetClip();
            g.DrawPath(border, path);
            // A fully transparent AccentColor skips the tab. Otherwise a 48 px-wide quad starts
            // just past CutSize from the left and is 3.4 px deep.
            if (AccentColor.A > 0)
            {
                using (SolidBrush accent = new SolidBrush(AccentColor))
                    g.FillPolygon(accent, new PointF[]
                    {
                        new PointF(r.X + CutSize + 1f, r.Y - 0.3f),
                        new PointF(r.X + CutSize + 49f, r.Y - 0.3f),
                        new PointF(r.X + CutSize + 42f, r.Y + 3.4f),
                        new PointF(r.X + CutSize - 1.5f, r.Y + 3.4f)
                    });
            }
        }
        base.OnPaint(e);
    }
}
