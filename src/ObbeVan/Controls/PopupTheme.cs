using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ObbeVan.Controls;

/// <summary>
/// Popup drawing helpers: the orange/dark palette, antialiased outlines and text, and
/// the ring-shaped outer and inset shadows.
/// </summary>
internal static class PopupTheme
{
    public static readonly Color Page = Color.FromArgb(31, 31, 31);
    public static readonly Color Card = Color.FromArgb(42, 43, 46);
    public static readonly Color Button = Color.FromArgb(45, 46, 50);
    public static readonly Color ButtonHover = Color.FromArgb(51, 52, 57);
    public static readonly Color Line = Color.FromArgb(87, 88, 92);
    public static readonly Color Text = Color.FromArgb(236, 236, 236);
    public static readonly Color Muted = Color.FromArgb(166, 167, 171);
    public static readonly Color Email = Color.FromArgb(214, 214, 216);
    public static readonly Color Orange = Color.FromArgb(0xFF, 0x6D, 0x00);
    public static readonly Color OrangeHover = Color.FromArgb(0xFF, 0x7D, 0x1F);
    public static readonly Color OrangeSoft = Color.FromArgb(41, 0xFF, 0x6D, 0x00);
    public static readonly Color SessionActive = Color.FromArgb(34, 197, 94);
    public static readonly Color SessionPaused = Color.FromArgb(250, 204, 21);
    public static readonly Color SessionStopped = Color.FromArgb(239, 68, 68);
    public static readonly Color Danger = Color.FromArgb(255, 107, 91);
    public static readonly Color Avatar = Color.FromArgb(217, 217, 217);
    public static readonly Color Input = Color.FromArgb(35, 36, 39);
    public static readonly Color Placeholder = Color.FromArgb(0x77, 0x78, 0x7C);
    public static readonly Color Menu = Color.FromArgb(50, 51, 55);
    public static readonly Color MenuHover = Color.FromArgb(60, 61, 66);

    /// <summary>
    /// Room for the shadow around the face: 6 px to either side, 3 px above, 9 px under.
    /// </summary>
    public static readonly Padding ShadowMargin = new(6, 3, 6, 9);

    /// <summary>The palette colour at a reduced alpha (popup fades only).</summary>
    public static Color WithAlpha(Color color, float opacity) =>
        Color.FromArgb((int)Math.Round(Math.Clamp(opacity, 0, 1) * color.A), color);

    /// <summary>
    /// Linear blend from <paramref name="from"/> to <paramref name="to"/> over every
    /// channel, including alpha. <paramref name="amount"/> is clamped to 0..1.
    /// </summary>
    public static Color Blend(Color from, Color to, float amount)
    {
        // Blending black to white at 0.25 gives 64 in each colour channel.
        amount = Math.Clamp(amount, 0, 1);
        float keep = 1 - amount;
        return Color.FromArgb(
            (int)Math.Round(from.A * keep + to.A * amount),
            (int)Math.Round(from.R * keep + to.R * amount),
            (int)Math.Round(from.G * keep + to.G * amount),
            (int)Math.Round(from.B * keep + to.B * amount));
    }

    // Path construction is delegated to PaintPaths.
    public static GraphicsPath Rounded(RectangleF bounds, float radius) => PaintPaths.RoundedRectangle(bounds, radius);

    /// <summary>
    /// Soft drop shadow around `face`, extending up to ±<paramref name="blur"/> and shifted
    /// down by <paramref name="offsetY"/>. Concentric rounded rings are each painted at an
    /// alpha chosen so that their stack adds up to <paramref name="opacity"/>.
    /// </summary>
    public static void DrawShadow(Graphics g, RectangleF face, float radius, float offsetY, float blur, float opacity)
    {
        // Near-zero opacity draws nothing.
        if (opacity <= 0.005f) return;
        // The ring count grows with blur and is at least 3; blur 4 gives 6 rings.
        int rings = Math.Max(3, (int)Math.Ceiling(blur * 1.5));
        // This is the per-ring alpha at which the stacked rings add up to opacity where all of
        // them overlap: 1 - (1 - a)^rings = opacity. For opacity 0.3 and 6 rings, a ≈ 0.058, which
        // gives alpha 15. The floor of 1 keeps tiny opacities visible.
        float alpha = 1f - MathF.Pow(1f - Math.Clamp(opacity, 0f, 1f), 1f / rings);
        int ringAlpha = Math.Max(1, (int)Math.Round(alpha * 255));
        using var brush = new SolidBrush(Color.FromArgb(ringAlpha, Color.Black));
        for (int i = 0; i < rings; i++)
        {
            // Outermost first so inner rings overdraw them.
            float inflate = blur * (1f - 2f * (i + 1) / (rings + 1));
            var r = face;
            r.Offset(0, offsetY);
            r.Inflate(inflate, inflate);
            // A ring shrunk to nothing is skipped, and the radius is clamped so it cannot go
            // negative.
            if (r.Width <= 0 || r.Height <= 0) continue;
            using var path = Rounded(r, Math.Max(0, radius + inflate));
            g.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Inset shadow. It uses the same ring scheme as DrawShadow, inverted: each ring fills
    /// the area outside its rounded shape and is clipped to the inside of `face`.
    /// </summary>
    public static void DrawInsetShadow(Graphics g, RectangleF face, float radius, float offsetY, float blur, float opacity)
    {
        if (opacity <= 0.005f) return;
        using (var clip = Rounded(face, radius))
        {
            // The state is saved here and restored below, so the caller's clip comes back
            // afterwards.
            var state = g.Save();
            g.SetClip(clip, CombineMode.Intersect);
            int rings = Math.Max(3, (int)Math.Ceiling(blur * 1.5));
            float alpha = 1f - MathF.Pow(1f - Math.Clamp(opacity, 0f, 1f), 1f / rings);
            int ringAlpha = Math.Max(1, (int)Math.Round(alpha * 255));
            using var brush = new SolidBrush(Color.FromArgb(ringAlpha, Color.Black));
            // Each ring fills this rectangle minus its own shape, and only the part inside face
            // survives the clip.
            var clipBounds = RectangleF.Inflate(face, blur * 3, blur * 3);
            for (int i = 0; i < rings; i++)
            {
                // Smaller rings leave more of face outside their shape. The edge is therefore
                // darkened by the most rings and the centre by the fewest.
                float inflate = blur * (1f - 2f * (i + 1) / (rings + 1));
                var r = face;
                r.Offset(0, offsetY);
                r.Inflate(inflate, inflate);
                using var region = new Region(clipBounds);
                // When a ring collapses, nothing is excluded and the ring darkens the whole face.
                if (r.Width > 0 && r.Height > 0)
                {
                    using var path = Rounded(r, Math.Max(0, radius + inflate));
                    region.Exclude(path);
                }
                g.FillRegion(brush, region);
            }
            g.Restore(state);
        }
    }

    /// <summary>
    /// Draws grid-fitted antialiased text on a single line, with typographic spacing and
    /// optional character ellipsis. The previous rendering hint is restored afterwards.
    /// </summary>
    public static void DrawText(Graphics g, string text, Font font, Color color, RectangleF bounds,
        StringAlignment horizontal = StringAlignment.Near,
        StringAlignment vertical = StringAlignment.Center,
        bool ellipsis = true)
    {
        if (string.IsNullOrEmpty(text) || color.A == 0) return;
        var old = g.TextRenderingHint;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = horizontal,
            LineAlignment = vertical,
            Trimming = ellipsis ? StringTrimming.EllipsisCharacter : StringTrimming.None
        };
        // Assignment replaces the flags copied from GenericTypographic instead of adding to them.
        // NoWrap keeps the text on one line.
        format.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, bounds, format);
        g.TextRenderingHint = old;
    }

    /// <summary>
    /// Measures single-line text with typographic spacing, including trailing spaces.
    /// </summary>
    public static SizeF MeasureText(Graphics g, string text, Font font)
    {
        using var format = new StringFormat(StringFormat.GenericTypographic);
        format.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
        // Measuring from a point rather than a layout rectangle sets no width limit, so nothing
        // wraps or is trimmed.
        return g.MeasureString(text, font, PointF.Empty, format);
    }

    /// <summary>
    /// Cross glyph centred in `box`: two round-capped diagonals.
    /// </summary>
    public static void DrawCross(Graphics g, RectangleF box, float size, float stroke, Color color)
    {
        // size is the width and height of the cross, and the round caps extend each end by half
        // the stroke.
        float cx = box.Left + box.Width / 2f, cy = box.Top + box.Height / 2f;
        float h = size / 2f;
        using var pen = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, cx - h, cy - h, cx + h, cy + h);
        g.DrawLine(pen, cx - h, cy + h, cx + h, cy - h);
    }
}
