using System.Drawing.Drawing2D;

namespace ObbeVan.Controls;

/* The paint contract for overlays that re-rasterize on every repaint. */
internal static class SharpPaint
{
    /// <summary>
    /// Call this at the start of every paint. The settings belong to that paint's Graphics only.
    /// </summary>
    public static void Prepare(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.TextContrast = 8;
    }

    /* A hairline in device pixels: 1 px, never a half-pixel left for the renderer to split across two antialiased rows. */
    public static float Stroke(Control control, float designPixels)
    {
        // For example, 1 design pixel at 120 DPI is 1.25 and rounds to 1. At 144 DPI it is 1.5 and
        // rounds to 2.
        var device = designPixels * control.DeviceDpi / 96f;
        return Math.Max(1f, (float)Math.Round(device));
    }

    public static float Snap(float value) => (float)Math.Round(value);
}
