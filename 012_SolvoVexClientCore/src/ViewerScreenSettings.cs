/*
 * Sends screen quality and height requests one at a time, and waits up to 15 seconds for the
 * response carrying the matching request number, with all state guarded by one lock. Receive
 * updates Current from responses and completes the waiter. Detach cancels any wait and blocks
 * further requests.
 */
using SolvoVex.Contracts;
using System.IO;

namespace SolvoVex.Client.Core;

public sealed class ViewerScreenSettings
{
	private readonly Func<byte[], CancellationToken, Task> _send;
	private readonly CancellationToken _lifetime;
	private readonly object _gate = new();
	private uint _request;
	private TaskCompletionSource<ScreenSettingsPacket>? _pending;
	private bool _detached;

	public ViewerScreenSettings(Func<byte[], CancellationToken, Task> send, CancellationToken lifetime)
	{
		_send = send;
		_lifetime = lifetime;
		// Default settings, kept until a response replaces them.
		Current = new(2, 0, ScreenQualityMode.Balanced, 0);
	}

	public ScreenSettingsPacket Current { get; private set; }
	public bool Pending { get { lock (_gate) return _pending is not null; } }

	public async Task ApplyAsync(ScreenQualityMode quality, int height)
	{
		byte[] packet;
		TaskCompletionSource<ScreenSettingsPacket> completion;
		lock (_gate)
		{
			if (_pending is not null) throw new InvalidOperationException("Screen settings are still being applied.");
			if (_detached) throw new InvalidOperationException("Screen settings are no longer available.");
			// Request numbers start at 1, and checked throws on overflow rather than wrapping to
			// 0, which Receive treats as unsolicited.
			packet = new ScreenSettingsPacket(1, checked(++_request), quality, height).Encode();
			completion = _pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
		}
		try
		{
			await _send(packet, _lifetime).ConfigureAwait(false);
			// A timeout or lifetime cancellation throws out of ApplyAsync, and Detach cancels this
			// wait.
			await completion.Task.WaitAsync(TimeSpan.FromSeconds(15), _lifetime).ConfigureAwait(false);
		}
		finally
		{
			lock (_gate)
				if (_pending == completion) _pending = null;
		}
	}

	/// <summary>The session lost control (as ViewerDisplaySelection.Detach): a pending change ends, none is sent any more.</summary>
	public void Detach()
	{
		TaskCompletionSource<ScreenSettingsPacket>? pending;
		lock (_gate) { _detached = true; pending = _pending; _pending = null; }
		pending?.TrySetCanceled();
	}

	public void Receive(ReadOnlySpan<byte> bytes)
	{
		var value = ScreenSettingsPacket.Decode(bytes, accepted: true);
		lock (_gate)
		{
			// Request 0 becomes Current only before any request was sent. A number above the last
			// one sent throws, and older replies or replies with no waiter are dropped. For
			// example, with _request at 3, reply 2 is ignored and reply 4 throws.
			if (value.Request == 0)
			{
				if (_request == 0) Current = value;
				return;
			}
			else if (value.Request > _request) throw new InvalidDataException("Unrequested screen settings response.");
			else if (value.Request != _request || _pending is null) return;
			else Current = value;
			_pending?.TrySetResult(value);
		}
	}
}
