using ObbeVan.Models;
using ObbeVan.Services;

namespace ObbeVan.Controls;

/// <summary>
/// The Active Rules list: one row a rule, worded as SegmentGuard.Describe words it, with a remove
/// mark in a narrow last column. Each row keeps its rule in Tag, so removing rows is all the
/// owner needs to do to drop rules.
/// </summary>
internal sealed class RuleListView : ListView
{
    private const int MarkWidth = 28;

    public RuleListView()
    {
        View = View.Details;
        FullRowSelect = true;
        HideSelection = false;
        HeaderStyle = ColumnHeaderStyle.None;
        Columns.Add("Rule");
        Columns.Add(string.Empty, MarkWidth, HorizontalAlignment.Center);
    }

    public event EventHandler<ListViewItem>? RemoveClicked;

    public IEnumerable<SegmentRule> Rules => Items.Cast<ListViewItem>().Select(item => (SegmentRule)item.Tag);

    public void SetRules(IEnumerable<SegmentRule> rules)
    {
        Items.Clear();
        foreach (var rule in rules) AddRule(rule);
    }

    public void AddRule(SegmentRule rule) =>
        Items.Add(new ListViewItem([SegmentGuard.Describe(rule), "✕"]) { Tag = rule });

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only a click in the mark's column removes; a click elsewhere on the row just selects it.
        if (GetItemAt(e.X, e.Y) is { } item && e.X >= Columns[0].Width)
            RemoveClicked?.Invoke(this, item);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The rule's words take whatever width the mark and a vertical scroll bar leave.
        Columns[0].Width = Math.Max(MarkWidth, ClientSize.Width - MarkWidth - SystemInformation.VerticalScrollBarWidth);
    }
}
