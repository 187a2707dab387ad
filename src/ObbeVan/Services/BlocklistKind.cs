namespace ObbeVan.Services;

/// <summary>Which list of a profile an entry belongs to: web addresses or programs.</summary>
internal enum BlocklistKind
{
    Url,
    App,
}
