namespace ObbeVan.Services;

internal sealed partial class AccountSync
{
    private Task SyncCoreAsync() => throw new NotImplementedException("Account, subscription and account sync, against a Supabase stand-in");
}
