/*
 * Classifies each incoming viewer packet by trying decoders in a fixed order, and hands video
 * control packets and fragments to the optional video session. It also decides whether screen
 * frames are presented, and it limits key-frame recovery requests to one per second using the
 * injected millisecond clock.
 */
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Transport;
using System.Diagnostics;
using System.IO;

namespace SolvoVex.Client.Core;

/// <summary>
/// Only the member matching Kind is set; Control carries none, and Surface is nullable.
/// </summary>
public sealed record DecodedViewerPacket(ViewerPacketKind Kind, TimeSpan ParseElapsed, ScreenPacket? Screen = null, FramePacket? Legacy = null, VideoFrameSurface? Surface = null);
public sealed class ViewerProtocolSession
{
	private readonly RoyaltyFreeVideoViewerSession? _video;
	private readonly Func<long> _clock;
	private long _nextRecovery;

	public ViewerProtocolSession(RoyaltyFreeVideoViewerSession? video = null, Func<long>? clock = null)
	{
		_video = video;
		_clock = clock ?? (() => Environment.TickCount64);
	}

	public async ValueTask<DecodedViewerPacket> DecodeAsync(ReadOnlyMemory<byte> packet, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		var started = Stopwatch.GetTimestamp();
		// Video control and fragment forms are tried first, and only when a video session exists.
		// Without one, such packets fall through to screen and legacy decoding and throw if
		// neither matches.
		if (_video is not null && ViewVideoControlPacket.TryDecode(packet.Span, out var control))
		{
			await _video.ProcessControlAsync(packet, ct).ConfigureAwait(false);
			return new(ViewerPacketKind.Control, Stopwatch.GetElapsedTime(started));
		}
		if (_video is not null && VideoTransportFragment.TryDecode(packet, out _))
		{
			var surface = await _video.ProcessFragmentAsync(packet, ct).ConfigureAwait(false);
			return new(ViewerPacketKind.Video, Stopwatch.GetElapsedTime(started), Surface: surface);
		}
		if (ScreenPacket.TryDecode(packet.Span, out var screen))
			return new(ViewerPacketKind.Screen, Stopwatch.GetElapsedTime(started), Screen: screen);
		if (FramePacket.TryDecode(packet.Span, out var legacy))
			return new(ViewerPacketKind.Legacy, Stopwatch.GetElapsedTime(started), Legacy: legacy);
		throw new InvalidDataException(LanguageCatalog.Text("desktop.errorInvalidFrame"));
	}
	/// <summary>
	/// Without a video session every frame is presented.
	/// </summary>
	public bool ShouldPresent(ScreenPacket packet) => _video?.ShouldPresentJrs4(packet) ?? true;
	public bool ShouldPresentLegacy => _video?.ShouldPresentLegacyJrs4Frame() ?? true;
	public bool ShouldRequestRecovery(ScreenPacket packet, bool applied, bool awaitingKeyFrame)
	{
		// An applied key frame resets the throttle, so the next loss can request recovery at once.
		if (applied && packet.Kind == ScreenPacketKind.KeyFrame) _nextRecovery = 0;
		// A request is made only while a key frame is awaited and the frame wasn't applied. For
		// example, a call at clock 5000 returns true and sets 6000, so a call at 5500 returns
		// false and one at 6000 returns true.
		if (applied || !awaitingKeyFrame || _clock() < _nextRecovery) return false;
		_nextRecovery = _clock() + 1000;
		return true;
	}
}
