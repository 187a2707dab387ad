using System.Drawing;
using System.Net.Http;
using Supabase.Gotrue;

namespace ObbeVan.Services;

/// <summary>
/// What an account looks like: the name and picture the sign-in provider
/// reported, and the subscription plan.
/// </summary>
///
/// <remarks>
/// The provider may call the same thing by either of two keys, so lookups
/// take both.
/// </remarks>
internal static class AccountProfile
{
    /// <summary>
    /// A timed-out download surfaces as TaskCanceledException and yields no picture.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Downloads each picture once per process. A download in flight is shared
    /// by waiting on it.
    /// </summary>
    private static readonly Dictionary<string, Task<Image?>> Pictures = new(StringComparer.Ordinal);

    /// <summary>
    /// Name the provider reports, empty when it reports none.
    /// </summary>
    public static string Name => Metadata("full_name", "name") ?? string.Empty;

    /// <summary>
    /// Picture URL the provider reports, or null when it reports none.
    /// </summary>
    public static string? AvatarUrl => Metadata("avatar_url", "picture");

    /// <summary>
    /// The plan shown for the account: "Premium" while the subscription is
    /// active, "Free Plan" once a status is known, null until then.
    /// </summary>
    public static string? PlanLabel
    {
        get
        {
            var subscription = Subscription.Instance;
            if (subscription.IsActive)
            {
                return "Premium";
            }

            // A null Status means the subscription is not known yet, so no label is shown rather
            // than a wrong "Free Plan".
            return subscription.Status != null ? "Free Plan" : null;
        }
    }

    /// <summary>
    /// Two-letter initials from the name, falling back to the first letter of
    /// the e-mail while the name is unknown, and to "?" when both are empty.
    /// </summary>
    public static string Initials(string name, string email)
    {
        // Example: "  ada  de vries " gives ["ada", "de", "vries"], which becomes "AV". Middle
        // words are skipped, and a single word gives one letter.
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var initials = parts.Length switch
        {
            0 => string.Empty,
            1 => parts[0][..1],
            _ => parts[0][..1] + parts[^1][..1],
        };

        if (initials.Length == 0 && email.Length > 0)
        {
            initials = email[..1];
        }

        return initials.Length == 0 ? "?" : initials.ToUpperInvariant();
    }

    /// <summary>
    /// Downloads a picture once per process. Null when the picture could not
    /// be fetched.
    /// </summary>
    public static Task<Image?> LoadPictureAsync(string url)
    {
        if (!Pictures.TryGetValue(url, out var picture))
        {
            picture = DownloadAsync(url);
            Pictures[url] = picture;
        }

        return picture;
    }

    private static async Task<Image?> DownloadAsync(string url)
    {
        try
        {
            // The whole picture is buffered in memory before decoding.
            using var data = new MemoryStream(await Http.GetByteArrayAsync(url));

            // The image reads from the stream lazily; a copy detaches it from
            // the stream before either is disposed.
            using var loaded = Image.FromStream(data);
            // The copy detaches the image from the stream. Returning `loaded` itself would leave
            // an image whose stream is already disposed.
            return new Bitmap(loaded);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or ArgumentException or InvalidOperationException)
        {
            Log.Info("Profielfoto niet geladen: " + e.Message);
            return null;
        }
    }

    private static string? Metadata(params string[] keys)
    {
        // Reads the library's current user, not the remembered account. Name and picture stay
        // empty until a session exists.
        var metadata = Account.Instance.Client?.Auth.CurrentUser?.UserMetadata;
        if (metadata == null)
        {
            return null;
        }

        foreach (var key in keys)
        {
            // Keys are tried in order, so "full_name" wins over "name", and blank values are
            // passed over.
            if (metadata.TryGetValue(key, out var value)
                && value?.ToString() is { } text
                && !string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }

        return null;
    }
}
