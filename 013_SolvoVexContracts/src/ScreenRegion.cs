/*
 * Carries one rectangle of screen image data, along with its codec.
 */
namespace SolvoVex.Contracts;
public sealed record ScreenRegion(int X,int Y,int Width,int Height,ScreenRegionCodec Codec,byte[] Payload);
