/*
 * Platform abstractions that a viewer core drives. An input sink applies remote control events and
 * can release all held input. A screen backend decodes compressed regions into images, creates
 * drawing surfaces, snapshots them into byte arrays, copies snapshot regions, and draws images
 * onto a target through a disposable drawing scope.
 */
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public interface IRemoteInputSink : IDisposable
{
    void Apply(ControlEvent input);
    void ReleaseAll();
}

/// <summary>Platform-neutral compressed-frame decoder and native drawing target.</summary>
public interface IScreenFrameBackend<TSurface, TImage>
    where TSurface : class, IDisposable
    where TImage : class, IDisposable
{
    TImage Decode(ScreenRegion region);
    TSurface Create(int width, int height);
    System.Drawing.Size Size(TSurface surface);
    byte[] RentSnapshot(TSurface surface);
    void CopySnapshotRegion(byte[] snapshot, int desktopWidth, TSurface target, System.Drawing.Rectangle destination, int sourceX, int sourceY);
    IScreenFrameDrawing<TImage> BeginCopy(TSurface target);
}

public interface IScreenFrameDrawing<in TImage> : IDisposable
{
    void Draw(TImage image, System.Drawing.Rectangle destination);
}
