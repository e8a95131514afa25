using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// What a viewer keeps to authenticate again to the same host after a handoff or a dropped
/// connection: the locator, the broker root pin, the requested capabilities and the password,
/// with the client core's reconnect policy deciding the retry delays. Forbid ends all retries.
/// </summary>
internal sealed class ViewerRecoveryCredential(string locator, string rootPin, RemoteCapability requested, string password) : IDisposable
{
    private readonly ViewerReconnectPolicy _policy = new();
    private string? _password = password;
    private volatile bool _forbidden;

    public string Locator { get; } = locator;

    public string RootPin { get; } = rootPin;

    public RemoteCapability Requested { get; } = requested;

    /// <summary>The next attempt goes to the host's service session rather than the user's.</summary>
    public bool ToService { get; set; }

    public bool ContinuityRequested { get; set; }

    /// <summary>The last attempt ended with the network interrupted rather than the peer closing.</summary>
    public bool NetworkEvidence { get; set; }

    public bool Forbidden => _forbidden;

    public void Forbid() => _forbidden = true;

    public string Open() => _password ?? throw new ObjectDisposedException(nameof(ViewerRecoveryCredential));

    public void NewAttempt() => NetworkEvidence = false;

    /// <summary>A frame was shown: the connection counts as established for the reconnect policy.</summary>
    public void Presented() => _policy.Connected(Environment.TickCount64);

    /// <summary>Milliseconds to wait before authenticating again; 0 for no retry.</summary>
    public int RetryDelay(ConnectionFailure failure, bool stopped)
        => _policy.NextDelay(Environment.TickCount64, failure, authorizedCredential: _password is not null, stopped, _forbidden);

    public void Dispose()
    {
        _forbidden = true;
        _password = null;
    }
}
