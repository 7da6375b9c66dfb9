/*
 * Holds a stateless set of GDI+ drawing helpers: a fixed dark palette with paired accent shades,
 * gradient brush factories, builders for slanted and corner-cut paths, colour arithmetic,
 * single-line text drawing, a feathered highlight band and a switch-driven vector icon painter.
 * Nothing is shared between calls, so each method works only from its arguments. The brushes and
 * paths it returns belong to the caller, who must dispose them. Pens and brushes made inside the
 * drawing methods are disposed before those methods return. DrawCleanText changes the caller's
 * Graphics text hint and leaves it changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

internal static class VrStyle
{
    /// <summary>
    /// Dark blue background shades running from darkest (BgDeep) to lightest (BgCardLight);
    /// BorderDim is a brighter tone of the same hue.
    /// </summary>
    public static readonly Color BgDeep = Color.FromArgb(7, 13, 28);
    public static readonly Color BgCard = Color.FromArgb(14, 24, 46);
    public static readonly Color BgCardLight = Color.FromArgb(20, 34, 64);
    public static readonly Color BorderDim = Color.FromArgb(42, 68, 114);

    /// <summary>
    /// Each A/B accent pair gives a lighter and a deeper shade of one hue, which fit the two end
    /// colours of MakeLinearBrush; Magenta stands alone, and TextDark is a near-black blue.
    /// </summary>
    public static readonly Color GoldA = Color.FromArgb(255, 214, 10);
    public static readonly Color GoldB = Color.FromArgb(255, 148, 0);
    public static readonly Color CyanA = Color.FromArgb(0, 224, 255);
    public static readonly Color CyanB = Color.FromArgb(0, 118, 255);
    public static readonly Color GreenA = Color.FromArgb(16, 232, 152);
    public static readonly Color GreenB = Color.FromArgb(0, 158, 112);
    public static readonly Color RedA = Color.FromArgb(255, 62, 92);
    public static readonly Color RedB = Color.FromArgb(188, 22, 54);
    public static readonly Color Magenta = Color.FromArgb(255, 64, 200);
    public static readonly Color TextDark = Color.FromArgb(9, 15, 30);

    /// <summary>
    /// Width and height are raised to at least 1 because the LinearGradientBrush constructor throws
    /// for a zero-size rectangle, so a collapsed 0x20 area gets a 1x20 gradient instead of an
    /// exception. TileFlipXY mirrors the gradient outside the rectangle instead of repeating it
    /// with a hard seam.
    /// </summary>
    public static LinearGradientBrush MakeLinearBrush(Rectangle r, Color c1, Color c2, LinearGradientMode mode)
    {
        Rectangle safe = new Rectangle(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height));
        return new LinearGradientBrush(safe, c1, c2, mode) { WrapMode = WrapMode.TileFlipXY };
    }

    /// <summary>
    /// Float version with the same at-least-1 clamp on size and the same mirrored wrap mode as the
    /// Rectangle overload.
    /// </summary>
    public static LinearGradientBrush MakeLinearBrush(RectangleF r, Color c1, Color c2, LinearGradientMode mode)
    {
        RectangleF safe = new RectangleF(r.X, r.Y, Math.Max(1f, r.Width), Math.Max(1f, r.Height));
        return new LinearGradientBrush(safe, c1, c2, mode) { WrapMode = WrapMode.TileFlipXY };
    }

    /// <summary>
    /// Two equal points would give a zero-length gradient, which the brush constructor rejects with
    /// an exception, so p2 is moved one pixel to the right.
    /// </summary>
    public static LinearGradientBrush MakeLinearBrush(Point p1, Point p2, Color c1, Color c2)
    {
        if (p1 == p2) p2 = new Point(p1.X + 1, p1.Y);
        return new LinearGradientBrush(p1, p2, c1, c2) { WrapMode = WrapMode.TileFlipXY };
    }

    public static GraphicsPath SlantRect(Rectangle r, int skew)
    {
        // Rectangle and int convert implicitly to RectangleF and float, so both overloads share
        // one geometry.
        return SlantRectF(r, skew);
    }

    public static GraphicsPath SlantRectF(RectangleF r, float skew)
    {
        // Skew is clamped to the range 0 to Width/3 so the top and bottom edges keep a positive
        // length. A width of 60 with skew 30 gives s = 20, and a negative skew gives a plain
        // rectangle.
        float s = Math.Max(0f, Math.Min(skew, r.Width / 3f));
        GraphicsPath path = new GraphicsPath();
        // The top edge starts s in from the left and the bottom edge stops s short of the right,
        // so the shape leans to the right going up while both edges stay Width - s long.
        path.AddPolygon(new PointF[] {
            new PointF(r.X + s, r.Y),
            new PointF(r.Right, r.Y),
            new PointF(r.Right - s, r.Bottom),
            new PointF(r.X, r.Bottom)
        });
        return path;
    }

    public static GraphicsPath CutCornerRect(Rectangle r, int cut)
    {
        // Relies on the same implicit conversions as SlantRect.
        return CutCornerRectF(r, cut);
    }

    public static GraphicsPath CutCornerRectF(RectangleF r, float cut)
    {
        // The cut is clamped to 45% of the shorter side. A 100x20 rectangle with cut 12 gets c =
        // min(12, 9) = 9.
        float c = Math.Max(0f, Math.Min(cut, Math.Min(r.Width, r.Height) * 0.45f));
        GraphicsPath path = new GraphicsPath();
        // Only the top-left and bottom-right corners are cut; the other two stay square.
        path.AddPolygon(new PointF[] {
            new PointF(r.X + c, r.Y),
            new PointF(r.Right, r.Y),
            new PointF(r.Right, r.Bottom - c),
            new PointF(r.Right - c, r.Bottom),
            new PointF(r.X, r.Bottom),
            new PointF(r.X, r.Y + c)
        });
        return path;
    }

    public static Color Shift(Color c, int d)
    {
        // Adds d to each of R, G and B, clamps each to 0..255 and keeps alpha, so a negative d
        // darkens. For example, (250,100,5) shifted by +10 becomes (255,110,15).
        return Color.FromArgb(
            c.A,
            Math.Max(0, Math.Min(255, c.R + d)),
            Math.Max(0, Math.Min(255, c.G + d)),
            Math.Max(0, Math.Min(255, c.B + d)));
    }

    public static Color Blend(Color a, Color b, float t)
    {
        // Linear interpolation of all four channels, alpha included, with t clamped to 0..1.
        // Blend(GoldA, GoldB, 0.5f) gives G = 214 + (148 - 214) * 0.5 = 181 and B = 5, for
        // (255,181,5).
        float k = Math.Max(0f, Math.Min(1f, t));
        return Color.FromArgb(
            (int)Math.Round(a.A + (b.A - a.A) * k),
            (int)Math.Round(a.R + (b.R - a.R) * k),
            (int)Math.Round(a.G + (b.G - a.G) * k),
            (int)Math.Round(a.B + (b.B - a.B) * k));
    }

    /// <summary>
    /// Draws on a single line with no wrapping. HotkeyPrefix.None draws '&amp;' literally instead
    /// of as a mnemonic underline. When ellipsis is true, text that overflows is cut with "…";
    /// otherwise it is trimmed with no mark.
    /// </summary>
    public static void DrawCleanText(Graphics g, string text, Font font, RectangleF rect, Color color, StringAlignment hAlign, StringAlignment vAlign, bool ellipsis)
    {
        // Null or empty text, and areas 1 pixel or less on either side, draw nothing.
        if (string.IsNullOrEmpty(text) || rect.Width <= 1f || rect.Height <= 1f) return;
        // The hint is set on the caller's Graphics and stays set after this method returns.
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (SolidBrush brush = new SolidBrush(color))
        using (StringFormat fmt = new StringFormat())
        {
            fmt.Alignment = hAlign;
            fmt.LineAlignment = vAlign;
            fmt.HotkeyPrefix = HotkeyPrefix.None;
            fmt.FormatFlags = StringFormatFlags.NoWrap;
            fmt.Trimming = ellipsis ? StringTrimming.EllipsisCharacter : StringTrimming.None;
            g.DrawString(text, font, brush, rect, fmt);
        }
    }

    // Slanted light band: transparent at its edges, brightest along its centre line.
    public static void DrawFeatheredSheen(Graphics g, RectangleF r, float posNorm, float bandFrac, int maxAlpha)
    {
        // Areas smaller than 4 pixels on a side, and a non-positive maxAlpha, draw nothing.
        if (r.Width < 4f || r.Height < 4f || maxAlpha <= 0) return;

        // bandFrac is a fraction of the area width with a 36 px floor. The bottom edge is shifted
        // left by slant, which is 42% of the height with a 12 px floor.
        float baseW = Math.Max(36f, r.Width * bandFrac);
        float slant = Math.Max(12f, r.Height * 0.42f);
        // posNorm 0 centres the band on the left edge of r and 1 on the right; the polygon is not
        // clipped to r here.
        float C = r.X + r.Width * posNorm;
        float left = C - baseW * 0.5f;
        float right = C + baseW * 0.5f;

        float Hh = r.Height;
        // denom is the squared length of the slanted edge vector (-slant, H).
        float denom = Hh * Hh + slant * slant;
        if (denom < 1f) return;

        // Gradient runs across the band, perpendicular to its slanted edges
        PointF pStart = new PointF(left, r.Y);
        // The offset baseW*H/denom * (H, slant) is perpendicular to (-slant, H), and pEnd lands
        // exactly on the right slanted edge. The gradient's 0 and 1 lines therefore match the
        // band's two edges. With H=20, slant=12 and baseW=40, denom is 544 and the offset is about
        // (29.4, 17.6), a span of about 34.3 px.
        PointF pEnd = new PointF(left + baseW * (Hh * Hh) / denom, r.Y + baseW * (Hh * slant) / denom);

        // The two end colours given here are replaced by InterpolationColors below.
        using (LinearGradientBrush lb = new LinearGradientBrush(pStart, pEnd, Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)))
        {
            // Interpolation colors: transparent at edges, middle at full brightness
            ColorBlend cb = new ColorBlend(5);
            // The stops are symmetric, so the fade is the same on both sides of the bright centre.
            cb.Positions = new float[] {0f, 0.25f, 0.5f, 0.75f, 1f};
            // The side stops use about 45% of maxAlpha, truncated to an int; each alpha is capped
            // at 255.
            cb.Colors = new Color[] {
                Color.FromArgb(0, 255, 255, 255),
                Color.FromArgb(Math.Min(255, (int)(maxAlpha * 0.45f)), 255, 255, 255),
                Color.FromArgb(Math.Min(255, maxAlpha), 255, 255, 255),
                Color.FromArgb(Math.Min(255, (int)(maxAlpha * 0.45f)), 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255)
            };
            lb.InterpolationColors = cb;
            lb.WrapMode = WrapMode.TileFlipXY;
            // A parallelogram whose top runs from left to right at r.Y and whose bottom is shifted
            // left by slant.
            g.FillPolygon(lb, new PointF[] {
                new PointF(left, r.Y),
                new PointF(right, r.Y),
                new PointF(right - slant, r.Bottom),
                new PointF(left - slant, r.Bottom)
            });
        }
    }

    /// <summary>
    /// Every shape is laid out around the box centre and scaled by r, which is half the shorter box
    /// side. Some shapes reach past the box, such as the gear at 1.05r and the Restore and Copy
    /// squares. Enum values with no case draw nothing.
    /// </summary>
    public static void DrawVectorIcon(Graphics g, VrIconKind icon, RectangleF box, Color color)
    {
        if (icon == VrIconKind.None) return;
        float cx = box.X + box.Width * 0.5f;
        float cy = box.Y + box.Height * 0.5f;
        // The 7 px floor means boxes smaller than 7 px get icons larger than the box.
        float size = Math.Max(7f, Math.Min(box.Width, box.Height));
        float r = size * 0.5f;

        switch (icon)
        {
            case VrIconKind.Gear:
                // With size 20, r is 10, so the outer radius is 10.5, the inner radius 7.2 and the
                // hub radius 3.4.
                int teeth = 8;
                float outer = r * 1.05f;
                float inner = r * 0.72f;
                float hub = r * 0.34f;
                using (GraphicsPath gear = new GraphicsPath())
                {
                    PointF[] pts = new PointF[teeth * 4];
                    double step = Math.PI * 2.0 / teeth;
                    for (int i = 0; i < teeth; i++)
                    {
                        // Each tooth occupies one 45° step. It rises from the inner radius at a0
                        // to the outer radius at 22% of the step, stays out until 50%, and falls
                        // back at 72%. A straight chord along the inner radius then joins it to
                        // the next tooth.
                        double a0 = i * step;
                        double a1 = a0 + step * 0.22;
                        double a2 = a0 + step * 0.50;
                        double a3 = a0 + step * 0.72;
                        pts[i * 4] = new PointF(cx + (float)(Math.Cos(a0) * inner), cy + (float)(Math.Sin(a0) * inner));
                        pts[i * 4 + 1] = new PointF(cx + (float)(Math.Cos(a1) * outer), cy + (float)(Math.Sin(a1) * outer));
                        pts[i * 4 + 2] = new PointF(cx + (float)(Math.Cos(a2) * outer), cy + (float)(Math.Sin(a2) * outer));
                        pts[i * 4 + 3] = new PointF(cx + (float)(Math.Cos(a3) * inner), cy + (float)(Math.Sin(a3) * inner));
                    }
                    gear.AddPolygon(pts);
                    gear.AddEllipse(cx - hub, cy - hub, hub * 2f, hub * 2f);
                    // Alternate fill turns the hub ellipse, which lies inside the polygon, into a
                    // hole.
                    gear.FillMode = FillMode.Alternate;
                    using (SolidBrush b = new SolidBrush(color))
                        g.FillPath(b, gear);
                }
                break;
            case VrIconKind.Refresh:
                float radius = r * 0.78f;
                float thick = Math.Max(1.5f, size * 0.14f);
                using (Pen pen = new Pen(color, thick))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // GDI+ measures angles clockwise from +x. The arc starts at -45° (upper right)
                    // and sweeps 285° to 240°, leaving a 75° gap.
                    g.DrawArc(pen, cx - radius, cy - radius, radius * 2f, radius * 2f, -45, 285);
                }
                // The arrowhead sits on the arc's starting point at -45°.
                double tipAng = -Math.PI * 0.25;
                float tipX = cx + (float)(Math.Cos(tipAng) * radius);
                float tipY = cy + (float)(Math.Sin(tipAng) * radius);
                float head = Math.Max(2.6f, size * 0.25f);
                using (SolidBrush b = new SolidBrush(color))
                    g.FillPolygon(b, new PointF[] {
                        new PointF(tipX + head * 0.35f, tipY + head * 0.45f),
                        new PointF(tipX - head * 0.95f, tipY - head * 0.05f),
                        new PointF(tipX + head * 0.45f, tipY - head * 0.95f)
                    });
                break;
            case VrIconKind.Minimize:
                float firstLineLen = r * 0.78f;
                float firstLineThick = Math.Max(1.6f, size * 0.14f);
                using (Pen pen = new Pen(color, firstLineThick))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // A horizontal bar 1.56r long, set 0.15r below centre.
                    g.DrawLine(pen, cx - firstLineLen, cy + r * 0.15f, cx + firstLineLen, cy + r * 0.15f);
                }
                break;
            case VrIconKind.Maximize:
                // An outlined square with side 1.44r.
                float square = r * 0.72f;
                float squareThick = Math.Max(1.4f, size * 0.12f);
                using (Pen pen = new Pen(color, squareThick))
                    g.DrawRectangle(pen, cx - square, cy - square, square * 2f, square * 2f);
                break;
            case VrIconKind.Restore:
                // Two squares of side 1.15r are offset diagonally by 0.26r. The lower-left one is
                // drawn whole. The upper-right one is a polyline that starts on the front square's
                // top edge and ends on its right edge, so its hidden parts are skipped.
                float rest = r * 1.15f;
                float offset = r * 0.26f;
                float restThick = Math.Max(1.3f, size * 0.11f);
                using (Pen pen = new Pen(color, restThick))
                {
                    g.DrawRectangle(pen, cx - rest * 0.5f - offset * 0.5f, cy - rest * 0.5f + offset * 0.5f, rest, rest);
                    float fx = cx - rest * 0.5f + offset * 0.5f;
                    float fy = cy - rest * 0.5f - offset * 0.5f;
                    g.DrawLines(pen, new PointF[] {
                        new PointF(fx, fy + offset),
                        new PointF(fx, fy),
                        new PointF(fx + rest, fy),
                        new PointF(fx + rest, fy + rest),
                        new PointF(fx + rest - offset, fy + rest)
                    });
                }
                break;
            case VrIconKind.Close:
            case VrIconKind.Cross:
                // Close and Cross share the same two diagonals, each spanning ±0.68r.
                float cross = r * 0.68f;
                float ct = Math.Max(1.6f, size * 0.15f);
                using (Pen pen = new Pen(color, ct))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, cx - cross, cy - cross, cx + cross, cy + cross);
                    g.DrawLine(pen, cx + cross, cy - cross, cx - cross, cy + cross);
                }
                break;
            case VrIconKind.Check:
                float ct2 = Math.Max(1.8f, size * 0.17f);
                using (Pen pen = new Pen(color, ct2))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    // A three-point polyline: a short stroke down to the bottom point, then a long
                    // stroke up to the right.
                    g.DrawLines(pen, new PointF[] {
                        new PointF(cx - r * 0.72f, cy + r * 0.05f),
                        new PointF(cx - r * 0.18f, cy + r * 0.58f),
                        new PointF(cx + r * 0.75f, cy - r * 0.52f)
                    });
                }
                break;
            case VrIconKind.Back:
                // A filled triangle pointing left, with its tip at -0.62r and its base at +0.52r.
                using (SolidBrush b = new SolidBrush(color))
                    g.FillPolygon(b, new PointF[] {
                        new PointF(cx - r * 0.62f, cy),
                        new PointF(cx + r * 0.52f, cy - r * 0.68f),
                        new PointF(cx + r * 0.52f, cy + r * 0.68f)
                    });
                break;
            case VrIconKind.Play:
                // A filled triangle pointing right, with its tip at +0.70r and its base at -0.48r.
                using (SolidBrush b = new SolidBrush(color))
                    g.FillPolygon(b, new PointF[] {
                        new PointF(cx + r * 0.70f, cy),
                        new PointF(cx - r * 0.48f, cy - r * 0.68f),
                        new PointF(cx - r * 0.48f, cy + r * 0.68f)
                    });
                break;
            case VrIconKind.Bolt:
                // A six-point filled zigzag running from the top right to the bottom left.
                using (SolidBrush b = new SolidBrush(color))
                    g.FillPolygon(b, new PointF[] {
                        new PointF(cx + r * 0.18f, cy - r * 0.92f),
                        new PointF(cx - r * 0.60f, cy + r * 0.08f),
                        new PointF(cx - r * 0.04f, cy + r * 0.08f),
                        new PointF(cx - r * 0.24f, cy + r * 0.92f),
                        new PointF(cx + r * 0.62f, cy - r * 0.12f),
                        new PointF(cx + r * 0.06f, cy - r * 0.12f)
                    });
                break;
            case VrIconKind.Star:
                PointF[] star = new PointF[10];
                float starOuter = r * 0.92f;
                float starInner = r * 0.40f;
                for (int i = 0; i < 10; i++)
                {
                    // Ten vertices 36° apart, starting at -90°, which points straight up because y
                    // grows downward. Even indices use the outer radius and odd ones the inner,
                    // giving five points with one at the top.
                    double ang = -Math.PI * 0.5 + i * Math.PI * 0.2;
                    float rr = i % 2 == 0 ? starOuter : starInner;
                    star[i] = new PointF(cx + (float)(Math.Cos(ang) * rr), cy + (float)(Math.Sin(ang) * rr));
                }
                using (SolidBrush b = new SolidBrush(color))
                    g.FillPolygon(b, star);
                break;
            case VrIconKind.Edit:
                float w = Math.Max(1.4f, size * 0.13f);
                using (Pen pen = new Pen(color, w))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    // A closed outline of a diagonal bar that runs from a pointed tip at the lower
                    // left to a square end at the upper right.
                    g.DrawPolygon(pen, new PointF[] {
                        new PointF(cx - r * 0.72f, cy + r * 0.72f),
                        new PointF(cx - r * 0.56f, cy + r * 0.16f),
                        new PointF(cx + r * 0.34f, cy - r * 0.74f),
                        new PointF(cx + r * 0.74f, cy - r * 0.34f),
                        new PointF(cx - r * 0.16f, cy + r * 0.56f)
                    });
                }
                break;
            case VrIconKind.Plus:
                // Both arms are 1.36r long and cross at the centre.
                float plus = r * 0.68f;
                float pt = Math.Max(1.7f, size * 0.16f);
                using (Pen pen = new Pen(color, pt))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, cx - plus, cy, cx + plus, cy);
                    g.DrawLine(pen, cx, cy - plus, cx, cy + plus);
                }
                break;
            case VrIconKind.VoiceOn:
            case VrIconKind.VoiceOff:
                // Both variants share the filled body. (sx, sy) is its top-left corner and shw its
                // height, 1.1r.
                float sx = cx - r * 0.85f;
                float sy = cy - r * 0.55f;
                float shw = r * 1.1f;
                using (SolidBrush b = new SolidBrush(color))
                    g.FillPolygon(b, new PointF[] {
                        new PointF(sx, sy + shw * 0.28f),
                        new PointF(sx + r * 0.36f, sy + shw * 0.28f),
                        new PointF(sx + r * 0.80f, sy),
                        new PointF(sx + r * 0.80f, sy + shw),
                        new PointF(sx + r * 0.36f, sy + shw * 0.72f),
                        new PointF(sx, sy + shw * 0.72f)
                    });
                float waveThick = Math.Max(1.5f, size * 0.12f);
                if (icon == VrIconKind.VoiceOn)
                {
                    using (Pen pen = new Pen(color, waveThick))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        // Two arcs, each sweeping 104° centred on 0°, open toward the right of the
                        // body. The second arc is larger and further out.
                        g.DrawArc(pen, sx + r * 0.65f, cy - r * 0.32f, r * 0.52f, r * 0.64f, -52, 104);
                        g.DrawArc(pen, sx + r * 0.82f, cy - r * 0.54f, r * 0.82f, r * 1.08f, -52, 104);
                    }
                }
                else
                {
                    // The cross uses this fixed colour, so the color argument does not affect it.
                    using (Pen pen = new Pen(Color.FromArgb(220, 125, 145), waveThick))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        float xx = sx + r * 1.04f;
                        float xx2 = sx + r * 1.62f;
                        float yy = cy - r * 0.29f;
                        float yy2 = cy + r * 0.29f;
                        g.DrawLine(pen, xx, yy, xx2, yy2);
                        g.DrawLine(pen, xx2, yy, xx, yy2);
                    }
                }
                break;
            case VrIconKind.Notes:
                float noteW = Math.Max(1.3f, size * 0.11f);
                float noteR = r * 0.66f;
                float noteH = r * 0.80f;
                using (Pen pen = new Pen(color, noteW))
                {
                    pen.LineJoin = LineJoin.Bevel;
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // A 1.32r by 1.6r outline with three ruled lines inside; the last line is
                    // shorter.
                    g.DrawRectangle(pen, cx - noteR, cy - noteH, noteR * 2f, noteH * 2f);
                    g.DrawLine(pen, cx - noteR * 0.55f, cy - noteH * 0.36f, cx + noteR * 0.55f, cy - noteH * 0.36f);
                    g.DrawLine(pen, cx - noteR * 0.55f, cy + noteH * 0.04f, cx + noteR * 0.55f, cy + noteH * 0.04f);
                    g.DrawLine(pen, cx - noteR * 0.55f, cy + noteH * 0.44f, cx + noteR * 0.22f, cy + noteH * 0.44f);
                }
                break;
            case VrIconKind.Help:
                float helpThick = Math.Max(1.6f, size * 0.15f);
                using (Pen pen = new Pen(color, helpThick))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // The arc runs from 195° clockwise to 60° to form the hook. The stem starts
                    // just below centre, and the dot is filled 0.55r below centre.
                    g.DrawArc(pen, cx - r * 0.48f, cy - r * 0.82f, r * 0.96f, r * 0.86f, 195f, 225f);
                    g.DrawLine(pen, cx, cy + r * 0.02f, cx, cy + r * 0.28f);
                }
                float dot = Math.Max(2.2f, size * 0.19f);
                using (SolidBrush b = new SolidBrush(color))
                    g.FillEllipse(b, cx - dot * 0.5f, cy + r * 0.55f - dot * 0.5f, dot, dot);
                break;
            case VrIconKind.Music:
            case VrIconKind.MusicOff:
                float musicThick = Math.Max(1.5f, size * 0.13f);
                using (Pen pen = new Pen(color, musicThick))
                using (SolidBrush noteHead = new SolidBrush(color))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    // Two stems stand at nx and rx, with the right stem higher. A beam joins their
                    // tops, and an elliptical head is filled at each stem's foot, offset left of
                    // the stem.
                    float nx = cx - r * 0.38f;
                    float rx = cx + r * 0.52f;
                    float ty = cy - r * 0.55f;
                    float th = cy - r * 0.78f;
                    float lowY = cy + r * 0.52f;
                    float rowLow = cy + r * 0.34f;
                    g.DrawLine(pen, nx, lowY, nx, ty);
                    g.DrawLine(pen, rx, rowLow, rx, th);
                    g.DrawLine(pen, nx, ty, rx, th);
                    // The note head size has a 2.6 px floor.
                    float ry = Math.Max(2.6f, r * 0.30f);
                    g.FillEllipse(noteHead, nx - ry * 1.45f, lowY - ry * 0.7f, ry * 1.75f, ry * 1.35f);
                    g.FillEllipse(noteHead, rx - ry * 1.45f, rowLow - ry * 0.7f, ry * 1.75f, ry * 1.35f);
                }
                if (icon == VrIconKind.MusicOff)
                {
                    // The strike line uses a fixed colour, whatever color is passed in.
                    using (Pen strike = new Pen(Color.FromArgb(255, 110, 128), Math.Max(1.6f, size * 0.14f)))
                    {
                        strike.StartCap = LineCap.Round;
                        strike.EndCap = LineCap.Round;
                        g.DrawLine(strike, cx - r * 0.80f, cy - r * 0.72f, cx + r * 0.80f, cy + r * 0.72f);
                    }
                }
                break;
            case VrIconKind.Copy:
                float copyThick = Math.Max(1.3f, size * 0.12f);
                // Uses the same overlapping-square layout as Restore, with a side of 1.12r and a
                // 0.30r offset. It has bevel joins and no round caps.
                float copyR = r * 1.12f;
                float copyOffset = r * 0.30f;
                using (Pen pen = new Pen(color, copyThick))
                {
                    pen.LineJoin = LineJoin.Bevel;
                    g.DrawRectangle(pen, cx - copyR * 0.5f - copyOffset * 0.5f, cy - copyR * 0.5f + copyOffset * 0.5f, copyR, copyR);
                    float copyCornerX = cx - copyR * 0.5f + copyOffset * 0.5f;
                    float copyCornerY = cy - copyR * 0.5f - copyOffset * 0.5f;
                    g.DrawLines(pen, new PointF[] {
                        new PointF(copyCornerX, copyCornerY + copyOffset),
                        new PointF(copyCornerX, copyCornerY),
                        new PointF(copyCornerX + copyR, copyCornerY),
                        new PointF(copyCornerX + copyR, copyCornerY + copyR),
                        new PointF(copyCornerX + copyR - copyOffset, copyCornerY + copyR)
                    });
                }
                break;
            case VrIconKind.Import:
                float importThick = Math.Max(1.6f, size * 0.14f);
                using (Pen pen = new Pen(color, importThick))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    // The shaft ends at 0.25r, slightly above the chevron tip at 0.30r, so the
                    // round caps meet inside the tip. The U-shaped tray underneath opens upward.
                    g.DrawLine(pen, cx, cy - r * 0.78f, cx, cy + r * 0.25f);
                    g.DrawLines(pen, new PointF[] {
                        new PointF(cx - r * 0.44f, cy - r * 0.15f),
                        new PointF(cx, cy + r * 0.30f),
                        new PointF(cx + r * 0.44f, cy - r * 0.15f)
                    });
                    g.DrawLines(pen, new PointF[] {
                        new PointF(cx - r * 0.72f, cy + r * 0.30f),
                        new PointF(cx - r * 0.72f, cy + r * 0.72f),
                        new PointF(cx + r * 0.72f, cy + r * 0.72f),
                        new PointF(cx + r * 0.72f, cy + r * 0.30f)
                    });
                }
                break;
            case VrIconKind.Folder:
                float folderThick = Math.Max(1.3f, size * 0.12f);
                using (Pen pen = new Pen(color, folderThick))
                {
                    pen.LineJoin = LineJoin.Bevel;
                    // A closed six-point outline whose top-left section is raised by 0.24r to form
                    // a tab.
                    g.DrawPolygon(pen, new PointF[] {
                        new PointF(cx - r * 0.80f, cy - r * 0.56f),
                        new PointF(cx - r * 0.18f, cy - r * 0.56f),
                        new PointF(cx, cy - r * 0.32f),
                        new PointF(cx + r * 0.80f, cy - r * 0.32f),
                        new PointF(cx + r * 0.80f, cy + r * 0.62f),
                        new PointF(cx - r * 0.80f, cy + r * 0.62f)
                    });
                }
                break;
            case VrIconKind.Info:
                float infoThick = Math.Max(1.5f, size * 0.13f);
                // The circle outline, the dot and the stem each use their own pen or brush, and
                // the two pens have different widths.
                using (Pen pen = new Pen(color, infoThick))
                    g.DrawEllipse(pen, cx - r * 0.82f, cy - r * 0.82f, r * 1.64f, r * 1.64f);
                using (SolidBrush b = new SolidBrush(color))
                {
                    float infoDot = Math.Max(2.2f, size * 0.16f);
                    g.FillEllipse(b, cx - infoDot * 0.5f, cy - r * 0.42f - infoDot * 0.5f, infoDot, infoDot);
                }
                using (Pen pen = new Pen(color, Math.Max(1.6f, size * 0.14f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, cx, cy - r * 0.08f, cx, cy + r * 0.46f);
                }
                break;
            case VrIconKind.Warning:
                float warnThick = Math.Max(1.5f, size * 0.13f);
                using (Pen pen = new Pen(color, warnThick))
                {
                    pen.LineJoin = LineJoin.Round;
                    g.DrawPolygon(pen, new PointF[] {
                        new PointF(cx, cy - r * 0.84f),
                        new PointF(cx + r * 0.86f, cy + r * 0.72f),
                        new PointF(cx - r * 0.86f, cy + r * 0.72f)
                    });
                    // The caps are set after the triangle is drawn, so only the stem gets round
                    // ends. The triangle corners are rounded by the join setting.
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, cx, cy - r * 0.26f, cx, cy + r * 0.22f);
                }
                using (SolidBrush b = new SolidBrush(color))
                {
                    float warnDot = Math.Max(2.2f, size * 0.16f);
                    // The dot sits 0.48r below centre, under the stem, which ends at 0.22r.
                    g.FillEllipse(b, cx - warnDot * 0.5f, cy + r * 0.48f - warnDot * 0.5f, warnDot, warnDot);
                }
                break;
        }
    }
}
