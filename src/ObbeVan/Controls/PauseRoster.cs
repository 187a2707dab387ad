using System.Drawing;
using System.Windows.Forms;

namespace ObbeVan.Controls;

/// <summary>
/// The pause rows in the field: one countdown per pause, the live one counting down, the spent
/// ones held on zero, and the unused ones showing the full pause duration.  The used count
/// is all it needs, since pauses are taken from the first row down.
/// </summary>
internal sealed class PauseRoster : Control
{
    public const int RowHeight = 44;

    private int _rows = 1;
    private int _spent;
    private int _minutes = 1;
    private int _activeIndex = -1;
    private TimeSpan _activeRemaining;

    public PauseRoster()
    {
        SetStyle(
            ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint,
            true);
        BackColor = PopupTheme.Card;
        TabStop = false;
    }

    public int Rows => _rows;

    /// <summary>The height the rows are painted at, rule included.</summary>
    public int PreferredHeight => this.LogicalToDeviceUnits(RowHeight) * _rows + LineWidth;

    public void Show(int slots, int durationMinutes, int used, int activeSlot, TimeSpan activeRemaining)
    {
        // One to three rows, and any other count is pulled into that range.
        _rows = Math.Clamp(slots, 1, 3);
        _minutes = Math.Max(0, durationMinutes);
        // activeSlot is 1-based. Anything outside the rows means no row is counting.
        _activeIndex = activeSlot >= 1 && activeSlot <= _rows ? activeSlot - 1 : -1;
        // The slot that is counting is one of the used ones.
        int spent = _activeIndex >= 0 ? used - 1 : used;
        // With 2 used and slot 2 live, _spent is 1: row 1 shows zero struck out, row 2 counts down
        // and row 3 shows the full pause duration.
        _spent = Math.Clamp(spent, 0, _rows);
        // A negative remainder shows as zero.
        _activeRemaining = activeRemaining < TimeSpan.Zero ? TimeSpan.Zero : activeRemaining;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        SharpPaint.Prepare(g);
        g.Clear(BackColor);

        int rule = LineWidth;
        using SolidBrush line = new(PopupTheme.Line);
        g.FillRectangle(line, 0, 0, Width, rule);

        int rowHeight = this.LogicalToDeviceUnits(RowHeight);
        using Font body = AppFonts.Create(this.LogicalToDeviceUnits(13));
        using Font struck = new(body, FontStyle.Strikeout);
        for (int i = 0; i < _rows; i++)
        {
            // The top rule shifts every row down, and each row's height includes the rule drawn at
            // its bottom.
            int top = rule + (i * rowHeight);
            Rectangle row = new(0, top, Width, rowHeight - rule);
            bool spent = i < _spent;
            bool active = i == _activeIndex;
            // The live row wins over spent, so it counts down even if it falls within the spent
            // count.
            string time = active
                ? Format(SessionClock.WholeSeconds(_activeRemaining))
                : spent ? Format(0) : Format(_minutes * 60);
            Color color = active
                ? PopupTheme.Orange
                : (spent ? PopupTheme.Muted : PopupTheme.Text);
            PopupTheme.DrawText(
                g, $"Pause {i + 1}", body, color, row,
                StringAlignment.Near, StringAlignment.Center);
            PopupTheme.DrawText(
                g, time, spent ? struck : body, color, row,
                StringAlignment.Far, StringAlignment.Center);
            g.FillRectangle(line, 0, top + rowHeight - rule, Width, rule);
        }
    }

    private int LineWidth => Math.Max(1, this.LogicalToDeviceUnits(1));

    private static string Format(int totalSeconds)
    {
        int total = Math.Max(0, totalSeconds);
        // 3725 seconds gives 01:02:05. Hours are not wrapped, so they can run past two digits.
        int s = total % 60, m = (total / 60) % 60, h = total / 3600;
        return $"{h:00}:{m:00}:{s:00}";
    }
}
