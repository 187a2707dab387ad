namespace ObbeVan.Controls;

/// <summary>
/// The popup's button: a rounded face in the accent orange (primary) or the raised grey of the
/// header's faces, with their drop shadow, the text centred and an optional glyph before it.
/// Like <see cref="PopupHeader"/>, the control is the face grown by <see cref="PopupTheme.ShadowMargin"/>
/// so the shadow is not clipped; callers place the face with <see cref="SetFaceBounds"/>.
/// </summary>
internal sealed class RaisedButton : Control
{
    private const int GlyphSize = 18;
    private const int GlyphGap = 10;

    private readonly bool _primary;
    private readonly Tween _hover = new(0f, 150d);

    public RaisedButton(string text, bool primary) : base(text)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = PopupTheme.Card;
        Cursor = Cursors.Hand;
        TabStop = false;
        _primary = primary;
        _hover.Changed += (_, _) => Invalidate();
    }

    /// <summary>Draws a mark before the text, in the box it is given, at the given opacity.</summary>
    public Action<Graphics, RectangleF, float>? Glyph { get; set; }

    public void SetFaceBounds(Rectangle face)
    {
        var m = PopupTheme.ShadowMargin;
        int left = this.LogicalToDeviceUnits(m.Left), top = this.LogicalToDeviceUnits(m.Top);
        Bounds = new Rectangle(face.Left - left, face.Top - top,
            face.Width + left + this.LogicalToDeviceUnits(m.Right), face.Height + top + this.LogicalToDeviceUnits(m.Bottom));
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover.To(1f);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover.To(0f);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _hover.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(BackColor);

        var m = PopupTheme.ShadowMargin;
        var face = new RectangleF(this.LogicalToDeviceUnits(m.Left), this.LogicalToDeviceUnits(m.Top),
            Math.Max(1, Width - this.LogicalToDeviceUnits(m.Horizontal)), Math.Max(1, Height - this.LogicalToDeviceUnits(m.Vertical)));
        // A disabled button keeps its shape and fades, so the row of buttons does not jump.
        var opacity = Enabled ? 1f : 0.45f;
        var scale = this.DeviceDpi / 96f;
        var radius = face.Height / 2f;
        // The same two shadows as the header's faces: a wide soft one, then a tight darker one.
        PopupTheme.DrawShadow(g, face, radius, 3f * scale, 6f * scale, 0.45f * opacity);
        PopupTheme.DrawShadow(g, face, radius, 1f * scale, 2f * scale, 0.35f * opacity);
        var hover = Enabled ? _hover.Value : 0f;
        var fill = _primary
            ? PopupTheme.Blend(PopupTheme.Orange, PopupTheme.OrangeHover, hover)
            : PopupTheme.Blend(PopupTheme.Button, PopupTheme.ButtonHover, hover);
        using (var path = PopupTheme.Rounded(face, radius))
        using (var brush = new SolidBrush(PopupTheme.Blend(PopupTheme.Card, fill, opacity)))
        {
            g.FillPath(brush, path);
        }

        using var font = AppFonts.CreateMedium(this.LogicalToDeviceUnits(13));
        var textWidth = PopupTheme.MeasureText(g, Text, font).Width;
        float glyph = Glyph is null ? 0 : this.LogicalToDeviceUnits(GlyphSize);
        float gap = Glyph is null ? 0 : this.LogicalToDeviceUnits(GlyphGap);
        // The glyph and the text are centred together; a text too wide for the face is cut off.
        var left = face.Left + Math.Max(0, (face.Width - glyph - gap - textWidth) / 2f);
        Glyph?.Invoke(g, new RectangleF(left, face.Top + (face.Height - glyph) / 2f, glyph, glyph), opacity);
        var color = _primary ? Color.White : PopupTheme.Text;
        PopupTheme.DrawText(g, Text, font, PopupTheme.Blend(PopupTheme.Card, color, opacity),
            new RectangleF(left + glyph + gap, face.Top, face.Right - left - glyph - gap, face.Height));
    }
}
