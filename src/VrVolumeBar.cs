using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Horizontal volume slider. Click, drag or the mouse wheel set Value and raise VolumeChanged;
/// setting Value from code only repaints.
/// </summary>
internal class VrVolumeBar : Control
{
    private float value;
    private bool hovered;
    private bool dragging;

    public event Action<float> VolumeChanged;

    public float Value
    {
        get { return value; }
        set
        {
            this.value = Math.Max(0f, Math.Min(1f, value));
            Invalidate();
        }
    }

    /// <summary>
    /// True while the left button holds the thumb.
    /// </summary>
    public bool IsDragging
    {
        get { return dragging; }
    }

    public VrVolumeBar()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.Selectable,
            true
        );
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    // The track leaves half a thumb free at each end, so the thumb stays inside the control.
    private RectangleF TrackRect()
    {
        float thumbW = ThumbWidth();
        float th = Math.Max(6f, Height * 0.34f);
        return new RectangleF(thumbW * 0.5f + 1f, (Height - th) * 0.5f, Math.Max(4f, Width - thumbW - 2f), th);
    }

    private float ThumbWidth()
    {
        return Math.Max(8f, Height * 0.44f);
    }

    private void SetFromUser(float v)
    {
        v = Math.Max(0f, Math.Min(1f, v));
        if (Math.Abs(v - value) < 0.0001f) return;
        Value = v;
        if (VolumeChanged != null) VolumeChanged(value);
    }

    private void SetFromX(int x)
    {
        RectangleF r = TrackRect();
        SetFromUser((x - r.X) / r.Width);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Focus lets the wheel reach this bar afterwards.
            Focus();
            dragging = true;
            SetFromX(e.X);
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging) SetFromX(e.X);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        dragging = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // One wheel notch (120) moves the volume by 5 %.
        SetFromUser(value + e.Delta / 120f * 0.05f);
        HandledMouseEventArgs he = e as HandledMouseEventArgs;
        if (he != null) he.Handled = true;
        base.OnMouseWheel(e);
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
        bool hot = hovered || dragging;

        RectangleF r = TrackRect();
        using (GraphicsPath track = VrStyle.CutCornerRectF(r, r.Height * 0.45f))
        {
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(10, 18, 36)))
                g.FillPath(dark, track);
            float fw = r.Width * value;
            if (fw > 1f)
            {
                // The gradient spans the whole track, as in VrProgressBar, and the clip keeps the
                // fill inside the cut corners.
                g.SetClip(track);
                using (LinearGradientBrush br = VrStyle.MakeLinearBrush(r, VrStyle.CyanA, VrStyle.GoldA, LinearGradientMode.Horizontal))
                    g.FillRectangle(br, r.X, r.Y, fw, r.Height);
                g.ResetClip();
            }
            using (Pen border = new Pen(Color.FromArgb(hot ? 190 : 110, VrStyle.CyanA), 1.2f))
            {
                border.LineJoin = LineJoin.Bevel;
                g.DrawPath(border, track);
            }
        }

        float tw = ThumbWidth();
        RectangleF thumb = new RectangleF(r.X + r.Width * value - tw * 0.5f, 2f, tw, Math.Max(4f, Height - 5f));
        using (GraphicsPath tp = VrStyle.SlantRectF(thumb, tw * 0.3f))
        using (LinearGradientBrush tb = VrStyle.MakeLinearBrush(thumb, Color.White, hot ? VrStyle.GoldA : Color.FromArgb(190, 220, 255), LinearGradientMode.Vertical))
        using (Pen tpen = new Pen(hot ? VrStyle.GoldB : VrStyle.CyanB, 1.2f))
        {
            tpen.LineJoin = LineJoin.Bevel;
            g.FillPath(tb, tp);
            g.DrawPath(tpen, tp);
        }
    }
}
