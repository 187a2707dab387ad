using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ObbeVan.Controls;

// Multicolour "G" mark built from four arcs and a crossbar, scaled to its box.
// Colours are the Google brand hexes.
internal static class GoogleMark
{
    private static readonly Color Blue = Color.FromArgb(0x42, 0x85, 0xF4);
    private static readonly Color Green = Color.FromArgb(0x34, 0xA8, 0x53);
    private static readonly Color Yellow = Color.FromArgb(0xFB, 0xBC, 0x05);
    private static readonly Color Red = Color.FromArgb(0xEA, 0x43, 0x35);

    public static void Draw(Graphics g, RectangleF box, float opacity = 1f)
    {
        // Units are a 24-unit box scaled by the shorter side: a 48 × 48 box gives s = 2 and a ring
        // radius of 17.62.
        var s = Math.Min(box.Width, box.Height) / 24f;
        var cx = box.Left + box.Width / 2f;
        var cy = box.Top + box.Height / 2f;
        // Ring: radius 8.81 centred on the viewbox middle, stroke 4.38.
        // The open gap near 315-360 degrees is where the crossbar's filled rectangle reaches.
        const float r = 8.81f;
        var ring = new RectangleF(cx - r * s, cy - r * s, r * 2 * s, r * 2 * s);

        // Save and Restore hand the caller back its own smoothing mode.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Angles run clockwise from the +x axis. Neighbouring ranges overlap by about 0.6°, and
        // the segment drawn later covers the seam.
        Arc(g, Yellow, ring, 153.3f, 207.3f, 4.38f * s, opacity);
        Arc(g, Green, ring, 48.9f, 153.9f, 4.38f * s, opacity);
        Arc(g, Red, ring, 206.7f, 312.2f, 4.38f * s, opacity);
        Arc(g, Blue, ring, 0f, 49.5f, 4.38f * s, opacity);
        using (var bar = new SolidBrush(PopupTheme.WithAlpha(Blue, opacity)))
            g.FillRectangle(bar, cx, cy - 2.0f * s, 10.56f * s, 4.26f * s);
        g.Restore(state);
    }

    private static void Arc(Graphics g, Color color, RectangleF ring,
        float from, float to, float width, float opacity)
    {
        // Flat caps so neighbouring segments meet cleanly.
        using var pen = new Pen(PopupTheme.WithAlpha(color, opacity), width)
            { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        g.DrawArc(pen, ring, from, to - from);
    }
}
