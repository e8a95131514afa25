/*
 * Defines the damage data for a video frame. VideoStreamEpoch is a nonzero counter that steps up
 * by one and refuses to wrap. The two rectangle structs describe dirty regions and copied regions.
 * VideoFrameDamage.Validate checks both rectangle lists against the frame dimensions. It throws on
 * the first bad list or rectangle and otherwise returns the same instance, so it can be chained
 * after construction.
 */
using System;
using System.Collections.Generic;

namespace SolvoVex.Video.Contracts;

public readonly record struct VideoStreamEpoch
{
    public VideoStreamEpoch(ulong value)
    {
        // Zero is rejected, so a constructed epoch is at least 1; default(VideoStreamEpoch) skips
        // this constructor and still has Value 0.
        if (value == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        Value = value;
    }

    public ulong Value { get; }

    /// <summary>
    /// At ulong.MaxValue this throws instead of wrapping to 0, which the constructor would reject
    /// anyway.
    /// </summary>
    public VideoStreamEpoch Next() =>
        Value == ulong.MaxValue
            ? throw new InvalidOperationException("Video epoch space is exhausted.")
            : new VideoStreamEpoch(Value + 1);
}

public readonly record struct VideoDamageRectangle(
    int X,
    int Y,
    int Width,
    int Height);

public readonly record struct VideoCopyRectangle(
    int SourceX,
    int SourceY,
    int X,
    int Y,
    int Width,
    int Height);

public sealed record VideoFrameDamage(
    IReadOnlyList<VideoDamageRectangle> DirtyRectangles,
    IReadOnlyList<VideoCopyRectangle> CopyRectangles)
{
    /// <summary>
    /// The limit applies to each list separately, so one frame may carry up to 4096 dirty and 4096
    /// copy rectangles.
    /// </summary>
    public const int MaxRectangles = 4096;

    public VideoFrameDamage Validate(VideoDimensions dimensions)
    {
        ArgumentNullException.ThrowIfNull(dimensions);
        if (DirtyRectangles is null || CopyRectangles is null ||
            DirtyRectangles.Count > MaxRectangles ||
            CopyRectangles.Count > MaxRectangles)
        {
            throw new ArgumentException("Invalid video damage metadata.");
        }

        foreach (var rectangle in DirtyRectangles)
        {
            ValidateRectangle(
                rectangle.X,
                rectangle.Y,
                rectangle.Width,
                rectangle.Height,
                dimensions);
        }
        foreach (var rectangle in CopyRectangles)
        {
            ValidateRectangle(
                rectangle.X,
                rectangle.Y,
                rectangle.Width,
                rectangle.Height,
                dimensions);
            // A copy rectangle is checked twice, once at its destination and once at its source,
            // and both checks use the shared Width and Height.
            ValidateRectangle(
                rectangle.SourceX,
                rectangle.SourceY,
                rectangle.Width,
                rectangle.Height,
                dimensions);
        }

        return this;
    }

    private static void ValidateRectangle(
        int x,
        int y,
        int width,
        int height,
        VideoDimensions dimensions)
    {
        // The sums are widened to long so that x plus width cannot overflow int; for example
        // int.MaxValue plus 1 gives 2147483648 and fails. A rectangle may end exactly on the edge:
        // x=1820 with width=100 on a 1920-wide frame passes.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 ||
            (long)x + width > dimensions.Width ||
            (long)y + height > dimensions.Height)
        {
            throw new ArgumentException("Video damage rectangle is outside the frame.");
        }
    }
}
