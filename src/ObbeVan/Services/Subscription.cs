using System.Text.Json;
using ObbeVan.Models;

namespace ObbeVan.Services;

/// <summary>
/// The signed-in account's subscription, as its row in the service's subscriptions table says. The last good
/// check is kept in subscription.dat, so a paid subscription stays valid for <see cref="OfflineGrace"/>
/// without a connection, through a restart too.
/// </summary>
internal sealed class Subscription
{
    private static readonly string FilePath = ProtectedFile.PathFor("subscription.dat");

    /// <summary>How often the subscription is checked while the app runs, besides at every account change.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);

    public static Subscription Instance { get; } = new();

    public static TimeSpan OfflineGrace { get; } = TimeSpan.FromDays(14);

    private readonly System.Windows.Forms.Timer _timer = new() { Interval = (int)CheckInterval.TotalMilliseconds };

    private Check? _last = Load();
    private bool _started;

    private Subscription()
    {
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Only a paid subscription whose last good check lies within the offline grace; a check dated after now (the
    /// clock set back) does not count.
    /// </summary>
    public bool IsActive => Current is { Status: "active" } check
        && DateTime.UtcNow - check.VerifiedAt is var age && age >= TimeSpan.Zero && age < OfflineGrace;

    /// <summary>The row's status, "none" when the account has no row, null until it has been checked.</summary>
    public string? Status => Current?.Status;
    public DateTime? CurrentPeriodEnd => Current?.CurrentPeriodEnd;
    public bool CancelAtPeriodEnd => Current?.CancelAtPeriodEnd ?? false;
    public DateTime? VerifiedAt => Current?.VerifiedAt;

    /// <summary>The last check could not reach the service; what is shown is the one before it.</summary>
    public bool IsOffline { get; private set; }

    /// <summary>The last good check, when it was of the account signed in now.</summary>
    private Check? Current => _last is { } last && last.UserId == Account.Instance.UserId ? last : null;

    public void Start()
    {
        // Start is idempotent, so handlers and the timer are attached only once.
        if (_started) return;
        _started = true;
        Account.Instance.Changed += delegate { _ = CheckAsync(); };
        _timer.Tick += delegate { _ = CheckAsync(); };
        _timer.Start();
        _ = CheckAsync();
    }

    /// <summary>
    /// Reads the signed-in account's row. Signed out, the kept check goes; without a session, or without a
    /// connection, the kept check stands.
    /// </summary>
    public async Task CheckAsync()
    {
        var account = Account.Instance;
        if (!account.IsSignedIn)
        {
            if (_last is null && !IsOffline) return;
            _last = null;
            IsOffline = false;
            ProtectedFile.Delete(FilePath);
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The table shows a user only their own row, so it is read with the account's session or not at all.
        if (!account.HasSession) return;
        var userId = account.UserId!;
        try
        {
            var row = await account.Client!.From<SubscriptionRow>().Select(SubscriptionRow.Columns).Eq("user_id", userId).Single();
            // Signed out, or in with another account, while the row was on its way.
            if (account.UserId != userId) return;
            var status = row?.Status ?? "none";
            if (Current?.Status != status) Log.Info($"Abonnement van {account.Email}: {status}.");
            _last = new Check(userId, status, row?.CurrentPeriodEnd?.ToUniversalTime(), row?.CancelAtPeriodEnd ?? false, DateTime.UtcNow);
            IsOffline = false;
            ProtectedFile.Write(FilePath, JsonSerializer.Serialize(_last));
        }
        catch (Exception e) when (Account.IsServiceError(e))
        {
            // Logged once per stretch without a connection.
            if (!IsOffline) Log.Info("Abonnement niet gecontroleerd, de laatste controle blijft gelden: " + e.Message);
            IsOffline = true;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static Check? Load()
    {
        try
        {
            return ProtectedFile.Read(FilePath) is { } json ? JsonSerializer.Deserialize<Check>(json) : null;
        }
        catch (JsonException e)
        {
            Log.Info("Laatste abonnementscontrole onleesbaar: " + e.Message);
            return null;
        }
    }

    private sealed record Check(string UserId, string Status, DateTime? CurrentPeriodEnd, bool CancelAtPeriodEnd, DateTime VerifiedAt);
}
