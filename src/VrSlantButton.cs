/*
 * Paints a slanted, gradient-filled WinForms button with animated hover, press, sweeping sheen and
 * click flash, plus optional icon, toggle icon and badge layouts. The mouse handlers set the
 * hovered, pressed, sheenPos and clickFlash fields and start a 16 ms timer. Each tick eases or
 * advances those fields, repaints, and stops the timer once nothing is still moving. OnPaint reads
 * the same fields to draw glow, fill, clipped details and border around a VrStyle slanted path,
 * then draws exactly one of four label layouts. The style properties are plain auto-properties, so
 * setting one does not repaint by itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

internal class VrSlantButton : Control {
    private bool hovered;
    private bool pressed;
    /// <summary>
    /// Eases between 0 and 1 toward the hover state; the timer moves it and OnPaint reads it.
    /// </summary>
    private float hoverAmt;
    /// <summary>
    /// A value of -1 means idle. Only values in the window -0.45 to 1.45 count as an active sweep,
    /// and the timer and OnPaint both test that same window.
    /// </summary>
    private float sheenPos = -1.0f;
    /// <summary>
    /// Set to 1 on a left press and reduced by 0.14 per tick. After seven ticks it is 0.02, and the
    /// eighth clamps it to 0, so the flash lasts about 128 ms.
    /// </summary>
    private float clickFlash;
    private Timer animTimer;

    public Color ColorA { get; set; }
    public Color ColorB { get; set; }
    public Color BorderColor { get; set; }
    public Color AccentStrip { get; set; }
    public int Skew { get; set; }
    public bool Selected { get; set; }
    public bool DrawSheen { get; set; }
    public bool IsPrimaryConfirm { get; set; }
    public bool VerticalGradient { get; set; }
    public VrIconKind Icon { get; set; }
    public bool IsGearIcon {
        get { return Icon == VrIconKind.Gear; }
        // Assigning false clears Icon only when it is currently Gear, so any other icon is kept.
        set { if (value) Icon = VrIconKind.Gear; else if (Icon == VrIconKind.Gear) Icon = VrIconKind.None; }
    }
    public bool IsToggle { get; set; }
    public bool ToggleOn { get; set; }
    public string ToggleBadgeText { get; set; }
    public Color ToggleBadgeBg { get; set; }
    public Color ToggleBadgeBorder { get; set; }
    public Color ToggleBadgeFg { get; set; }
    public bool PulseGlow { get; set; }
    public float PulseAmount { get; set; }

    public VrSlantButton() {
        ColorA = VrStyle.CyanA;
        ColorB = VrStyle.CyanB;
        BorderColor = Color.FromArgb(140, 240, 255);
        AccentStrip = Color.Transparent;
        Skew = 12;
        Selected = false;
        DrawSheen = false;
        IsPrimaryConfirm = false;
        VerticalGradient = false;
        PulseGlow = false;
        PulseAmount = 0.0f;
        Icon = VrIconKind.None;
        IsToggle = false;
        ToggleOn = false;
        ToggleBadgeText = "";
        ToggleBadgeBg = Color.Transparent;
        ToggleBadgeBorder = Color.Transparent;
        ToggleBadgeFg = Color.White;

        // SupportsTransparentBackColor must be set before BackColor is assigned Transparent below.
        // Double buffering keeps the frequent timer repaints from flickering.
        SetStyle(ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic);

        animTimer = new Timer { Interval = 16 };
        animTimer.Tick += delegate(object s, EventArgs e) {
            bool needRedraw = false;
            float target = hovered ? 1.0f : 0.0f;
            // Each tick closes 28% of the remaining gap and snaps to the target within 0.015.
            // Rising from 0 this gives 0.28, then 0.48, then 0.63, and so on.
            if (Math.Abs(hoverAmt - target) > 0.015f) {
                hoverAmt += (target - hoverAmt) * 0.28f;
                if (Math.Abs(hoverAmt - target) <= 0.015f) hoverAmt = target;
                needRedraw = true;
            }
            // The sheen advances 0.085 per tick. Starting from -0.4 it passes 1.45 after 22 ticks,
            // and resetting to -1 then takes it out of the active window.
            if (sheenPos >= -0.45f && sheenPos <= 1.45f) {
                sheenPos += 0.085f;
                if (sheenPos > 1.45f) sheenPos = -1.0f;
                needRedraw = true;
            }
            if (clickFlash > 0.01f) {
                clickFlash = Math.Max(0.0f, clickFlash - 0.14f);
                needRedraw = true;
            }
            // Invalidate runs on every tick, so the tick that finds nothing moving still repaints
            // the settled state before the timer stops.
            Invalidate();
            if (!needRedraw) animTimer.Stop();
        };
    }

    protected override void Dispose(bool disposing) {
        // The timer is created in the constructor, so it is disposed only when disposing.
        if (disposing && animTimer != null) animTimer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnMouseEnter(EventArgs e) {
        hovered = true;
        // Every mouse entry restarts the sheen sweep, even if a sweep is already running.
        sheenPos = -0.4f;
        animTimer.Start();
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
        hovered = false;
        // Leaving clears pressed, so the button does not stay sunk if the mouse is released
        // outside it.
        pressed = false;
        animTimer.Start();
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button == MouseButtons.Left) {
            pressed = true;
            clickFlash = 1.0f;
            animTimer.Start();
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        // The timer is not restarted here because releasing changes no animated value.
        pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    // Only the left button clicks: the right button is left to MouseUp handlers (music popup).
    protected override void OnClick(EventArgs e) {
        MouseEventArgs me = e as MouseEventArgs;
        // Clicks raised without MouseEventArgs still pass through.
        if (me != null && me.Button != MouseButtons.Left) return;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // While hovered, at least 0.35 is used, so feedback shows at once before the easing
        // catches up.
        float visualHover = hovered ? Math.Max(hoverAmt, 0.35f) : hoverAmt;
        // PulseAmount is clamped to 0..1 and ignored unless PulseGlow is set.
        float pulseAmt = PulseGlow ? Math.Max(0f, Math.Min(1f, PulseAmount)) : 0f;

        float press = pressed ? 0.8f : 0.0f;
        // Pressing shifts the shape 0.8 right and 1.2 down; full hover lifts it 0.8 up.
        float lift = pressed ? 1.2f : (-0.8f * visualHover);
        float inset = 2.5f;
        float vInset = 2.5f;
        // For a 120×36 control at rest the result is X 2.5, Y 2.5, W 114, H 30. The 4 px minimums
        // keep tiny controls drawable.
        RectangleF rect = new RectangleF(
            inset + press,
            vInset + lift,
            Math.Max(4.0f, Width - inset * 2.0f - 1.0f),
            Math.Max(4.0f, Height - vInset * 2.0f - 1.0f));

        // Pressing darkens by 20. Full hover with a full pulse brightens by round(22 + 9) = 31.
        int brightenAmt = pressed ? -20 : (int)Math.Round(22.0f * visualHover + 9.0f * pulseAmt);
        Color drawA = VrStyle.Shift(ColorA, brightenAmt);
        Color drawB = VrStyle.Shift(ColorB, brightenAmt);

        using (GraphicsPath path = VrStyle.SlantRectF(rect, Skew)) {
            /* Vector glow around */
            if (visualHover > 0.02f || Selected || pulseAmt > 0.02f) {
                // A pulsing button glows in its fill colour; otherwise the border colour is used,
                // or CyanA if the border is transparent.
                Color glowCol = PulseGlow
                    ? ColorA
                    : (BorderColor.A > 0 ? BorderColor : VrStyle.CyanA);
                // A selected button glows at alpha 42 unhovered and 88 fully hovered. An
                // unselected one glows at 78 × hover. A full pulse gives 95, and the larger value
                // wins.
                float baseAlpha = Selected ? (42f + 46f * visualHover) : (78f * visualHover);
                float pulseAlpha = pulseAmt * 95f;
                int glowAlpha = (int)Math.Round(Math.Max(baseAlpha, pulseAlpha));
                // The glow path is 0.8 larger on every side, so the glow stroke sits just outside
                // the fill edge.
                RectangleF larger = new RectangleF(rect.X - 0.8f, rect.Y - 0.8f, rect.Width + 1.6f, rect.Height + 1.6f);
                using (GraphicsPath glowPath = VrStyle.SlantRectF(larger, Skew))
                using (Pen glowPen = new Pen(Color.FromArgb(Math.Max(0, Math.Min(255, glowAlpha)), glowCol), 2.8f)) {
                    glowPen.LineJoin = LineJoin.Bevel;
                    g.DrawPath(glowPen, glowPath);
                }
            }

            /* Fill */
            using (LinearGradientBrush fillBrush = VrStyle.MakeLinearBrush(rect, drawA, drawB,
                VerticalGradient ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal)) {
                g.FillPath(fillBrush, path);
            }

            /* Clipped details */
            g.SetClip(path);

            // The clip is set to the slanted path before this, so the top sheen, the sweep, the
            // flash and the accent strip all stay inside the shape.
            if (DrawSheen) {
                RectangleF upper = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height * 0.52f);
                using (LinearGradientBrush sheen = VrStyle.MakeLinearBrush(upper,
                    Color.FromArgb(30, 255, 255, 255),
                    Color.FromArgb(0, 255, 255, 255),
                    LinearGradientMode.Vertical)) {
                    g.FillRectangle(sheen, upper);
                }
            }

            if (sheenPos >= -0.45f && sheenPos <= 1.45f) {
                // The sweep is drawn only in the same window the timer advances, so an idle sheen
                // at -1 draws nothing.
                VrStyle.DrawFeatheredSheen(g, rect, sheenPos, 0.28f, 68);
            }

            if (clickFlash > 0.01f) {
                // Flash alpha peaks at 105 and fades with clickFlash.
                using (SolidBrush flashBrush = new SolidBrush(Color.FromArgb((int)(clickFlash * 105f), 255, 248, 210))) {
                    g.FillPath(flashBrush, path);
                }
            }

            if (AccentStrip.A > 0) {
                using (SolidBrush accentBrush = new SolidBrush(AccentStrip)) {
                    // The accent strip is a 2.8 px bar along the bottom edge, drawn only when
                    // AccentStrip is not fully transparent.
                    g.FillRectangle(accentBrush, rect.X, rect.Bottom - 2.8f, rect.Width, 2.8f);
                }
            }

            // The clip is reset before the border, so the full pen width is drawn rather than only
            // its inner half.
            g.ResetClip();

            /* Border */
            if (Selected || visualHover > 0.02f || BorderColor.A > 0) {
                Color borderOut = Selected
                    ? Color.FromArgb(245, BorderColor)
                    : Color.FromArgb(185, BorderColor);
                Color borderHot = Color.FromArgb(245, VrStyle.Blend(
                    BorderColor.A > 0 ? BorderColor : VrStyle.CyanA,
                    Color.White, 0.72f));
                // Hover blends the border from the base colour toward a hot colour that is 72%
                // white. Width grows from 1.15 to 1.7 with hover and is fixed at 1.8 when
                // selected.
                Color borderColor = VrStyle.Blend(borderOut, borderHot, visualHover);
                float borderW = Selected ? 1.8f : (1.15f + 0.55f * visualHover);
                using (Pen pen = new Pen(borderColor, borderW)) {
                    pen.LineJoin = LineJoin.Bevel;
                    g.DrawPath(pen, path);
                }
            }
        }

        /* Label */
        Color textCol = Enabled ? ForeColor : Color.FromArgb(120, 140, 170);

        // The toggle layout returns early: the icon sits on the left, an optional badge on the
        // right, and the text in between.
        if (IsToggle) {
            float togLeftInset = Math.Max(8f, Skew * 0.85f);
            // The icon is 52% of the height, clamped to 12..17; a height of 30 gives 15.6.
            float iw = Math.Max(12f, Math.Min(17f, rect.Height * 0.52f));
            float ix = rect.X + togLeftInset + 8f;
            float iy = rect.Y + (rect.Height - iw) * 0.5f;
            Color iconColor = ToggleOn ? VrStyle.CyanA : Color.FromArgb(140, 165, 200);
            // An explicit Icon wins; otherwise the icon is Toggle or ToggleOff according to
            // ToggleOn.
            VrStyle.DrawVectorIcon(g, Icon != VrIconKind.None ? Icon : (ToggleOn ? VrIconKind.Toggle : VrIconKind.ToggleOff),
                new RectangleF(ix, iy, iw, iw), iconColor);

            float badgeLeftInset = togLeftInset + 8f;
            float rightPad = 0;
            if (!string.IsNullOrEmpty(ToggleBadgeText)) {
                using (Font bf = new Font("Segoe UI", Math.Max(6.8f, Font.Size * 0.86f), FontStyle.Bold | FontStyle.Italic))
                using (StringFormat bfmt = new StringFormat(StringFormat.GenericTypographic) { HotkeyPrefix = HotkeyPrefix.None }) {
                    SizeF sz = g.MeasureString(ToggleBadgeText, bf, 200, bfmt);
                    // The badge is at least 82 wide. rightPad reserves that width so the label
                    // stops 10 px short of the badge inset.
                    float bw = Math.Max(82f, sz.Width + 24f);
                    rightPad = bw;
                    float bh = Math.Max(18f, rect.Height - 10f);
                    RectangleF badgeRect = new RectangleF(rect.Right - badgeLeftInset - bw, rect.Y + (rect.Height - bh) * 0.5f, bw, bh);
                    using (GraphicsPath badgePath = VrStyle.SlantRectF(badgeRect, Math.Max(4f, Skew * 0.55f)))
                    using (SolidBrush badgeFill = new SolidBrush(ToggleBadgeBg))
                    using (Pen badgePen = new Pen(ToggleBadgeBorder, 1.15f)) {
                        badgePen.LineJoin = LineJoin.Bevel;
                        g.FillPath(badgeFill, badgePath);
                        g.DrawPath(badgePen, badgePath);
                    }
                    VrStyle.DrawCleanText(g, ToggleBadgeText, bf, badgeRect, ToggleBadgeFg,
                        StringAlignment.Center, StringAlignment.Center, false);
                }
            }

            float textLeft = ix + iw + 10f;
            float textRight = rect.Right - badgeLeftInset - rightPad - 10f;
            // The label keeps a width of at least 20 even when the badge leaves less room.
            RectangleF textR = new RectangleF(textLeft, rect.Y, Math.Max(20f, textRight - textLeft), rect.Height);
            VrStyle.DrawCleanText(g, Text, Font, textR, textCol, StringAlignment.Near,
                StringAlignment.Center, true);
            return;
        }

        // With an icon and no text, the icon is centred at 58% of the smaller of the height and
        // the width less 1.1 × Skew, with a minimum of 9.
        if (Icon != VrIconKind.None && string.IsNullOrEmpty(Text)) {
            float sz = Math.Max(9.0f, Math.Min(rect.Width - Skew * 1.1f, rect.Height) * 0.58f);
            RectangleF ir = new RectangleF(rect.X + (rect.Width - sz) * 0.5f, rect.Y + (rect.Height - sz) * 0.5f, sz, sz);
            VrStyle.DrawVectorIcon(g, Icon, ir, textCol);
            return;
        }

        if (Icon != VrIconKind.None) {
            // With a 9.5 pt font the icon is min(14, 11.875) = 11.875 and the gap is 5.225.
            float sz = Math.Max(9.0f, Math.Min(14f, Font.Size * 1.25f));
            float gap = Math.Max(5.0f, Font.Size * 0.55f);
            float textW;
            using (StringFormat fmt = new StringFormat()) {
                fmt.HotkeyPrefix = HotkeyPrefix.None;
                fmt.FormatFlags = StringFormatFlags.NoWrap;
                textW = g.MeasureString(Text, Font, (int)Math.Max(20, rect.Width), fmt).Width;
            }
            float total = sz + gap + textW;
            float maxTotal = Math.Max(16.0f, rect.Width - Skew * 1.1f - 6.0f);
            // Centring uses the smaller of the measured group width and maxTotal, so wide text
            // cannot push the icon left past the slanted edge.
            float startX = rect.X + (rect.Width - Math.Min(total, maxTotal)) * 0.5f;
            RectangleF ir = new RectangleF(startX, rect.Y + (rect.Height - sz) * 0.5f, sz, sz);
            VrStyle.DrawVectorIcon(g, Icon, ir, textCol);
            // The label starts 2 px left of its computed position and ends half a Skew before the
            // right edge.
            RectangleF lr = new RectangleF(startX + sz + gap - 2f, rect.Y, Math.Max(10f, rect.Right - (startX + sz + gap) - Skew * 0.5f), rect.Height);
            VrStyle.DrawCleanText(g, Text, Font, lr, textCol, StringAlignment.Near, StringAlignment.Center, true);
            return;
        }

        // Plain text is centred between insets of 55% of Skew, with a minimum of 4; a Skew of 12
        // gives 6.6 on each side.
        float inset2 = Math.Max(4.0f, Skew * 0.55f);
        RectangleF textRect = new RectangleF(rect.X + inset2, rect.Y, Math.Max(4.0f, rect.Width - inset2 * 2.0f), rect.Height);
        VrStyle.DrawCleanText(g, Text, Font, textRect, textCol, StringAlignment.Center, StringAlignment.Center, true);
    }
}
