using System.Drawing;
using System.Drawing.Drawing2D;

namespace ObbeVan.Controls;

/// <summary>
/// Outline primitives for the control renderer.
/// </summary>
internal static class PaintPaths
{
    /// <summary>A minimal rounded-rectangle path, radius clamped to half the smaller side.</summary>
    public static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
        GraphicsPath path = new();
        // The diameter never exceeds the shorter side: radius 8 on a 10 by 30 box gives 10, so the
        // short ends become full semicircles.
        float diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
        // Half a pixel or less, including a zero radius or empty bounds, draws a plain rectangle.
        if (diameter <= 0.5f)
        {
            path.AddRectangle(bounds);
            return path;
        }
        RectangleF arc = new(bounds.Location, new SizeF(diameter, diameter));
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
