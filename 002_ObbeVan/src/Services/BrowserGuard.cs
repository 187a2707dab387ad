namespace ObbeVan.Services;

internal sealed class BrowserGuard
{
    public static BrowserGuard Instance { get; } = new();

    public void Apply(bool on) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");
}
