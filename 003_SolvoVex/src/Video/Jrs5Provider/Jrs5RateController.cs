/*
 * Picks the next bitrate and frame rate from transport feedback: high loss or latency cuts both
 * sharply, moderate trouble cuts gently, and a clean link follows the padded estimate.
 */
using SolvoVex.Video.Contracts;
using System;

namespace SolvoVex.Video.Jrs5Provider;

internal sealed class Jrs5RateController : IVideoRateController
{
    public VideoEncodeOptions Update(
        VideoEncodeOptions current,
        VideoTransportFeedback feedback)
    {
        current.Validate();
        feedback.Validate();

        // The floor is 1.5 times the pixel count, clamped to 512,000–8,000,000; e.g. 1920x1080
        // gives 3,110,400.
        long minimum = Math.Clamp(
            checked((long)current.Dimensions.Width * current.Dimensions.Height * 3L) / 2,
            512_000,
            8_000_000);
        var congested = feedback.PacketLossRatio >= 0.10 ||
                        feedback.RoundTripTime >= TimeSpan.FromMilliseconds(300);
        var degraded = feedback.PacketLossRatio >= 0.03 ||
                       feedback.RoundTripTime >= TimeSpan.FromMilliseconds(150);

        // A positive estimate gains 30% headroom, capped at 200,000,000; zero or less keeps the
        // current bitrate.
        var available = feedback.EstimatedAvailableBitrateBitsPerSecond > 0
            ? checked((long)Math.Min(
                200_000_000,
                feedback.EstimatedAvailableBitrateBitsPerSecond * 1.30))
            : current.BitrateBitsPerSecond;
        long target = congested
            ? checked((long)(Math.Min(current.BitrateBitsPerSecond, available) * 0.60))
            : degraded
                ? checked((long)(Math.Min(current.BitrateBitsPerSecond, available) * 0.80))
                : available;
        target = Math.Clamp(target, minimum, 200_000_000);

        // With 30 fps: congested gives 15, degraded gives 22 (integer division), otherwise 32.
        int fps = congested
            ? Math.Max(5, current.FramesPerSecond / 2)
            : degraded
                ? Math.Max(10, current.FramesPerSecond * 3 / 4)
                : Math.Min(60, current.FramesPerSecond + 2);
        return current with { BitrateBitsPerSecond = target, FramesPerSecond = fps };
    }
}
