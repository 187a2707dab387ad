namespace ObbeVan.Services;

internal enum UpdateChannel
{
    Stable,
    Beta,
}
