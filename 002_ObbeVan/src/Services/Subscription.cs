namespace ObbeVan.Services;

/// <summary>Answers not active until the account issue gives it its behaviour, so sessions stay locked.</summary>
internal sealed class Subscription
{
    public static Subscription Instance { get; } = new();

    public static TimeSpan OfflineGrace { get; } = TimeSpan.FromDays(14);

    public event EventHandler? Changed;

    public bool IsActive => false;
    public string? Status => null;
    public DateTime? CurrentPeriodEnd => null;
    public bool CancelAtPeriodEnd => false;
    public DateTime? VerifiedAt => null;
    public bool IsOffline => false;
}
