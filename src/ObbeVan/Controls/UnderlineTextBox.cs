namespace ObbeVan.Controls;

/// <summary>
/// A borderless one-line text box on the dialog's own background, drawn with a line underneath
/// that takes the accent colour while the box has focus. Paste refusal comes from NoPasteTextBox.
/// </summary>
internal sealed class UnderlineTextBox : Control
{
    // Initialized before the base constructor runs, so the Text override can always reach it.
    private readonly NoPasteTextBox _box = new() { BorderStyle = BorderStyle.None };

    public UnderlineTextBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // As in FieldBox, the wrapper is no tab stop of its own: keyboard focus belongs to the text box.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        // The underline follows the inner box's focus.
        _box.GotFocus += (_, _) => Invalidate();
        _box.LostFocus += (_, _) => Invalidate();
        Controls.Add(_box);
    }

    public override string Text { get => _box.Text; set => _box.Text = value; }

    public bool UseSystemPasswordChar { get => _box.UseSystemPasswordChar; set => _box.UseSystemPasswordChar = value; }

    public bool TypingOnly { get => _box.TypingOnly; set => _box.TypingOnly = value; }

    // Focus given to the wrapper (the dialogs call Focus on it) belongs to the text box.
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _box.Focus();
    }

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        _box.BackColor = BackColor;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // The text sits just above the line at the bottom.
        int line = Math.Max(2, this.LogicalToDeviceUnits(2));
        _box.SetBounds(0, Math.Max(0, Height - _box.PreferredHeight - line), Width, _box.PreferredHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        int line = Math.Max(1, this.LogicalToDeviceUnits(_box.Focused ? 2 : 1));
        using var brush = new SolidBrush(_box.Focused ? SystemColors.Highlight : SystemColors.ControlDark);
        e.Graphics.FillRectangle(brush, 0, Height - line, Width, line);
    }
}
