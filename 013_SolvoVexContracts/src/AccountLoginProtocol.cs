namespace SolvoVex.Contracts;

/// <summary>
/// Versioned contract constants for an authenticated account session.
/// </summary>
public static class AccountLoginProtocol
{
    /// <summary>
    /// Private credential grant for identity-only account authentication.
    /// </summary>
    public const string GrantType = "urn:solvovex:params:oauth:grant-type:account";

    /// <summary>The single public native-client application identifier.</summary>
    public const string ClientId = "solvovex-desktop";
}
