using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Belrenor.Protocol;

/// <summary>
/// Direct-access password records: a PBKDF2 (SHA-256) hash with a fresh random salt, stored as
/// <c>pbkdf2-sha256$&lt;iterations&gt;$&lt;salt base64&gt;$&lt;hash base64&gt;</c>. The password
/// itself is never stored.
/// </summary>
public static class DirectAccessAuth
{
    private const string Scheme = "pbkdf2-sha256";
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string CreatePasswordRecord(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return string.Join('$', Scheme, Iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    /// <summary>
    /// True with the record's parts for a record in the form CreatePasswordRecord writes; false,
    /// without throwing, for a null, empty or malformed one.
    /// </summary>
    public static bool TryParseRecord(string? record, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0;
        salt = hash = Array.Empty<byte>();
        var parts = record?.Split('$');
        if (parts is not { Length: 4 } || parts[0] != Scheme ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count <= 0)
        {
            return false;
        }

        try
        {
            var saltBytes = Convert.FromBase64String(parts[2]);
            var hashBytes = Convert.FromBase64String(parts[3]);
            if (saltBytes.Length == 0 || hashBytes.Length == 0)
            {
                return false;
            }

            (iterations, salt, hash) = (count, saltBytes, hashBytes);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
