/*
 * Computes reconnect backoff, where zero means don't retry. Retries happen only after a connection
 * was once established, for retryable reasons and with an authorized credential. A connection that
 * lasted 30 seconds resets the count.
 */
namespace SolvoVex.Client.Core;

public sealed class ViewerReconnectPolicy
{
	private long? _connectedAt;
	private bool _established;
	private int _attempts;
	public void Connected(long now) { _established = true; _connectedAt = now; }
	public int NextDelay(long now, ConnectionFailure reason, bool authorizedCredential, bool stopped, bool forbidden)
	{
		if (!_established || !authorizedCredential || stopped || forbidden || reason is not (ConnectionFailure.Unknown or ConnectionFailure.Temporary or ConnectionFailure.Maintenance or ConnectionFailure.Transport))
			return 0;
		if (_connectedAt is { } connectedAt && now >= connectedAt && now - connectedAt >= 30_000)
			_attempts = 0;
		_connectedAt = null;
		// Attempts 0, 1 and 2 give 1000, 2000 and 4000 ms, and the fourth returns 0. Clearing
		// _connectedAt means the reset can apply only once per connection.
		return _attempts >= 3 ? 0 : 1000 << _attempts++;
	}
	public static int HandoffPollDelay(long elapsedMilliseconds, bool oldRole = false)
		=> oldRole ? 1000 : elapsedMilliseconds < 2000 ? 100 : elapsedMilliseconds < 10_000 ? 250 : 1000;
}
