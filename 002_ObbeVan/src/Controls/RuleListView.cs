using ObbeVan.Models;

namespace ObbeVan.Controls;

internal sealed class RuleListView : ListView
{
    public event EventHandler<ListViewItem>? RemoveClicked;

    public IEnumerable<SegmentRule> Rules => throw new NotImplementedException("The System Configuration screen and its dialogs work");

    public void SetRules(IEnumerable<SegmentRule> rules) => throw new NotImplementedException("The System Configuration screen and its dialogs work");

    public void AddRule(SegmentRule rule) => throw new NotImplementedException("The System Configuration screen and its dialogs work");
}
