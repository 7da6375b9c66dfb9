/*
 * Paints a progress bar with two modes. Continuous fills (Value - Minimum) / (Maximum - Minimum)
 * of the width. Marquee ignores Value and draws a third-width segment whose position a Windows
 * Forms Timer advances on each tick. Setting Style resets that position and starts or stops the
 * timer, and Dispose releases the timer. Both modes fill with one cyan-to-gold gradient spanning
 * the whole bar, so a segment's colours depend on where it sits.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class VrProgressBar : Control
{
    public int Minimum
    {
        get
        {
            return minVal;
        }
        set
        {
            minVal = value;
            Invalidate();
        }
    }

    public int Maximum
    {
        get
        {
            return maxVal;
        }
        set
        {
            // Maximum is forced to at least Minimum + 1, so the range is never zero. With Minimum
            // 0, setting Maximum to 0 stores 1.
            maxVal = Math.Max(minVal + 1, value);
            Invalidate();
        }
    }

    public int Value
    {
        get
        {
            return curVal;
        }
        set
        {
            // Value is clamped into [Minimum, Maximum]: with the default 0..1000 range, 1500
            // becomes 1000 and -5 becomes 0.
            curVal = Math.Max(minVal, Math.Min(maxVal, value));
            Invalidate();
        }
    }

    /// <summary>
    /// Continuous shows the fill. Marquee shows a segment sliding across, for work of unknown size.
    /// </summary>
    public ProgressBarStyle Style
    {
        get
        {
            return style;
        }
        set
        {
            style = value;
            // Resetting the position makes each switch to Marquee start the segment at the left
            // edge.
            marqueePos = 0f;
            UpdateMarqueeTimer();
            Invalidate();
        }
    }

    /// <summary>
    /// Milliseconds between two steps of the marquee segment.
    /// </summary>
    public int MarqueeAnimationSpeed
    {
        get
        {
            return marqueeSpeed;
        }
        set
        {
            // Timer intervals must be positive, so values below 1 become 1. The timer picks up the
            // new interval immediately.
            marqueeSpeed = Math.Max(1, value);
            marqueeTimer.Interval = marqueeSpeed;
        }
    }

    private ProgressBarStyle style = ProgressBarStyle.Continuous;
    private int marqueeSpeed = 100;
    // Position of the marquee segment's left edge, as a fraction of the bar width.
    private float marqueePos;
    /// <summary>
    /// The initial interval matches the default marqueeSpeed of 100.
    /// </summary>
    private readonly Timer marqueeTimer = new Timer { Interval = 100 };

    private int minVal;
    private int maxVal = 1000;
    private int curVal;

    public VrProgressBar()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true
        );
        BackColor = Color.Transparent;
        marqueeTimer.Tick += delegate
        {
            // The segment is a third of the bar wide and starts again once fully off the right edge.
            marqueePos += 0.03f;
            // Restarting at -0.33 puts the segment just off the left edge so it slides back in.
            // One pass from -0.33 to past 1 takes 45 ticks, about 4.5 s at the default 100 ms.
            if (marqueePos > 1f) marqueePos = -0.33f;
            Invalidate();
        };
    }

    private void UpdateMarqueeTimer()
    {
        // The IsDisposed check keeps the timer from being started on a disposed control.
        bool run = style == ProgressBarStyle.Marquee && !IsDisposed;
        if (run && !marqueeTimer.Enabled) marqueeTimer.Start();
        else if (!run && marqueeTimer.Enabled) marqueeTimer.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed only on the managed-dispose path, together with the control.
        if (disposing) marqueeTimer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        RectangleF r = new RectangleF(1f, 1f, Math.Max(4f, Width - 3f), Math.Max(4f, Height - 3f));
        // The cut is 35% of the inner height, at most 7. A 12 px-tall bar has an inner height of
        // 9, giving a cut of 3.15.
        float cut = Math.Min(7f, r.Height * 0.35f);
        using (GraphicsPath path = VrStyle.CutCornerRectF(r, cut))
        {
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(10, 18, 36)))
                g.FillPath(dark, path);

            // The divisor is at least 1, and t is clamped to 0..1 before scaling. With range
            // 0..1000 and Value 250, a 400 px bar gets a fill of about 99 px.
            float t = (curVal - minVal) / (float)Math.Max(1, maxVal - minVal);
            float fw = r.Width * Math.Max(0f, Math.Min(1f, t));
            float fx = r.X;
            if (style == ProgressBarStyle.Marquee)
            {
                fx = r.X + r.Width * marqueePos;
                fw = r.Width * 0.33f;
            }
            // Fills of 2 px or less are skipped, so values near Minimum show only the empty track.
            if (fw > 2f)
            {
                g.SetClip(path);
                RectangleF fill = new RectangleF(fx, r.Y, fw, r.Height);
                // The gradient spans the whole bar rather than just the fill, so colours stay
                // fixed to their positions as the fill grows.
                using (LinearGradientBrush br = VrStyle.MakeLinearBrush(r, VrStyle.CyanA, VrStyle.GoldA, LinearGradientMode.Horizontal))
                    g.FillRectangle(br, fill);
                // A white highlight fading from alpha 55 to 0 covers the top half of the filled
                // area.
                using (LinearGradientBrush sh = VrStyle.MakeLinearBrush(new RectangleF(r.X, r.Y, r.Width, r.Height * 0.5f),
                    Color.FromArgb(55, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                    g.FillRectangle(sh, fx, r.Y, fw, r.Height * 0.5f);
                g.ResetClip();
            }
            using (Pen border = new Pen(Color.FromArgb(110, VrStyle.CyanA), 1.2f))
            {
                border.LineJoin = LineJoin.Bevel;
                g.DrawPath(border, path);
            }
        }
    }
}
