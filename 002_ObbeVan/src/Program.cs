namespace ObbeVan;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args) => throw new NotImplementedException("The start, and the tray popup that joins the popup controls");
}
