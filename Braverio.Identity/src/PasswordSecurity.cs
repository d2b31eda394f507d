/*
 * Turns a password into a salted SHA-256 key-derivation hash and later checks a password against
 * the stored hash, salt and iteration count.
 */
using System.Security.Cryptography;

namespace Braverio.Identity;

/// <summary>
/// Результат хеширования пароля.
/// </summary>
public sealed class PasswordCredential
{
    /// <summary>
    /// Base64 text of 32 raw bytes when produced by Hash.
    /// </summary>
    public string Hash { get; set; }
    public string Salt { get; set; }
    public int Iterations { get; set; }
}

/// <summary>
/// PBKDF2 из системных средств .NET. Собственная реализация криптографии не
/// используется; параметры сохраняются вместе с хешом для будущей совместимости.
/// </summary>
public static class PasswordSecurity
{
    public const int DefaultIterations = 210000;

    public static PasswordCredential Hash(string password)
    {
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            throw new ArgumentException("Пароль должен содержать не менее 8 символов.", nameof(password));
        // A new random salt on each call means that hashing the same password twice gives
        // different values.
        var salt = RandomNumberGenerator.GetBytes(32);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, DefaultIterations, HashAlgorithmName.SHA256, 32);
        return new PasswordCredential { Hash = Convert.ToBase64String(hash), Salt = Convert.ToBase64String(salt), Iterations = DefaultIterations };
    }

    public static bool Verify(string password, string hashValue, string saltValue, int iterations)
    {
        // Missing values or a non-positive count return false instead of throwing. Malformed
        // Base64 still throws FormatException.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hashValue) || string.IsNullOrEmpty(saltValue) || iterations < 1) return false;
        var expected = Convert.FromBase64String(hashValue);
        // Derives as many bytes as the stored hash holds, then compares them in time that does not
        // depend on where they differ.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(saltValue), iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }
}
