/*
 * Builds short-lived TURN relay credentials from a shared secret, and the relay can check them
 * without keeping any per-session state.
 */
using System.Security.Cryptography;
using System.Text;
namespace SolvoVex.Contracts;
public static class TurnRestCredentials
{
    public static TurnRelayCredentials Create(IEnumerable<string> urls,string sessionId,string sharedSecret,DateTimeOffset now,TimeSpan lifetime)
    {
        if(string.IsNullOrWhiteSpace(sessionId)||string.IsNullOrWhiteSpace(sharedSecret)||lifetime<=TimeSpan.Zero)throw new ArgumentException("Valid TURN REST inputs are required.");
        // For example, now = 1000 s and lifetime = 600 s give the username "1600:abc".
        var expires=now.Add(lifetime);var username=$"{expires.ToUnixTimeSeconds()}:{sessionId}";
        // The password is the Base64 HMAC-SHA1 of the username, keyed by the secret.
        var password=Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(sharedSecret),Encoding.UTF8.GetBytes(username)));
        // Drops blank URLs and removes duplicates ordinally, so the comparison is case-sensitive.
        return new(urls.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray(),username,password,expires);
    }
}
