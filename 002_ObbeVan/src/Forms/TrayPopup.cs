namespace ObbeVan.Forms;

/// <summary>The tray popup.</summary>
internal sealed class TrayPopup : Form
{
    public TrayPopup() => throw new NotImplementedException("The start, and the tray popup that joins the popup controls");
}
