using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Borderless text row centred in a rounded, inset shell, with placeholder text.
// Keyboard input only (NoPasteTextBox).
// Enter raises Submitted; a refused paste raises PasteRefused.

namespace ObbeVan.Controls;

internal sealed class FieldBox : Control
{
    private readonly NoPasteTextBox _box;
    private Font _font;
    private int _fontDpi;

    public FieldBox(string placeholder)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // A focusable wrapper would give an unused tab stop; keyboard focus belongs to the text box.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = PopupTheme.Card; // corners show the shell colour
        Cursor = Cursors.IBeam;
        _box = new NoPasteTextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = PopupTheme.Input,
            ForeColor = PopupTheme.Text,
            PlaceholderText = placeholder,
            AutoSize = false,
        };
        // SuppressKeyPress keeps Enter from reaching the text box as a character or beep.
        _box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Submitted?.Invoke(this, EventArgs.Empty); } };
        _box.PasteRefused += (_, _) => PasteRefused?.Invoke(this, EventArgs.Empty);
        // The border colour depends on _box.Focused, so the shell repaints when the inner box
        // gains or loses focus.
        _box.GotFocus += (_, _) => Invalidate();
        _box.LostFocus += (_, _) => Invalidate();
        Controls.Add(_box);
    }

    // Raised on Enter.
    public event EventHandler Submitted;

    // Raised when the text box refuses a paste.
    public event EventHandler PasteRefused;

    public string Value { get => _box.Text; set => _box.Text = value; }
    public bool Secret { get => _box.UseSystemPasswordChar; set => _box.UseSystemPasswordChar = value; }

    public bool TypingOnly { get => _box.TypingOnly; set => _box.TypingOnly = value; }
    public bool ReadOnly { get => _box.ReadOnly; set => _box.ReadOnly = value; }

    public void FocusField()
    {
        _box.Focus();
        _box.SelectAll();
    }

    // Clicks on the shell (padding, between hint and field) focus the text box.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _box.Focus();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Font tracks the monitor: the shared 13 px face at the form's own DPI.
        if (_font is null || _fontDpi != this.DeviceDpi)
        {
            var old = _font;
            _font = AppFonts.Create(this.LogicalToDeviceUnits(13));
            _fontDpi = this.DeviceDpi;
            _box.Font = _font;
            // The old font is disposed only after the box has switched to the new one.
            old?.Dispose();
        }
        // Single-line box vertically centred, with the inset applied to its width.
        var pad = this.LogicalToDeviceUnits(12);
        var boxH = _box.PreferredHeight;
        // Height 40 with a preferred height of 20 puts the box at y = 10. Width is held at 1 or
        // more when padding exceeds the shell.
        _box.SetBounds(pad, (Height - boxH) / 2, Math.Max(1, Width - pad * 2), boxH);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _font?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(BackColor);
        // This uses the same one-pixel-minimum, half-inset outline as ChoiceBox.
        var ring = Math.Max(1, this.LogicalToDeviceUnits(1));
        using var border = PopupTheme.Rounded(new RectangleF(ring / 2f, ring / 2f,
            Width - ring, Height - ring), this.LogicalToDeviceUnits(4));
        using var fill = new SolidBrush(PopupTheme.Input);
        // Focused fields share the popup's one accent; rest state keeps the line colour.
        using var pen = new Pen(_box.Focused ? PopupTheme.Orange : PopupTheme.Line, ring);
        g.FillPath(fill, border);
        g.DrawPath(pen, border);
    }
}
