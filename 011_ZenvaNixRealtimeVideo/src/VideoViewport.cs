/*
 * Places a source image centred in a viewport, either at native size or scaled to fit while
 * keeping its aspect ratio, and maps viewport points back to source pixels. BgraSurfaceCopy copies
 * BGRA rows between buffers whose strides may differ. It copies either every row or only damaged
 * rectangles, after checking sizes and overlap.
 */
namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Aspect-preserving placement and source-pixel coordinate mapping.
/// </summary>
public sealed record VideoViewport {
  /// <summary>
  /// Instances come only from Create, which validates every field.
  /// </summary>
  private VideoViewport() {
  }

  public double X { get; private init; }
  public double Y { get; private init; }
  public double Width { get; private init; }
  public double Height { get; private init; }
  private int SourceWidth { get; init; }
  private int SourceHeight { get; init; }
  private double ViewportWidth { get; init; }
  private double ViewportHeight { get; init; }

  public static VideoViewport Create(
    int sourceWidth,
    int sourceHeight,
    double viewportWidth,
    double viewportHeight,
    bool fit) {
    if (sourceWidth < 1 || sourceHeight < 1) {
      throw new ArgumentOutOfRangeException(nameof(sourceWidth));
    }

    if (!double.IsFinite(viewportWidth) || !double.IsFinite(viewportHeight)
                                        || viewportWidth <= 0
                                        || viewportHeight <= 0) {
      throw new ArgumentOutOfRangeException(nameof(viewportWidth));
    }

    // Without fit the image keeps its source size, so it can exceed the viewport and X or Y turn
    // negative.
    double width = sourceWidth;
    double height = sourceHeight;

    if (fit) {
      // The smaller scale factor wins, so both sides fit. For 1920×1080 into 800×600, 0.4167 is
      // less than 0.5556, giving width 800, height 450, X 0 and Y 75.
      if (viewportWidth / sourceWidth <= viewportHeight / sourceHeight) {
        width = viewportWidth;
        height = viewportWidth * ((double)sourceHeight / sourceWidth);
      } else {
        height = viewportHeight;
        width = viewportHeight * ((double)sourceWidth / sourceHeight);
      }
    }

    // Catches scaled sizes that overflow to infinity or underflow to zero from extreme viewport
    // values.
    if (!double.IsFinite(width) || !double.IsFinite(height)
                                || width <= 0 || height <= 0) {
      throw new ArgumentOutOfRangeException(nameof(viewportWidth));
    }

    return new VideoViewport {
      X = (viewportWidth - width) / 2,
      Y = (viewportHeight - height) / 2,
      Width = width,
      Height = height,
      SourceWidth = sourceWidth,
      SourceHeight = sourceHeight,
      ViewportWidth = viewportWidth,
      ViewportHeight = viewportHeight
    };
  }

  /// <summary>
  /// Rejects letterbox interaction unless clamping is explicit.
  /// </summary>
  public bool TryMapInput(
    double x,
    double y,
    out int sourceX,
    out int sourceY,
    bool clamp = false) {
    // Every false return leaves both outputs at zero.
    sourceX = sourceY = 0;

    if (!double.IsFinite(x) || !double.IsFinite(y)) {
      return false;
    }

    // Clamping skips all bounds checks, so letterbox or outside points snap to the nearest edge
    // pixel. With the 800×600 example, y = 10 gives floor(-65 × 1080 / 450) = -156, which clamps
    // to 0.
    if (clamp) {
      sourceX = (int)Math.Clamp(
        Math.Floor((x - this.X) * this.SourceWidth / this.Width),
        0,
        this.SourceWidth - 1);
      sourceY = (int)Math.Clamp(
        Math.Floor((y - this.Y) * this.SourceHeight / this.Height),
        0,
        this.SourceHeight - 1);
      return true;
    }

    // The point must lie inside both the viewport and the drawn image, with start edges inclusive
    // and end edges exclusive.
    if (x < 0 || y < 0 || x >= this.ViewportWidth || y >= this.ViewportHeight
        || x < this.X || y < this.Y || x >= this.X + this.Width
        || y >= this.Y + this.Height) {
      return false;
    }

    // Offsets here are non-negative, so truncation equals floor. Min keeps floating rounding from
    // reaching SourceWidth; for example, x = 799.9 maps to 1919.76, giving 1919.
    sourceX = Math.Min(
      this.SourceWidth - 1,
      (int)((x - this.X) * this.SourceWidth / this.Width));
    sourceY = Math.Min(
      this.SourceHeight - 1,
      (int)((y - this.Y) * this.SourceHeight / this.Height));
    return true;
  }
}

/// <summary>
/// Copies either a complete BGRA surface or only damaged rectangles.
/// </summary>
public static class BgraSurfaceCopy {
  /// <summary>
  /// Returns the byte count logically updated in the destination.
  /// </summary>
  public static long Copy(
    BgraSurfaceDescriptor source,
    ReadOnlySpan<byte> pixels,
    Span<byte> destination,
    int destinationStride,
    SurfaceDamage damage) {
    const int bytesPerPixel = 4;

    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(damage);
    damage.ValidateFor(source);

    if (pixels.Length < source.ByteLength) {
      throw new ArgumentException("Incomplete source.", nameof(pixels));
    }

    // A destination row must hold a full pixel row, but its stride can differ from the source
    // stride.
    if (destinationStride < checked(source.Width * bytesPerPixel)) {
      throw new ArgumentOutOfRangeException(nameof(destinationStride));
    }

    // Uses stride times height, so the last destination row must include its padding as well.
    if (destination.Length < checked(destinationStride * source.Height)) {
      throw new ArgumentException("Incomplete destination.", nameof(destination));
    }

    // Any shared memory between the two spans is rejected before any row is written.
    if (pixels.Overlaps(destination)) {
      throw new ArgumentException(
        "Source and destination must not overlap.",
        nameof(destination));
    }

    // Copies Width × 4 bytes per row and leaves padding bytes untouched on both sides. The count
    // covers pixels only, so 1920×1080 returns 8294400.
    if (damage.IsFullFrame) {
      for (int row = 0; row < source.Height; row++) {
        pixels.Slice(row * source.Stride, source.Width * bytesPerPixel)
          .CopyTo(destination.Slice(row * destinationStride));
      }

      return (long)source.Width * source.Height * bytesPerPixel;
    }

    long updated = 0;

    // Each rectangle is copied row by row at the same X offset in both buffers. Overlapping
    // rectangles are copied and counted again, so the total can exceed the surface's pixel bytes.
    foreach (DamageRectangle r in damage.Rectangles) {
      for (int row = r.Y; row < r.Y + r.Height; row++) {
        pixels.Slice(
            row * source.Stride + (r.X * bytesPerPixel),
            r.Width * bytesPerPixel)
          .CopyTo(destination.Slice(
            row * destinationStride + (r.X * bytesPerPixel)));
      }

      updated += (long)r.Width * r.Height * bytesPerPixel;
    }

    return updated;
  }
}
