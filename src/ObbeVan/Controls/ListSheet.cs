/*
 * Provides an owner-drawn card with a title, a close cross, an optional text field with an action
 * button, an optional wrapped note, a list, an optional hint and an optional underlined link.
 * Input from these parts is turned into the sheet's own events, so the host deals only with the
 * sheet. OnLayout works out every bounds rectangle: rows are stacked down from the top, the link
 * and hint are stacked up from the bottom, and the list fills the space between. OnPaint and the
 * mouse handlers then read those stored rectangles, so they are only correct after a layout pass.
 */
namespace ObbeVan.Controls;

internal sealed class ListSheet : Control
{
    private const int PadX = 22;
    private const int PadY = 20;
    private const int HeadHeight = 30;
    private readonly string _title;
    private readonly string _emptyText;
    private readonly string? _linkText;
    /// <summary>
    /// Stays null when the constructor gets no placeholder. The action button then raises
    /// ActionClicked instead of Submitted.
    /// </summary>
    private readonly FieldBox? _field;
    /// <summary>
    /// Placed with SetFaceBounds, not SetBounds. With a field it is a fixed-width button at the end
    /// of the field's row; without one it spans the full inner width.
    /// </summary>
    private readonly RaisedButton _action;
    private readonly SheetList _list;
    /// <summary>
    /// Hover amount for the close cross, from 0 to 1. Its Changed handler repaints only
    /// CloseBounds.
    /// </summary>
    private readonly Tween _closeHover = new(0f, 150);
    private string _message = string.Empty;
    private string _hint = string.Empty;
    private bool _messageIsError;
    /// <summary>
    /// The link hover is a plain on/off flag, not a tween, so OnMouseMove repaints the link only
    /// when the flag actually flips.
    /// </summary>
    private bool _linkHot;
    /// <summary>
    /// The three rectangles below are filled in by OnLayout and read by OnPaint and the mouse
    /// handlers. RectangleF.Empty means that part is hidden.
    /// </summary>
    private RectangleF _messageBounds;
    private RectangleF _hintBounds;
    private RectangleF _linkBounds;

    public ListSheet(
        string title, string emptyText, string? placeholder, string actionText,
        string? linkText, bool showList = true)
    {
        SetStyle(
            ControlStyles.ContainerControl | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint,
            true);
        BackColor = PopupTheme.Card;
        Visible = false;
        _title = title;
        _emptyText = emptyText;
        _linkText = linkText;
        if (placeholder is not null)
        {
            _field = new FieldBox(placeholder);
            // Pressing submit in the field and clicking the action button both end up raising
            // Submitted with the field's current value.
            _field.Submitted += (_, _) => Submitted?.Invoke(this, _field.Value);
            Controls.Add(_field);
        }
        _action = new RaisedButton(actionText, true);
        // With a field, the button reports the field's value. Without one, it raises ActionClicked
        // with no data.
        _action.Click += (_, _) =>
        {
            if (_field is not null)
            {
                Submitted?.Invoke(this, _field.Value);
                return;
            }
            ActionClicked?.Invoke(this, EventArgs.Empty);
        };
        // With showList false the list is never shown, and OnMouseWheel then stops forwarding the
        // wheel to it.
        _list = new SheetList { Visible = showList };
        _list.RemoveRequested += (_, key) => RemoveRequested?.Invoke(this, key);
        Controls.AddRange([_action, _list]);
        _closeHover.Changed += (_, _) => Invalidate(CloseBounds);
    }

    public event EventHandler? CloseRequested;
    public event EventHandler<string>? Submitted;
    public event EventHandler? ActionClicked;
    public event EventHandler<string>? RemoveRequested;

    /// <summary>Raised when the underlined link at the bottom of the sheet is clicked.</summary>
    public event EventHandler? LinkClicked;

    public void SetItems(IReadOnlyList<SheetListItem> items, bool removable)
    {
        // The sheet keeps the empty text so that the list can show it when items is empty.
        _list.SetItems(items, _emptyText, removable);
    }

    /// <summary>
    /// Shows a note under the field.  Errors are the default; a success note passes
    /// <paramref name="error"/> as false and takes the muted colour.
    /// </summary>
    public void ShowMessage(string message, bool error = true)
    {
        // A null message is stored as empty, which removes the note from layout and paint.
        _message = message ?? string.Empty;
        _messageIsError = error;
        // The note's height changes where the list starts, so a layout pass must run before the
        // repaint.
        PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// Explanatory text shown above the link line, wrapped within the sheet width.
    /// </summary>
    public string Hint
    {
        get => _hint;
        set
        {
            // Setting the same text again skips the layout and repaint.
            if (_hint == value) return;
            _hint = value;
            PerformLayout();
            Invalidate();
        }
    }

    public void ClearField()
    {
        // Does nothing on a sheet built without a field.
        if (_field is not null) _field.Value = string.Empty;
    }

    public void FocusFirst() => _field?.FocusField();

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Skips layout while the control has no area, because widths and measurements would be
        // meaningless.
        if (Width <= 0 || Height <= 0) return;

        int pad = this.LogicalToDeviceUnits(PadX);
        int padY = this.LogicalToDeviceUnits(PadY);
        // Example at 96 DPI with a width of 400: pad is 22 and inner is 356.
        int inner = Width - pad * 2;
        int row = this.LogicalToDeviceUnits(40);
        // Below the close X, which shares the title's row.
        int top = padY + this.LogicalToDeviceUnits(HeadHeight) + this.LogicalToDeviceUnits(16);
        if (_field is not null)
        {
            int button = this.LogicalToDeviceUnits(72);
            int gap = this.LogicalToDeviceUnits(10);
            // At width 400 the field is 356 - 72 - 10 = 274 wide and starts at x = 22. The button
            // starts at 400 - 22 - 72 = 306.
            _field.SetBounds(pad, top, inner - button - gap, row);
            _action.SetFaceBounds(new Rectangle(Width - pad - button, top, button, row));
        }
        else
        {
            _action.SetFaceBounds(new Rectangle(pad, top, inner, row));
        }

        // From here on, top is the first free row below the field and button row.
        top += row;
        using Graphics g = CreateGraphics();
        using Font body = AppFonts.Create(this.LogicalToDeviceUnits(13));
        using Font hintFont = AppFonts.Create(this.LogicalToDeviceUnits(12));
        // A note sits between the field and the list; with none, the list starts as it would.
        _messageBounds = RectangleF.Empty;
        if (_message.Length > 0)
        {
            top += this.LogicalToDeviceUnits(8);
            // Measured at the inner width, so the height covers every wrapped line that
            // DrawWrapped will draw in the same box.
            float noteHeight = g.MeasureString(_message, body, inner).Height;
            _messageBounds = new RectangleF(pad, top, inner, noteHeight);
            top += (int)Math.Ceiling(noteHeight);
        }

        int listTop = top + this.LogicalToDeviceUnits(14);
        // The bottom part is stacked upward from here: the link first, then the hint above it.
        // Each step moves bottom higher.
        float bottom = Height - padY;
        // The link line sits at the bottom of the sheet.
        _linkBounds = RectangleF.Empty;
        if (_linkText is not null)
        {
            using Font link = AppFonts.CreateMedium(this.LogicalToDeviceUnits(12));
            SizeF size = PopupTheme.MeasureText(g, _linkText, link);
            // 1.4 times the font size, so about 16.8 at 96 DPI.
            float height = this.LogicalToDeviceUnits(12) * 1.4f;
            // The 2 extra pixels of width are the same 2 pixels that OnPaint leaves off the end of
            // the underline.
            _linkBounds = new RectangleF(pad, bottom - height, size.Width + 2, height);
            bottom = _linkBounds.Top - this.LogicalToDeviceUnits(8);
        }
        _hintBounds = RectangleF.Empty;
        if (_hint.Length > 0)
        {
            float height = g.MeasureString(_hint, hintFont, inner).Height;
            _hintBounds = new RectangleF(pad, bottom - height, inner, height);
            bottom = _hintBounds.Top - this.LogicalToDeviceUnits(12);
        }
        else if (_linkText is not null)
        {
            // With a link but no hint, the list keeps 4 more units of space above the link.
            bottom -= this.LogicalToDeviceUnits(4);
        }
        // The list is never shorter than 42 logical units, however little room is left between
        // listTop and bottom.
        _list.SetBounds(pad, listTop, inner, Math.Max(this.LogicalToDeviceUnits(42), (int)bottom - listTop));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Both hit tests use the stored rectangles. The link's rectangle is empty when there is no
        // link, so it never matches.
        bool close = CloseBounds.Contains(e.Location);
        bool link = _linkBounds.Contains(e.Location);
        // The target is set on every move, while the pointer is over the cross and while it is
        // not, so the tween eases back when the pointer leaves the cross.
        _closeHover.To(close ? 1 : 0);
        if (link != _linkHot)
        {
            _linkHot = link;
            Invalidate(Rectangle.Ceiling(_linkBounds));
        }
        Cursor = close || link ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _closeHover.To(0f);
        _linkHot = false;
        // Repaints the whole sheet, because the link flag is reset here without checking whether
        // it was set.
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        // The cross is tested first, so a click where it overlaps the link counts as a close.
        if (CloseBounds.Contains(e.Location))
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (_linkBounds.Contains(e.Location))
        {
            LinkClicked?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // The list scrolls itself; the sheet only forwards the wheel while pointing at it.
        if (_list.Visible && _list.Bounds.Contains(PointToClient(Cursor.Position)))
        {
            _list.ScrollBy(e.Delta);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The tween is owned by the sheet, so it is released here along with the child controls.
        if (disposing) _closeHover.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(PopupTheme.Card);

        int pad = this.LogicalToDeviceUnits(PadX);
        int padY = this.LogicalToDeviceUnits(PadY);
        using (Font heading = AppFonts.CreateMedium(this.LogicalToDeviceUnits(15)))
        {
            PopupTheme.DrawText(
                g, _title, heading, PopupTheme.Text,
                new RectangleF(
                    pad,
                    padY,
                    CloseBounds.Left - pad,
                    this.LogicalToDeviceUnits(HeadHeight)));
        }
        Rectangle close = CloseBounds;
        float hover = _closeHover.Value;
        // The hover circle is skipped while the tween is close to zero.
        if (hover > 0.01f)
        {
            using SolidBrush tint = new(PopupTheme.WithAlpha(PopupTheme.ButtonHover, hover));
            g.FillEllipse(tint, close);
        }
        PopupTheme.DrawCross(
            g, close, this.LogicalToDeviceUnits(10), Math.Max(1.2f, 1.6f * this.DeviceDpi / 96f),
            PopupTheme.Blend(PopupTheme.Muted, PopupTheme.Text, hover));

        using Font body = AppFonts.Create(this.LogicalToDeviceUnits(13));
        using Font hintFont = AppFonts.Create(this.LogicalToDeviceUnits(12));
        // A message shown with error false is drawn in the muted colour instead of the danger
        // colour.
        DrawWrapped(g, _message, body, _messageIsError ? PopupTheme.Danger : PopupTheme.Muted, _messageBounds);
        DrawWrapped(g, _hint, hintFont, PopupTheme.Muted, _hintBounds);
        if (_linkText is not null && !_linkBounds.IsEmpty)
        {
            using Font link = AppFonts.CreateMedium(this.LogicalToDeviceUnits(12));
            Color color = _linkHot ? PopupTheme.OrangeHover : PopupTheme.Orange;
            PopupTheme.DrawText(g, _linkText, link, color, _linkBounds, StringAlignment.Near, StringAlignment.Center, false);
            // This places the underline a little below the vertical centre: 0.45 of the font size
            // plus one device unit.
            float baseline = _linkBounds.Top + (_linkBounds.Height / 2f) + (link.Size * 0.45f) + this.LogicalToDeviceUnits(1);
            using Pen line = new(color, Math.Max(1, this.LogicalToDeviceUnits(1)));
            // The line stops 2 pixels short of the right edge, taking back the 2 pixels of width
            // added in OnLayout.
            g.DrawLine(line, _linkBounds.Left, baseline, _linkBounds.Right - 2, baseline);
        }
    }

    /// <summary>
    /// Wraps a block of explanatory text at the given box, drawn with ClearType.
    /// </summary>
    private static void DrawWrapped(Graphics g, string text, Font font, Color color, RectangleF box)
    {
        // An empty box means OnLayout placed nothing there, so there is nothing to draw.
        if (text.Length == 0 || box.IsEmpty) return;
        System.Drawing.Text.TextRenderingHint previous = g.TextRenderingHint;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using SolidBrush brush = new(color);
        g.DrawString(text, font, brush, box);
        // The previous rendering hint is restored, so text drawn after this does not pick up
        // ClearType.
        g.TextRenderingHint = previous;
    }

    private Rectangle CloseBounds
    {
        get
        {
            int size = this.LogicalToDeviceUnits(HeadHeight);
            // The cross sits in a square of HeadHeight size in the top-right corner, inside the
            // padding. At width 400 and 96 DPI it is (348, 20, 30, 30).
            return new Rectangle(Width - this.LogicalToDeviceUnits(PadX) - size, this.LogicalToDeviceUnits(PadY), size, size);
        }
    }
}
