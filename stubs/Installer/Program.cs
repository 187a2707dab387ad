// Stand-in for ObbeVan's Windows installer (a host program, not rebuilt here). AppUpdater unpacks it from the
// update's zip and starts it; it installs nothing and writes the arguments it was started with, one line, to
// ObbeVan-Setup.log beside itself.
namespace ObbeVan.Setup;

internal static class Program
{
    private static void Main(string[] args) =>
        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "ObbeVan-Setup.log"), string.Join(" ", args) + Environment.NewLine);
}
