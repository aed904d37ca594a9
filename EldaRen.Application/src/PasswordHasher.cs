/*
 * Hashes passwords with a random salt using PBKDF2-SHA256, and checks them by re-deriving with the
 * stored salt. The result is stored as a version tag, the Base64 salt and the Base64 hash, joined
 * by dots. Verify compares in constant time.
 */
using System.Security.Cryptography;

namespace EldaRen.Application;

/// <summary>PBKDF2 password hashing in the format v1.&lt;salt&gt;.&lt;hash&gt;.</summary>
public static class PasswordHasher
{
    /// <summary>
    /// The iteration count is not stored in the hash string, so changing it makes every existing
    /// hash fail Verify.
    /// </summary>
    private const int Iterations = 100000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return "v1." + Convert.ToBase64String(salt) + "." + Convert.ToBase64String(hash);
    }

    public static bool Verify(string password, string stored)
    {
        try
        {
            string[] parts = (stored ?? string.Empty).Split('.');
            if (parts.Length != 3 || parts[0] != "v1") return false;
            byte[] salt = Convert.FromBase64String(parts[1]);
            byte[] expected = Convert.FromBase64String(parts[2]);
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch
        {
            // Malformed Base64 in either part is reported as a failed match rather than an
            // exception.
            return false;
        }
    }
}
