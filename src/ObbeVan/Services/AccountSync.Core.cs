using System.Text.Json;

namespace ObbeVan.Services;

internal sealed partial class AccountSync
{
    /// One check against the account: without an account the link is forgotten; without a row this computer's
    /// settings become it; otherwise this computer's state is published and the site lists are merged, again when
    /// the row changed in between, up to MaxAttempts times. Then it listens for changes made elsewhere.
    private async Task SyncCoreAsync()
    {
        try
        {
            if (await AuthAsync() is not { } auth)
            {
                // Still signed in but without a session (offline, or it ran out): the link waits for the next sign-in.
                if (!Account.Instance.IsSignedIn) Forget();
                return;
            }

            var done = false;
            for (var attempt = 0; attempt < MaxAttempts && !done; attempt++)
                done = await FetchRowAsync(auth) is { } row ? await PublishAsync(auth, row) : await InsertAsync(auth);

            if (Account.Instance.Client is { } client) await ListenAsync(client, auth.UserId);
            if (!done)
            {
                Log.Info($"Het account veranderde {MaxAttempts} keer tijdens de controle, de volgende controle probeert het opnieuw.");
                return;
            }

            _lastSync = DateTime.UtcNow;
            if (_failing) Log.Info("Het account is weer bereikbaar: de koppeling is bijgewerkt.");
            _failing = false;
        }
        catch (Exception ex) when (Account.IsServiceError(ex) || ex is JsonException)
        {
            // Logged once, and the recovery once, however many checks fail in between.
            if (!_failing) Log.Info("Kon het account niet bijwerken, het wordt opnieuw geprobeerd: " + ex.Message);
            _failing = true;
        }
    }
}
