/*
 * Keeps a client-side copy of a remote screen current from sequenced screen packets, drawing
 * through a backend that owns surfaces, image decoding and pixel copies. Apply validates each
 * packet, drops stale or out-of-order ones, and tracks whether a keyframe is needed before deltas
 * can be trusted; cursor packets only move the cursor. Image regions are all decoded before the
 * surface is touched, then drawn or copied in order. A keyframe's new surface replaces the old one
 * only after it is fully drawn.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public readonly record struct RemoteCursorState(int X, int Y, bool Visible);

public class ScreenFrameDecoder<TSurface, TImage> : IDisposable
    where TSurface : class, IDisposable
    where TImage : class, IDisposable
{
    private IScreenFrameBackend<TSurface, TImage> _backend;
    /// <summary>Starts with no surface, awaiting a keyframe.</summary>
    public ScreenFrameDecoder(IScreenFrameBackend<TSurface, TImage> backend) { _backend = backend; Reset(); }
    public TSurface? Surface { get; private set; }
    public RemoteCursorState Cursor { get; private set; }
    public long LastFrameSequence { get; private set; }
    public long LastVisualFrameSequence { get; private set; }
    public bool AwaitingKeyFrame { get; private set; }
    public void Reset() { Surface?.Dispose(); Surface = default; Cursor = new RemoteCursorState(-1, -1, false); LastFrameSequence = LastVisualFrameSequence = 0; AwaitingKeyFrame = true; }
    public bool Apply(ScreenPacket packet)
    {
        // Duplicates and older packets return false and change nothing.
        ValidatePacket(packet); if (packet.Sequence <= LastFrameSequence) return false;
        if (packet.Kind == ScreenPacketKind.Cursor)
        {
            // A cursor packet that skips a number, such as 12 after 10, is still applied. The
            // skipped packet may have been an image, so deltas are refused until the next
            // keyframe.
            if (LastFrameSequence != 0 && packet.Sequence != LastFrameSequence + 1) AwaitingKeyFrame = true;
            Cursor = new RemoteCursorState(packet.CursorX, packet.CursorY, packet.CursorVisible); LastFrameSequence = packet.Sequence; return true;
        }
        // Deltas need an unbroken chain: after 10, delta 12 is refused and a keyframe is required.
        // Keyframes are not checked against the previous sequence.
        if (packet.Kind == ScreenPacketKind.Delta && (AwaitingKeyFrame || packet.Sequence != LastFrameSequence + 1)) { AwaitingKeyFrame = true; return false; }
        var regions = new List<DecodedRegion>(packet.Regions.Count);
        // Decoding before drawing means a decode failure leaves the surface untouched; images
        // decoded so far are disposed and a keyframe is requested.
        try { foreach (var r in packet.Regions) regions.Add(r.Codec == ScreenRegionCodec.CopyRectangle ? new(r, default!) : new(r, _backend!.Decode(r))); }
        catch { foreach (var r in regions) r.Dispose(); AwaitingKeyFrame = true; throw; }
        TSurface? replacement = null; TSurface? target = Surface;
        if (packet.Kind == ScreenPacketKind.Keyframe) { replacement = _backend!.Create(packet.DesktopWidth, packet.DesktopHeight); target = replacement; }
        // A delta with no surface yet, or a packet whose desktop size differs from the target, is
        // dropped and forces a keyframe.
        if (target is null || _backend!.Size(target) != new Size(packet.DesktopWidth, packet.DesktopHeight)) { replacement?.Dispose(); foreach (var r in regions) r.Dispose(); AwaitingKeyFrame = true; return false; }
        byte[]? snapshot = null; IScreenFrameDrawing<TImage>? draw = null;
        try
        {
            // Taken once before any region is drawn, so every copy reads source pixels as they
            // were before this packet. The finally block returns it to ArrayPool<byte>.Shared.
            if (regions.Any(x => x.Region.Codec == ScreenRegionCodec.CopyRectangle)) snapshot = _backend!.RentSnapshot(target);
            foreach (var item in regions)
            {
                var r = item.Region; var bounds = new Rectangle(r.X, r.Y, r.Width, r.Height);
                if (r.Codec == ScreenRegionCodec.CopyRectangle)
                {
                    // Closes the open drawing session before a copy writes to the target; the next
                    // image region opens a new one.
                    draw?.Dispose(); draw = null;
                    var sourceX = BinaryPrimitives.ReadInt32BigEndian(r.Payload); var sourceY = BinaryPrimitives.ReadInt32BigEndian(r.Payload.AsSpan(4));
                    _backend!.CopySnapshotRegion(snapshot!, packet.DesktopWidth, target, bounds, sourceX, sourceY);
                }
                else
                {
                    draw ??= _backend!.BeginCopy(target);
                    draw.Draw(item.Image, bounds);
                }
            }
            draw?.Dispose(); draw = null;
            // The old surface is released only once the new one is fully drawn. On failure the
            // catch disposes the new one, and the old surface stays current.
            if (replacement is not null) { var old = Surface; Surface = replacement; replacement = null; old?.Dispose(); }
            AwaitingKeyFrame = false;
        }
        catch { replacement?.Dispose(); AwaitingKeyFrame = true; throw; }
        finally { draw?.Dispose(); if (snapshot is not null) ArrayPool<byte>.Shared.Return(snapshot); foreach (var r in regions) r.Dispose(); }
        LastFrameSequence = packet.Sequence; LastVisualFrameSequence = packet.Sequence;
        return true;
    }
    private static void ValidatePacket(ScreenPacket packet)
    {
        // Each side must be 1..16384 and the area at most 67,108,864 pixels: 16384×4096 passes,
        // 16384×4097 fails.
        if (packet.Sequence <= 0 || packet.DesktopWidth is <= 0 or > 16384 || packet.DesktopHeight is <= 0 or > 16384 ||
            (long)packet.DesktopWidth * packet.DesktopHeight > 67108864L || !Enum.IsDefined(packet.Kind) || packet.Regions is null || packet.Regions.Count > ScreenPacket.MaxRegions)
            throw new InvalidDataException("Ungültiges Bildschirm-Paket.");
        if (packet.Kind == ScreenPacketKind.Cursor)
        {
            if (packet.Regions.Count != 0 || (packet.CursorVisible && (packet.CursorX < 0 || packet.CursorY < 0 ||
                packet.CursorX >= packet.DesktopWidth || packet.CursorY >= packet.DesktopHeight))) throw new InvalidDataException("Ungültiges Cursor-Paket.");
            return;
        }
        if (packet.Regions.Count == 0) throw new InvalidDataException("Ein Bildpaket enthält keine Regionen.");
        foreach (var region in packet.Regions)
        {
            // Writing width > desktop - x instead of x + width > desktop cannot overflow, because
            // x is already non-negative.
            if (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 || region.Width > packet.DesktopWidth - region.X ||
                region.Height > packet.DesktopHeight - region.Y || region.Codec is not (ScreenRegionCodec.Png or ScreenRegionCodec.Jpeg or ScreenRegionCodec.CopyRectangle) ||
                region.Payload is null || region.Payload.Length is <= 0 or > ScreenPacket.MaxRegionPayloadBytes) throw new InvalidDataException("Ungültige Bildschirmregion.");
            if (region.Codec == ScreenRegionCodec.CopyRectangle)
            {
                // Copy rectangles appear only in deltas, with an 8-byte payload holding big-endian
                // source X and then Y. The source rectangle must also lie on the desktop.
                if (packet.Kind != ScreenPacketKind.Delta || region.Payload.Length != 8) throw new InvalidDataException("Ungültige Copy-Rectangle-Region.");
                var sourceX = BinaryPrimitives.ReadInt32BigEndian(region.Payload); var sourceY = BinaryPrimitives.ReadInt32BigEndian(region.Payload.AsSpan(4));
                if (sourceX < 0 || sourceY < 0 || region.Width > packet.DesktopWidth - sourceX || region.Height > packet.DesktopHeight - sourceY)
                    throw new InvalidDataException("Copy-Rectangle liegt außerhalb des Bildschirms.");
            }
        }
        if (packet.Kind == ScreenPacketKind.Keyframe)
        {
            // A keyframe is one region covering the whole desktop; it cannot be a copy rectangle,
            // since those were rejected above outside deltas.
            if (packet.Regions.Count != 1 || packet.Regions[0].X != 0 || packet.Regions[0].Y != 0 || packet.Regions[0].Width != packet.DesktopWidth || packet.Regions[0].Height != packet.DesktopHeight)
                throw new InvalidDataException("Ein Keyframe muss den vollständigen Bildschirm enthalten.");
        }
    }
    public void Dispose() => Reset();
    /// <summary>
    /// Copy-rectangle entries hold a null image, hence the null-conditional dispose.
    /// </summary>
    private sealed class DecodedRegion : IDisposable { public DecodedRegion(ScreenRegion region, TImage image) { Region = region; Image = image; } public ScreenRegion Region { get; } public TImage Image { get; } public void Dispose() => Image?.Dispose(); }
}
