namespace ObbeVan.Services;

internal sealed class ExtensionStatusServer
{
    public static ExtensionStatusServer Instance { get; } = new();

    public bool IsListening => false;
}
