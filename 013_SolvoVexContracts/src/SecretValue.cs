using System.Security.Cryptography;
using System.Text;

namespace SolvoVex.Contracts;

public static class SecretValue
{
    /// <summary>
    /// Compares the UTF-8 bytes in constant time for equal lengths; null equals only null.
    /// </summary>
    public static bool FixedTimeEquals(string? left, string? right)
    {
        if (left is null || right is null) return left is null && right is null;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
    }

    /// <summary>
    /// Random bytes as unpadded Base64Url, so 24 bytes give 32 characters of [A-Za-z0-9_-].
    /// </summary>
    public static string CreateToken(int bytes = 32)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytes);
        var value = RandomNumberGenerator.GetBytes(bytes);
        try { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        finally { CryptographicOperations.ZeroMemory(value); }
    }
}
