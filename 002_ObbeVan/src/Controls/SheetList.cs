namespace ObbeVan.Controls;

internal sealed class SheetList : Control
{
    public event EventHandler<string>? RemoveRequested;

    public void SetItems(IReadOnlyList<SheetListItem> items, string emptyText, bool removable) => throw new NotImplementedException("The start, and the tray popup that joins the popup controls");

    public void ScrollBy(int delta) => throw new NotImplementedException("The start, and the tray popup that joins the popup controls");
}
