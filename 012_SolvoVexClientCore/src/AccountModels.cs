/*
 * Holds a sign-in token set with access expiry, plus a sign-in failure exception carrying an error
 * string.
 */
namespace SolvoVex.Client.Core;

public sealed record AccountTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAt);

public sealed class AccountLoginException(string error) : Exception("Account sign-in failed.")
{
    public string Error { get; } = error;
}
