/*
 * Holds the encode and decode option records, whose Validate methods check ranges and return the
 * same instance for chaining. Each throws one generic ArgumentException that does not name the
 * field that failed. Both delegate the profile check to VideoContractValidation.IsProfile.
 */
using System;

namespace SolvoVex.Video.Contracts;

public sealed record VideoEncodeOptions(
    VideoDimensions Dimensions,
    int FramesPerSecond,
    long BitrateBitsPerSecond,
    string Profile,
    bool LowLatency,
    bool ScreenContent,
    int MaximumQueuedFrames = 1)
{
    public VideoEncodeOptions Validate()
    {
        // The accepted ranges are 1 to 240 frames per second, a bitrate of 1 to 1,000,000,000 bits
        // per second, and one or two queued frames; Dimensions is only checked for null.
        if (Dimensions is null ||
            FramesPerSecond <= 0 || FramesPerSecond > 240 ||
            BitrateBitsPerSecond <= 0 || BitrateBitsPerSecond > 1_000_000_000 ||
            !VideoContractValidation.IsProfile(Profile) ||
            MaximumQueuedFrames is <= 0 or > 2)
        {
            throw new ArgumentException("Invalid video encode options.");
        }

        return this;
    }
}

public sealed record VideoDecodeOptions(
    VideoDimensions MaximumDimensions,
    string Profile,
    int MaximumQueuedFrames = 1)
{
    public VideoDecodeOptions Validate()
    {
        // MaximumDimensions is only checked for null, and the queue depth uses the same range of
        // one to two frames as encoding.
        if (MaximumDimensions is null ||
            !VideoContractValidation.IsProfile(Profile) ||
            MaximumQueuedFrames is <= 0 or > 2)
        {
            throw new ArgumentException("Invalid video decode options.");
        }

        return this;
    }
}
