/*
 * Validates the geometry of a BGRA surface, records which rectangles of it changed, copies its
 * pixels into a pooled buffer owned by one frame object, and decides whether each new frame is
 * accepted and whether it needs a full redraw. A descriptor is built and checked first.
 * SurfaceDamage.Create bounds rectangles against that descriptor. OwnedBgraFrame.CopyFrom checks
 * the damage against the descriptor before it rents and copies. FrameAcceptanceTracker keeps the
 * last accepted descriptor under a lock and orders frames by generation, then sequence.
 */
namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Immutable BGRA surface contract; stride can exceed width * 4.
/// </summary>
public sealed record BgraSurfaceDescriptor {
  public BgraSurfaceDescriptor(
    int width,
    int height,
    int stride,
    long generation,
    long sequence,
    int maximumDimension = 8192) {
    // maximumDimension is itself capped at 32768, so the width and height checks always have a
    // bounded ceiling.
    if (maximumDimension is < 1 or > 32768) {
      throw new ArgumentOutOfRangeException(nameof(maximumDimension));
    }

    if (width is < 1 || width > maximumDimension) {
      throw new ArgumentOutOfRangeException(nameof(width));
    }

    if (height is < 1 || height > maximumDimension) {
      throw new ArgumentOutOfRangeException(nameof(height));
    }

    // The checked multiply throws instead of wrapping. Stride may include row padding: width 100
    // needs at least 400, but 512 is allowed.
    if (stride < checked(width * 4)) {
      throw new ArgumentOutOfRangeException(nameof(stride));
    }

    if (generation < 0) {
      throw new ArgumentOutOfRangeException(nameof(generation));
    }

    if (sequence < 0) {
      throw new ArgumentOutOfRangeException(nameof(sequence));
    }

    this.Width = width;
    this.Height = height;
    this.Stride = stride;
    this.Generation = generation;
    this.Sequence = sequence;
    // Counts every row at full stride, padding included. For example, stride 512 and height 10
    // give 5120. Checked, so a stride times height past int range throws.
    this.ByteLength = checked(stride * height);
  }

  public int Width { get; }
  public int Height { get; }
  public int Stride { get; }
  public long Generation { get; }
  public long Sequence { get; }
  public int ByteLength { get; }
}

/// <summary>
/// One inclusive-exclusive rectangle.
/// </summary>
public readonly record struct DamageRectangle(int X, int Y, int Width, int Height);

/// <summary>
/// Immutable dirty rectangle set.
/// </summary>
public sealed class SurfaceDamage {
  /// <summary>
  /// Only the dimensions are kept, so ValidateFor compares width and height alone, and a differing
  /// stride or generation still passes.
  /// </summary>
  private SurfaceDamage(
    BgraSurfaceDescriptor surface,
    bool full,
    DamageRectangle[] rectangles) {
    this.Width = surface.Width;
    this.Height = surface.Height;
    this.IsFullFrame = full;
    this.Rectangles = Array.AsReadOnly(rectangles);
  }

  public bool IsFullFrame { get; }
  public IReadOnlyList<DamageRectangle> Rectangles { get; }
  public int Width { get; }
  public int Height { get; }

  /// <summary>
  /// Builds a bounded damage set; overflow becomes full-frame damage.
  /// </summary>
  public static SurfaceDamage Create(
    BgraSurfaceDescriptor surface,
    IEnumerable<DamageRectangle>? rectangles,
    int maximumRectangles = 256) {
    ArgumentNullException.ThrowIfNull(surface);

    if (maximumRectangles is < 1 or > 4096) {
      throw new ArgumentOutOfRangeException(nameof(maximumRectangles));
    }

    // Null means the changed area is unknown and is treated as full-frame damage with an empty
    // list.
    if (rectangles is null) {
      return new SurfaceDamage(surface, true, []);
    }

    List<DamageRectangle> bounded = [];

    foreach (DamageRectangle r in rectangles) {
      // The sums are widened to long so that an X near int.MaxValue cannot wrap and slip past the
      // bounds check.
      if (r.X < 0 || r.Y < 0 || r.Width < 1 || r.Height < 1
          || (long)r.X + r.Width > surface.Width
          || (long)r.Y + r.Height > surface.Height) {
        throw new ArgumentOutOfRangeException(
          nameof(rectangles),
          "Damage must lie inside the surface.");
      }

      // The first rectangle beyond the limit collapses the whole set to full-frame damage. With
      // the default of 256, a 257th rectangle does this, and later rectangles are never enumerated
      // or validated.
      if (bounded.Count == maximumRectangles) {
        return new SurfaceDamage(surface, true, []);
      }

      bounded.Add(r);
    }

    // An empty, non-null sequence gives partial damage with zero rectangles, so
    // BgraSurfaceCopy.Copy updates nothing and returns 0.
    return new SurfaceDamage(surface, false, [.. bounded]);
  }

  public void ValidateFor(BgraSurfaceDescriptor surface) {
    ArgumentNullException.ThrowIfNull(surface);

    if (surface.Width != this.Width || surface.Height != this.Height) {
      throw new ArgumentException(
        "Damage dimensions differ from surface.",
        nameof(surface));
    }
  }
}

/// <summary>
/// Exclusively owns a pooled BGRA copy; double disposal is safe.
/// </summary>
public sealed class OwnedBgraFrame : IDisposable {
  private readonly System.Buffers.ArrayPool<byte> _pool;
  /// <summary>
  /// Null marks the frame as disposed. Pixels and Dispose both read it atomically.
  /// </summary>
  private byte[]? _buffer;

  private OwnedBgraFrame(
    BgraSurfaceDescriptor descriptor,
    SurfaceDamage damage,
    byte[] buffer,
    System.Buffers.ArrayPool<byte> pool) {
    this.Descriptor = descriptor;
    this.Damage = damage;
    this._buffer = buffer;
    this._pool = pool;
  }

  public BgraSurfaceDescriptor Descriptor { get; }
  public SurfaceDamage Damage { get; }

  /// <summary>
  /// The rented array may be longer than requested, so the view is cut to exactly ByteLength bytes.
  /// </summary>
  public ReadOnlyMemory<byte> Pixels =>
    (Volatile.Read(ref this._buffer)
      ?? throw new ObjectDisposedException(nameof(OwnedBgraFrame)))
    .AsMemory(0, this.Descriptor.ByteLength);

  public static OwnedBgraFrame CopyFrom(
    BgraSurfaceDescriptor descriptor,
    ReadOnlySpan<byte> pixels,
    SurfaceDamage damage,
    System.Buffers.ArrayPool<byte>? pool = null) {
    ArgumentNullException.ThrowIfNull(descriptor);
    ArgumentNullException.ThrowIfNull(damage);

    damage.ValidateFor(descriptor);

    // Longer input is accepted, and only the first ByteLength bytes are copied.
    if (pixels.Length < descriptor.ByteLength) {
      throw new ArgumentException("Incomplete surface.", nameof(pixels));
    }

    pool ??= System.Buffers.ArrayPool<byte>.Shared;
    byte[] destination = pool.Rent(descriptor.ByteLength);
    pixels[..descriptor.ByteLength].CopyTo(destination);
    return new OwnedBgraFrame(descriptor, damage, destination, pool);
  }

  public void Dispose() {
    // The exchange hands the buffer to exactly one caller, so repeated or concurrent Dispose calls
    // return it to the pool once. clearArray wipes the pixels before reuse.
    byte[]? buffer = Interlocked.Exchange(ref this._buffer, null);

    if (buffer is not null) {
      this._pool.Return(buffer, clearArray: true);
    }
  }
}

/// <summary>
/// Rejects replayed frames and reports when a full refresh is required.
/// </summary>
public sealed class FrameAcceptanceTracker {
  private readonly object _gate = new();
  private BgraSurfaceDescriptor? _last;

  /// <summary>
  /// Returns false when the descriptor is not strictly after the last accepted one in (generation,
  /// sequence) order. In that case the out flag is false.
  /// </summary>
  public bool TryAccept(
    BgraSurfaceDescriptor descriptor,
    out bool requireFullRefresh) {
    ArgumentNullException.ThrowIfNull(descriptor);

    lock (this._gate) {
      requireFullRefresh = false;

      if (this._last is not null
          && (descriptor.Generation < this._last.Generation
            || (descriptor.Generation == this._last.Generation
              && descriptor.Sequence <= this._last.Sequence))) {
        return false;
      }

      // A refresh is needed on the first frame, on a generation or geometry change, or on a
      // sequence gap. With the last at generation 3, sequence 10: sequence 11 gives false,
      // sequence 13 gives true, and generation 4 with sequence 0 is accepted with true.
      requireFullRefresh = this._last is null
        || descriptor.Generation != this._last.Generation
        || descriptor.Width != this._last.Width
        || descriptor.Height != this._last.Height
        || descriptor.Stride != this._last.Stride
        || descriptor.Sequence - this._last.Sequence != 1;

      this._last = descriptor;
      return true;
    }
  }

  /// <summary>
  /// After a reset, the next frame is accepted whatever its numbers and always requires a full
  /// refresh.
  /// </summary>
  public void Reset() {
    lock (this._gate) {
      this._last = null;
    }
  }
}
