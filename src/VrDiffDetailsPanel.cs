/*
 * Paints a panel describing a difficulty setting. Difficulty and IsChronoStones select an accent
 * colour pair, a title, a badge and a four-row label/description table. OnPaint lays all of this
 * out from a scale factor derived from the panel size. Drawing order is background gradient, clip
 * to the path, top glow, left accent bar, badge then title, separator, the four rule rows, clip
 * reset, and finally the accent border. Both properties are plain auto-properties, so the caller
 * must invalidate the panel after changing them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class VrDiffDetailsPanel : Panel
{
    /// <summary>
    /// Only 1 and 2 select their own text and colours. Any other value, including negatives, falls
    /// through to the normal texts and the cyan accent.
    /// </summary>
    public int Difficulty { get; set; }
    /// <summary>
    /// Selects the second set of texts. Titles and badges are the same in both sets; only some rule
    /// descriptions differ.
    /// </summary>
    public bool IsChronoStones { get; set; }

    public VrDiffDetailsPanel()
    {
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
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // The scale is relative to a 482×122 layout, taking the smaller ratio so content fits both
        // dimensions, with a floor of 0.72. 964×183 gives min(2, 1.5) = 1.5. 241×122 gives 0.5,
        // which is raised to 0.72.
        float s = Math.Max(0.72f, Math.Min(Width / 482f, Height / 122f));

        Color accent = Difficulty == 2
            ? VrStyle.RedA
            : (Difficulty == 1 ? VrStyle.GoldA : VrStyle.CyanA);
        Color accentDeep = Difficulty == 2
            ? VrStyle.RedB
            : (Difficulty == 1 ? VrStyle.GoldB : VrStyle.CyanB);

        string title;
        string badge;
        // Column 0 holds the label and column 1 the description. The row loop below reads exactly
        // rows 0 to 3, so every branch must supply at least four rows.
        string[,] flowRules;

        if (IsChronoStones)
        {
            if (Difficulty == 1)
            {
                title = "MODE DIFFICILE — DÉFI RELEVÉ";
                badge = "NIV. +5 • IA+";
                flowRules = new string[,] {
                    { "Adversaires :", "S'adaptent à ton équipe avec +5 niveaux d'avance" },
                    { "Puissance :", "Adversaires renforcés en stats, PE, PT et PTactiques" },
                    { "Comportement :", "IA plus maline : utilise plus de Techniques & Esprits" },
                    { "Coop & Save :", "Ta save reste intacte • Difficulté partagée en coop" }
                };
            }
            else if (Difficulty == 2)
            {
                title = "MODE HARDCORE — DÉFI EXTRÊME";
                badge = "NIV. +10 • IA MAX";
                flowRules = new string[,] {
                    { "Adversaires :", "S'adaptent à ton équipe avec +10 niveaux d'avance" },
                    { "Puissance :", "Énorme boost de stats, PE, PT et PTactiques" },
                    { "Comportement :", "IA au maximum : enchaîne Techniques, Esprits & Mixi-Max" },
                    { "Coop & Save :", "Ta save reste intacte • Difficulté partagée en coop" }
                };
            }
            else
            {
                title = "MODE NORMAL — JEU D'ORIGINE";
                badge = "ORIGINAL";
                flowRules = new string[,] {
                    { "Adversaires :", "Niveaux d'origine du jeu, sans aucun changement" },
                    { "Puissance :", "Stats, PE, PT et PTactiques identiques au jeu de base" },
                    { "Comportement :", "L'IA joue normalement, comme sur Nintendo 3DS" },
                    { "Coop & Save :", "En coop, la difficulté de l'hôte s'applique aux 2 joueurs" }
                };
            }
        }
        else if (Difficulty == 1)
        {
            title = "MODE DIFFICILE — DÉFI RELEVÉ";
            badge = "NIV. +5 • IA+";
            flowRules = new string[,] {
                { "Adversaires :", "S'adaptent à ton équipe avec +5 niveaux d'avance" },
                { "Puissance :", "Stats, PE et PT des ennemis augmentés avec leur niveau" },
                { "Comportement :", "IA plus agressive : utilise plus de Super-Techniques" },
                { "Coop & Save :", "Ta save reste intacte • Difficulté partagée en coop" }
            };
        }
        else if (Difficulty == 2)
        {
            title = "MODE HARDCORE — DÉFI EXTRÊME";
            badge = "NIV. +10 • IA MAX";
            flowRules = new string[,] {
                { "Adversaires :", "S'adaptent à ton équipe avec +10 niveaux d'avance" },
                { "Puissance :", "Stats, PE et PT massivement boostés sur chaque match" },
                { "Comportement :", "IA au niveau maximum sur toutes les équipes du jeu" },
                { "Coop & Save :", "Ta save reste intacte • Difficulté partagée en coop" }
            };
        }
        else
        {
            title = "MODE NORMAL — JEU D'ORIGINE";
            badge = "ORIGINAL";
            flowRules = new string[,] {
                { "Adversaires :", "Niveaux d'origine du jeu, sans aucun changement" },
                { "Puissance :", "Stats, PE et PT identiques au jeu de base" },
                { "Comportement :", "L'IA joue normalement, comme sur Nintendo 3DS" },
                { "Coop & Save :", "En coop, la difficulté de l'hôte s'applique aux 2 joueurs" }
            };
        }

        // Same 1 px inset and minimum of 4 as the other controls, so the 1.2 px border stays
        // inside the client area.
        RectangleF panelR = new RectangleF(1f, 1f, Math.Max(4f, Width - 3f), Math.Max(4f, Height - 3f));
        // At s = 1 the cut is 10; it never drops below 6.
        float cut = Math.Max(6f, 10f * s);

        using (GraphicsPath path = VrStyle.CutCornerRectF(panelR, cut))
        using (LinearGradientBrush fillBrush = VrStyle.MakeLinearBrush(
            panelR,
            Color.FromArgb(252, 10, 18, 36),
            Color.FromArgb(252, 7, 13, 27),
            LinearGradientMode.Vertical))
        {
            g.FillPath(fillBrush, path);
            // Clipping to the path keeps the glow, accent bar and text rows from spilling outside
            // the panel shape.
            g.SetClip(path);

            // Lueur en haut, dégradé depuis la gauche (couleur de la difficulté)
            float glowH = Math.Max(10f, 34f * s);
            // The glow fades from alpha 34 at the left to 0 at the right across a strip 34·s tall,
            // at least 10.
            using (LinearGradientBrush glow = VrStyle.MakeLinearBrush(
                new RectangleF(panelR.X, panelR.Y, panelR.Width, glowH),
                Color.FromArgb(34, accent), Color.FromArgb(0, accent), LinearGradientMode.Horizontal))
                g.FillRectangle(glow, panelR.X, panelR.Y, panelR.Width, glowH);

            // Barre d'accent verticale
            float barW = Math.Max(3f, 3.5f * s);
            // The bar starts cut + 1.5 below the top and ends 1.5 above the bottom, with a minimum
            // height of 8.
            float barTop = panelR.Y + cut + 1.5f;
            float barH = Math.Max(8f, panelR.Bottom - barTop - 1.5f);
            RectangleF barRect = new RectangleF(panelR.X + 0.8f, barTop, barW, barH);
            using (LinearGradientBrush bar = VrStyle.MakeLinearBrush(barRect, accent, accentDeep, LinearGradientMode.Vertical))
                g.FillRectangle(bar, barRect);

            // === Ligne titre + badge ===
            float titleRowH = Math.Max(18f, 26f * s);
            float leftPad = Math.Max(11f, 13f * s);
            float rightPad = Math.Max(8f, 10f * s);

            using (Font titleFont = new Font("Segoe UI", Math.Max(7.2f, 8.3f * s), FontStyle.Bold | FontStyle.Italic))
            using (Font badgeFont = new Font("Segoe UI", Math.Max(6.8f, 7.5f * s), FontStyle.Bold))
            {
                float badgeTextW;
                // GenericTypographic with no hotkey prefix measures the badge text without the
                // default padding and without treating '&' specially. Layout width is capped at
                // 400.
                using (StringFormat bmF = new StringFormat(StringFormat.GenericTypographic) { HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None })
                    badgeTextW = g.MeasureString(badge, badgeFont, 400, bmF).Width;
                // The badge box is the text width plus 16·s of padding (at least 12),
                // right-aligned against rightPad. It is centred vertically in the title row and
                // then nudged 1.5 px down.
                float badgeBoxW = badgeTextW + Math.Max(12f, 16f * s);
                float badgeBoxH = Math.Max(15f, 18f * s);
                RectangleF badgeRect = new RectangleF(
                    panelR.Right - rightPad - badgeBoxW,
                    panelR.Y + (titleRowH - badgeBoxH) * 0.5f + 1.5f,
                    badgeBoxW, badgeBoxH);
                using (GraphicsPath badgePath = VrStyle.SlantRectF(badgeRect, Math.Max(3f, 4.5f * s)))
                using (SolidBrush badgeFill = new SolidBrush(Color.FromArgb(42, accent)))
                using (Pen badgeBorder = new Pen(Color.FromArgb(165, accent), 1f) { LineJoin = LineJoin.Bevel })
                {
                    g.FillPath(badgeFill, badgePath);
                    g.DrawPath(badgeBorder, badgePath);
                }
                VrStyle.DrawCleanText(g, badge, badgeFont, badgeRect, accent,
                    StringAlignment.Center, StringAlignment.Center, false);

                // The title width stops 6 px before the badge's measured left edge, with a floor
                // of 10. A wider badge therefore leaves less room for the title, which is why the
                // badge is measured first.
                RectangleF titleRect = new RectangleF(
                    panelR.X + leftPad, panelR.Y + 2f,
                    Math.Max(10f, badgeRect.X - (panelR.X + leftPad) - 6f), titleRowH);
                VrStyle.DrawCleanText(g, title, titleFont, titleRect, accent,
                    StringAlignment.Near, StringAlignment.Center, true);
            }

            // Séparateur discret
            float sepY = panelR.Y + titleRowH + 2.5f;
            using (Pen sep = new Pen(Color.FromArgb(65, accent), 1f))
                g.DrawLine(sep, panelR.X + leftPad, sepY, panelR.Right - rightPad, sepY);

            // === 4 lignes de règles ===
            float rowsTop = sepY + Math.Max(3f, 4f * s);
            // The remaining height is split into four rows, each at least 15 tall. At s = 1 and
            // Height 122, the panel bottom is 120, sepY is 29.5 and rowsTop is 33.5, so rowH =
            // (120 - 33.5 - 4) / 4 = 20.625. On short panels the floor can push rows past the
            // bottom, where the clip cuts them.
            float rowH = Math.Max(15f, (panelR.Bottom - rowsTop - Math.Max(3f, 4f * s)) / 4f);

            using (Font labelFont = new Font("Segoe UI", Math.Max(6.9f, 7.8f * s), FontStyle.Bold))
            using (Font descFont = new Font("Segoe UI", Math.Max(6.9f, 7.8f * s), FontStyle.Regular))
            using (SolidBrush accentBrush = new SolidBrush(accent))
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)
            {
                HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None,
                FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap
            })
            {
                for (int i = 0; i < 4; i++)
                {
                    float rowY = rowsTop + i * rowH;

                    // Petit carré accent avant le label
                    float dotSize = Math.Max(3.2f, 4f * s);
                    float dotY = rowY + (rowH - dotSize) * 0.5f;
                    g.FillRectangle(accentBrush, panelR.X + leftPad, dotY, dotSize, dotSize);

                    float labelX = panelR.X + leftPad + dotSize + Math.Max(5f, 6f * s);
                    string lbl = flowRules[i, 0];
                    string desc = flowRules[i, 1];

                    // Mesure précise pour placer la description juste derrière
                    SizeF labelSz = g.MeasureString(lbl, labelFont, 300, sf);

                    // The extra 8 px gives the label room beyond its typographic measurement when
                    // drawn.
                    RectangleF lblRect = new RectangleF(labelX, rowY, labelSz.Width + 8, rowH);
                    VrStyle.DrawCleanText(g, lbl, labelFont, lblRect,
                        Color.FromArgb(236, 245, 255),
                        StringAlignment.Near, StringAlignment.Center, false);

                    // The description begins 4·s (at least 3) after the label and runs to the
                    // right padding, with a minimum width of 10.
                    float descX = labelX + labelSz.Width + Math.Max(3f, 4f * s);
                    RectangleF descRect = new RectangleF(
                        descX, rowY,
                        Math.Max(10f, panelR.Right - rightPad - descX), rowH);
                    VrStyle.DrawCleanText(g, desc, descFont, descRect,
                        Color.FromArgb(182, 209, 240),
                        StringAlignment.Near, StringAlignment.Center, true);
                }
            }

            // The clip is removed before the border so the whole stroke is visible.
            g.ResetClip();

            // Bordure finale (accent de la difficulté choisie)
            using (Pen border = new Pen(Color.FromArgb(150, accent), 1.2f))
            {
                border.LineJoin = LineJoin.Bevel;
                g.DrawPath(border, path);
            }
        }
    }
}
