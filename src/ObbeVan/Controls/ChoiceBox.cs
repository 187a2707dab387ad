/*
 * A self-painted dropdown field that holds a list of strings and one current Value. SetChoices
 * stores the list and picks the value; a left click or an open key calls Open. Open rebuilds the
 * shared PopupMenu with one item per choice and shows it below the field. Picking an item goes
 * through Choose, which raises ValueChanged only when the value differs. The _open flag lasts from
 * Open until the menu's Closed event, and OnPaint reads it along with focus to colour the outline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// Uniform dropdown anchored to its control, in place of a native combo's white
// chrome in a dark window.
//   * the field uses the shared fill, rounded outline and text inset;
//     focus and open state share the one accent;
//   * the list pops a PopupMenu under it;
//   * the chevron is drawn here.

namespace ObbeVan.Controls;

internal sealed class ChoiceBox : Control
{
    /// <summary>
    /// While true, Open returns early, so a second click or key cannot stack another menu; only the
    /// menu's Closed handler clears it.
    /// </summary>
    private bool _open;
    private readonly PopupMenu _menu = new() { ShowsVersion = false };
    private IReadOnlyList<string> _choices = Array.Empty<string>();

    // Painted faint when empty, before the options have loaded.
    public string EmptyText { get; set; } = string.Empty;

    public ChoiceBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable, true);
        BackColor = PopupTheme.Card;
        Cursor = Cursors.Hand;
        TabStop = true;
        _menu.Closed += (_, _) => { _open = false; Invalidate(); };
    }

    public event EventHandler ValueChanged;

    // The current value.
    public string Value { get; private set; }

    /// <summary>
    /// The match ignores case but keeps the list's own spelling. An unknown or null value falls
    /// back to the first choice, and an empty list leaves Value null so EmptyText paints.
    /// ValueChanged is not raised here.
    /// </summary>
    public void SetChoices(IReadOnlyList<string> choices, string value)
    {
        _choices = choices;
        Value = choices.FirstOrDefault(choice =>
                    string.Equals(choice, value, StringComparison.OrdinalIgnoreCase))
                ?? choices.FirstOrDefault();
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        Focus();
        Open();
    }

    // Enter, Space, Down or F4 while focused opens the list, like a native combo.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space or Keys.Down or Keys.F4)
        {
            e.Handled = true;
            Open();
        }
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _menu.Dispose();
        base.Dispose(disposing);
    }

    private void Open()
    {
        if (!Enabled || _choices.Count == 0 || _open) return;
        // Items are rebuilt on every open so they follow the latest SetChoices, and the accent
        // marks whichever choice equals Value at that moment.
        _menu.ClearItems();
        foreach (var choice in _choices)
            PopupMenu.SetAccent(_menu.AddItem(choice, (_, _) =>
            {
                Choose(choice);
            }), choice == Value);
        _open = true;
        Invalidate();
        // Passes the field's bottom-right corner, pushed 4 logical pixels lower, together with the
        // field width as the reference for placing and sizing the menu.
        _menu.ShowAt(this, PointToScreen(new Point(Width, Height + this.LogicalToDeviceUnits(4))), Width);
    }

    private void Choose(string choice)
    {
        // An exact comparison is enough because the choice string comes straight from _choices.
        if (choice == Value) return;
        Value = choice;
        Invalidate();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(BackColor);

        // The pen is at least one device pixel, and the path is inset by half of it so the stroke
        // stays inside the bounds. At 192 DPI ring is 2, so the rectangle starts at 1,1 and is
        // Width-2 wide.
        var ring = Math.Max(1, this.LogicalToDeviceUnits(1));
        using (var border = PopupTheme.Rounded(new RectangleF(ring / 2f, ring / 2f,
                   Width - ring, Height - ring), this.LogicalToDeviceUnits(4)))
        using (var fill = new SolidBrush(PopupTheme.Input))
        using (var pen = new Pen(_open || Focused ? PopupTheme.Orange : PopupTheme.Line, ring))
        {
            g.FillPath(fill, border);
            g.DrawPath(pen, border);
        }

        var inset = this.LogicalToDeviceUnits(12);
        var glyphArea = this.LogicalToDeviceUnits(10);
        using (var font = AppFonts.Create(this.LogicalToDeviceUnits(13)))
        {
            var empty = Value is null;
            PopupTheme.DrawText(g, empty ? EmptyText : Value, font,
                empty || !Enabled ? PopupTheme.Placeholder : PopupTheme.Text,
                new RectangleF(inset, 0, Width - inset * 2 - glyphArea - this.LogicalToDeviceUnits(8), Height),
                StringAlignment.Near, StringAlignment.Center, ellipsis: true);

            // The chevron's three points form a V centred in the glyph area. At 96 DPI reach is 5,
            // so it spans 10 px across and 5 px down.
            var cx = Width - inset - glyphArea / 2f;
            var cy = Height / 2f;
            var reach = glyphArea / 2f;
            using var chevron = new Pen(Enabled ? PopupTheme.Muted : PopupTheme.Placeholder,
                    Math.Max(1.2f, 1.6f * this.DeviceDpi / 96f))
                { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(chevron, new[]
            {
                new PointF(cx - reach, cy - reach / 2f),
                new PointF(cx, cy + reach / 2f),
                new PointF(cx + reach, cy - reach / 2f),
            });
        }
    }
}
