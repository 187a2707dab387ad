/*
 * Keeps an optional app password as one PBKDF2-SHA256 record in the form
 * "v1:iterations:salt:hash", stored through ProtectedFile and cached in memory. Verify splits the
 * record and rehashes the candidate with the record's own parameters. Set only replaces the cached
 * record after reading the saved file back. Set and Clear both raise Changed so listeners can
 * update. IsRequired ties the password to whether an Account session exists.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObbeVan.Services;

internal static class AppPassword
{
    public const int MinLength = 4;
    private const int Iterations = 200_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    private static readonly string FilePath = ProtectedFile.PathFor("password.dat");
    /// <summary>
    /// Read once when the type is first used, and null means no password; afterwards only Set and
    /// Clear change it.
    /// </summary>
    private static string? _stored = ProtectedFile.Read(FilePath);

    public static event EventHandler? Changed;

    public static bool IsSet => _stored is not null;

    /// <summary>
    /// Once Account has started, its live sign-in state decides; before that, the stored session
    /// decides.
    /// </summary>
    public static bool IsRequired => IsSet && (Account.Instance.IsStarted ? Account.Instance.IsSignedIn : Account.HasStoredSession);

    public static bool Verify(string password)
    {
        // With no password stored, any input passes, so callers need not test IsSet first.
        if (_stored is null)
            return true;
        var parts = _stored.Split(':');
        // A record that does not match the expected format rejects every password instead of
        // unlocking.
        if (parts.Length != 4 || parts[0] != "v1" || !int.TryParse(parts[1], out var iterations))
            return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            // The record's own iteration count and hash length are used, so a record written with
            // a different count still verifies after Iterations changes.
            var candidate = Hash(password, salt, iterations, expected.Length);
            // Compares in constant time for equal lengths and returns false when the lengths
            // differ.
            return CryptographicOperations.FixedTimeEquals(candidate, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static bool Set(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Hash(password, salt, Iterations, HashSize);
        var value = $"v1:{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
        ProtectedFile.Write(FilePath, value);
        if (ProtectedFile.Read(FilePath) != value)
            return false;  // niet kunnen opslaan: vergrendelen zou dan nooit meer opheffen
        // The cache and event are reached only after the read-back matched, so a failed save
        // leaves the previous state in effect.
        _stored = value;
        Log.Info("Wachtwoord ingesteld.");
        // The sender is null because the class is static.
        Changed?.Invoke(null, EventArgs.Empty);
        return true;
    }

    public static void Clear()
    {
        ProtectedFile.Delete(FilePath);
        _stored = null;
        Log.Info("Wachtwoord verwijderd.");
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static byte[] Hash(string password, byte[] salt, int iterations, int size) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations,
            HashAlgorithmName.SHA256, size);
}
