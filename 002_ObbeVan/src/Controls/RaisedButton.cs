namespace ObbeVan.Controls;

internal sealed class RaisedButton(string text, bool primary) : Control
{
    public Action<Graphics, RectangleF, float>? Glyph { get; set; }

    public void SetFaceBounds(Rectangle face) => throw new NotImplementedException("The start, and the tray popup that joins the popup controls");
}
