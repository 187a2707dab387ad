namespace ObbeVan.Services;

internal sealed class BrowserMonitor
{
    public static BrowserMonitor Instance { get; } = new();

    public void Apply(IEnumerable<string> urls) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");

    public void ApplyRules(IEnumerable<string> sites, bool urlWatching) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");

    public bool IsOpen(string host) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");
}
