namespace ObbeVan.Controls;

/// <summary>
/// The rows of a list sheet: one line an item, ruled below, with a remove cross at the right when
/// the items are removable, and a muted note while there are none. A hovered row shows its tip.
/// The sheet scrolls it with <see cref="ScrollBy"/>, forwarding the wheel.
/// </summary>
internal sealed class SheetList : Control
{
    private const int RowHeight = 40;
    private const int MarkSize = 28;

    private readonly ToolTip _tip = new();
    private IReadOnlyList<SheetListItem> _items = [];
    private string _emptyText = string.Empty;
    private bool _removable;
    private int _offset;
    private int _hot = -1;

    public SheetList()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = PopupTheme.Card;
        TabStop = false;
    }

    /// <summary>Raised with the item's key when its remove cross is clicked.</summary>
    public event EventHandler<string>? RemoveRequested;

    public void SetItems(IReadOnlyList<SheetListItem> items, string emptyText, bool removable)
    {
        _items = items;
        _emptyText = emptyText;
        _removable = removable;
        _hot = -1;
        // Keeps the scroll position, pulled back when the list got shorter.
        ScrollBy(0);
    }

    /// <summary>Scrolls by a wheel delta: a notch (120) moves one row, up for a positive delta.</summary>
    public void ScrollBy(int delta)
    {
        var row = this.LogicalToDeviceUnits(RowHeight);
        _offset = Math.Clamp(_offset - delta * row / 120, 0, Math.Max(0, _items.Count * row - Height));
        Invalidate();
    }

    private int RowAt(Point point)
    {
        var index = (point.Y + _offset) / this.LogicalToDeviceUnits(RowHeight);
        return point.Y >= 0 && index < _items.Count ? index : -1;
    }

    private Rectangle MarkBounds(int index)
    {
        int row = this.LogicalToDeviceUnits(RowHeight), size = this.LogicalToDeviceUnits(MarkSize);
        return new Rectangle(Width - size, index * row - _offset + (row - size) / 2, size, size);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = RowAt(e.Location);
        if (index != _hot)
        {
            _hot = index;
            if (index >= 0 && _items[index].Tip is { } tip) _tip.Show(tip, this, e.X, e.Y + this.LogicalToDeviceUnits(20));
            else _tip.Hide(this);
            Invalidate();
        }
        Cursor = _removable && index >= 0 && MarkBounds(index).Contains(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = -1;
        _tip.Hide(this);
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var index = RowAt(e.Location);
        if (e.Button == MouseButtons.Left && _removable && index >= 0 && MarkBounds(index).Contains(e.Location))
        {
            RemoveRequested?.Invoke(this, _items[index].Key);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // The wheel usually reaches the sheet, which forwards it; where it comes here itself (Mono
        // sends it to the list once clicked), it scrolls here and is not passed up as well.
        ScrollBy(e.Delta);
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(BackColor);
        using var font = AppFonts.Create(this.LogicalToDeviceUnits(13));
        if (_items.Count == 0)
        {
            PopupTheme.DrawText(g, _emptyText, font, PopupTheme.Muted, ClientRectangle, StringAlignment.Center, StringAlignment.Center);
            return;
        }

        var row = this.LogicalToDeviceUnits(RowHeight);
        var rule = Math.Max(1, this.LogicalToDeviceUnits(1));
        var textWidth = Width - (_removable ? this.LogicalToDeviceUnits(MarkSize + 8) : 0);
        using var line = new SolidBrush(PopupTheme.Line);
        // Only the rows in view are drawn.
        for (var i = _offset / row; i < _items.Count && i * row - _offset < Height; i++)
        {
            var top = i * row - _offset;
            PopupTheme.DrawText(g, _items[i].Display, font, PopupTheme.Text, new RectangleF(0, top, textWidth, row));
            // The cross of the hovered row lights up.
            if (_removable)
            {
                PopupTheme.DrawCross(g, MarkBounds(i), this.LogicalToDeviceUnits(9), Math.Max(1.2f, 1.6f * this.DeviceDpi / 96f),
                    i == _hot ? PopupTheme.Text : PopupTheme.Muted);
            }
            g.FillRectangle(line, 0, top + row - rule, Width, rule);
        }
    }
}

internal sealed record SheetListItem(string Key, string Display, string? Tip = null);
