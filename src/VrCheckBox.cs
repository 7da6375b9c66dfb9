/*
 * Draws a checkbox control with a box path on the left, a check icon while checked, and the Text
 * to its right. A click toggles Checked, which repaints the control and raises CheckedChanged only
 * when the value actually changes. Hover state, tracked from mouse enter and leave, changes the
 * fill, border and text colours but not the checked state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class VrCheckBox : Control
{
    public Color CheckAccent { get; set; }

    /// <summary>
    /// Backing field for Checked; OnPaint reads it directly.
    /// </summary>
    private bool isChecked;

    public event EventHandler CheckedChanged;

    public bool Checked
    {
        get
        {
            return isChecked;
        }
        set
        {
            // Assigning the current value does nothing, so CheckedChanged fires once per real
            // change. The field is updated before the event is raised, so handlers that read
            // Checked see the new value.
            if (isChecked != value)
            {
                isChecked = value;
                Invalidate();
                if (CheckedChanged != null)
                {
                    CheckedChanged(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Set only by mouse enter and leave; it affects colours alone.
    /// </summary>
    private bool hovered;

    public VrCheckBox()
    {
        CheckAccent = VrStyle.CyanA;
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
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 9F, FontStyle.Bold);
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

    protected override void OnClick(EventArgs e)
    {
        // The toggle goes through the property, so CheckedChanged is raised before base.OnClick
        // raises Click.
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // The box is 1.75 × the font size, capped at Height - 4, with a floor of 14. A 9 pt font
        // at Height 24 gives min(20, 15.75) = 15.75. At Height 12 the cap gives 8, the floor lifts
        // it to 14, and by becomes -1, so the box overflows the control.
        float boxSize = Math.Max(14f, Math.Min(Height - 4f, Font.Size * 1.75f));
        float bx = 1f;
        float by = (Height - boxSize) * 0.5f;
        RectangleF boxRect = new RectangleF(bx, by, boxSize, boxSize);
        // The cut is 22% of the box, at least 3: 15.75 gives about 3.47.
        float cut = Math.Max(3f, boxSize * 0.22f);

        using (GraphicsPath box = VrStyle.CutCornerRectF(boxRect, cut))
        {
            // Checked uses the accent colour at alpha 70 when hovered and 48 otherwise. Unchecked
            // uses opaque dark blues, lighter on hover.
            Color fillColor = isChecked
                ? Color.FromArgb(hovered ? 70 : 48, CheckAccent)
                : (hovered ? Color.FromArgb(26, 44, 78) : Color.FromArgb(10, 18, 36));
            Color borderColor = isChecked
                ? (hovered ? Color.White : CheckAccent)
                : (hovered ? VrStyle.CyanA : Color.FromArgb(88, 124, 178));

            using (SolidBrush fill = new SolidBrush(fillColor))
                g.FillPath(fill, box);
            using (Pen border = new Pen(borderColor, isChecked ? 1.6f : 1.25f))
            {
                border.LineJoin = LineJoin.Bevel;
                g.DrawPath(border, box);
            }
        }

        if (isChecked)
        {
            // A 16% inset on each side with a 68% size centres the icon, since 0.16 + 0.68 + 0.16
            // = 1.
            RectangleF iconRect = new RectangleF(
                bx + boxSize * 0.16f,
                by + boxSize * 0.16f,
                boxSize * 0.68f,
                boxSize * 0.68f
            );
            VrStyle.DrawVectorIcon(g, VrIconKind.Check, iconRect, CheckAccent);
        }

        // The gap after the box is 45% of its size, at least 7. With a 15.75 box the gap is about
        // 7.09, so the text starts near x = 23.8.
        float textX = bx + boxSize + Math.Max(7f, boxSize * 0.45f);
        RectangleF textRect = new RectangleF(
            textX,
            0f,
            Math.Max(4f, Width - textX),
            Height
        );
        // On hover the text colour moves 30% of the way toward white.
        Color txtColor = hovered
            ? VrStyle.Blend(ForeColor, Color.White, 0.30f)
            : ForeColor;
        VrStyle.DrawCleanText(
            g,
            Text,
            Font,
            textRect,
            txtColor,
            StringAlignment.Near,
            StringAlignment.Center,
            true
        );
    }
}
