using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Anchored dropdown with a column of checkboxes, hosted in a ToolStrip popup.

namespace ObbeVan.Controls;

// The closed state is a read-only ComboBox showing the selection; the popup hosts whatever
// check surface the view needs.
internal sealed class CheckedDropDown : ComboBox
{
    private const int WM_KEYDOWN = 0x100;
    private const int WM_SYSKEYDOWN = 0x104;
    private const int WM_LBUTTONDOWN = 0x201;
    private const int WM_LBUTTONDBLCLK = 0x203;

    private readonly ToolStripDropDown _popup = new() { Padding = Padding.Empty };
    private readonly Func<CheckedDropDown, Control> _createContent;
    private Func<IEnumerable<string>> _selection = () => [];
    private Action<IReadOnlyCollection<string>> _applySelection = _ => { };
    private IReadOnlyCollection<string> _pendingSelection;
    private Control _content;

    // Set when the popup closes so the click that dismissed it cannot reopen it.
    private DateTime _closedAt;

    private CheckedDropDown(Func<CheckedDropDown, Control> createContent)
    {
        _createContent = createContent;
        DropDownStyle = ComboBoxStyle.DropDownList;
        // Item zero is the text the combo shows; the stock list behind it never opens.
        Items.Add(string.Empty);
        SelectedIndex = 0;
        _popup.Closed += (_, _) => _closedAt = DateTime.UtcNow;
    }

    // Lists get an exact height from their visible rows; grids size themselves from their
    // widest label.
    public static CheckedDropDown List(string selectAllText, string[] items, int visibleItems) =>
        new(owner => owner.CreateList(selectAllText, items, visibleItems));

    public static CheckedDropDown Grid(string[] items, int rows) =>
        new(owner => owner.CreateGrid(items, rows));

    public IReadOnlyList<string> Selection
    {
        // Before the first open, the pending selection stands in.
        get => _content is null
            ? (_pendingSelection ?? Array.Empty<string>()).ToArray()
            : new List<string>(_selection());
        set
        {
            if (_content is null)
            {
                _pendingSelection = value.ToArray();
                Items[0] = string.Join(", ", _pendingSelection);
                // Replacing item zero's text clears the selection, so it is re-selected to show.
                SelectedIndex = 0;
            }
            else
            {
                _applySelection(value.ToArray());
            }
        }
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            // Clicks and open keys show the custom popup instead of the stock list.
            case WM_LBUTTONDOWN or WM_LBUTTONDBLCLK:
                // Returning early skips the stock handling, so focus is taken here.
                Focus();
                OpenPopup();
                return;
            case WM_KEYDOWN or WM_SYSKEYDOWN when IsOpenKey((Keys)(int)m.WParam):
                OpenPopup();
                return;
        }
        base.WndProc(ref m);
    }

    private static bool IsOpenKey(Keys key) =>
        key == Keys.F4 || key == Keys.Space ||
        ((key == Keys.Down || key == Keys.Up) && (ModifierKeys & Keys.Alt) != 0);

    private void OpenPopup()
    {
        // The 200 ms window covers the dismissing click, which reaches this combo as a
        // WM_LBUTTONDOWN just after Closed fires.
        if ((DateTime.UtcNow - _closedAt).TotalMilliseconds < 200)
            return;
        if (_content is null)
        {
            _content = _createContent(this);
            // AutoSize is off so the host keeps the content's computed size.
            _popup.Items.Add(new ToolStripControlHost(_content)
            {
                AutoSize = false,
                Size = _content.Size,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            });
            // The pending selection is applied once the content exists, then dropped so Selection
            // reads the live controls.
            if (_pendingSelection is not null)
            {
                _applySelection(_pendingSelection);
                _pendingSelection = null;
            }
        }
        _popup.Show(this, new Point(0, Height));
    }

    private void UpdateText()
    {
        Items[0] = string.Join(", ", _selection());
        SelectedIndex = 0;
    }

    // "Select all" is option zero. Checking it fills the others, and unchecking any later
    // clears it, so the row states the list's two useful conditions instead of reading
    // checked while empty.
    private Control CreateList(string selectAllText, string[] items, int visibleItems)
    {
        var offset = selectAllText is null ? 0 : 1;
        var list = new CheckedListBox
        {
            BorderStyle = BorderStyle.None,
            CheckOnClick = true,
            IntegralHeight = false,
            Font = Font,
        };
        if (selectAllText is not null) list.Items.Add(selectAllText);
        list.Items.AddRange(items);
        var rowsShown = Math.Min(visibleItems, list.Items.Count);
        // IntegralHeight is off, so the height is exact: 8 of 20 rows at ItemHeight 17 and 96 dpi
        // gives 8 * 17 + 4 = 140.
        list.Size = new Size(Width, list.ItemHeight * rowsShown + this.LogicalToDeviceUnits(4));
        var syncing = false;
        list.ItemCheck += (_, e) =>
        {
            // ItemCheck fires before the check state changes, so the text update is posted to run
            // after it lands. The syncing flag stops the SetItemChecked calls below from feeding
            // back into this handler.
            if (syncing || offset == 0) { BeginInvoke(UpdateText); return; }
            syncing = true;
            var check = e.NewValue == CheckState.Checked;
            if (e.Index == 0)
                for (var i = 1; i < list.Items.Count; i++) list.SetItemChecked(i, check);
            else
            {
                // e.NewValue is not applied yet, so the row being changed counts as checked by its
                // index rather than by GetItemChecked.
                var allChecked = check && Enumerable.Range(1, list.Items.Count - 1)
                    .All(i => i == e.Index || list.GetItemChecked(i));
                list.SetItemChecked(0, allChecked);
            }
            syncing = false;
            BeginInvoke(UpdateText);
        };
        // Filtering by index keeps the "Select all" row out of the selection.
        _selection = () => list.CheckedItems.Cast<object>().Where(item => list.Items.IndexOf(item) >= offset).Select(item => item.ToString());
        _applySelection = values =>
        {
            var wanted = values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            syncing = true;
            for (var i = offset; i < list.Items.Count; i++)
                list.SetItemChecked(i, wanted.Contains(list.Items[i].ToString()));
            if (offset == 1)
                list.SetItemChecked(0, Enumerable.Range(1, list.Items.Count - 1).All(list.GetItemChecked));
            syncing = false;
            // SetItemChecked has already applied here, so the text can update at once.
            UpdateText();
        };
        return list;
    }

    // Filter columns: roomy checkboxes set to the grid's widest label, dealt column-major so
    // reading flows down the first column before wrapping across.
    private Control CreateGrid(string[] items, int rows)
    {
        var pad = this.LogicalToDeviceUnits(4);
        var panel = new Panel { BackColor = SystemColors.Window, Font = Font };
        var boxes = items.Select(text => new CheckBox { Text = text, AutoSize = true, Font = Font }).ToArray();
        // Max throws on an empty sequence, so items must not be empty.
        var columnWidth = boxes.Max(b => b.PreferredSize.Width) + this.LogicalToDeviceUnits(6);
        var rowHeight = boxes.Max(b => b.PreferredSize.Height);
        for (var i = 0; i < boxes.Length; i++)
        {
            // Item i goes to column i / rows and row i % rows; with rows 3, item 4 sits in column
            // 1, row 1.
            boxes[i].Location = new Point(pad + i / rows * columnWidth, pad + i % rows * rowHeight);
            boxes[i].CheckedChanged += (_, _) => UpdateText();
        }
        panel.Controls.AddRange(boxes);
        // This is ceiling division: 7 items in 3 rows need 3 columns.
        var columns = (boxes.Length + rows - 1) / rows;
        // The popup is never narrower than the combo.
        panel.Size = new Size(Math.Max(Width, pad * 2 + columns * columnWidth), pad * 2 + rows * rowHeight);
        _selection = () => boxes.Where(b => b.Checked).Select(b => b.Text);
        _applySelection = values =>
        {
            var wanted = values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var box in boxes) box.Checked = wanted.Contains(box.Text);
            UpdateText();
        };
        return panel;
    }
}
