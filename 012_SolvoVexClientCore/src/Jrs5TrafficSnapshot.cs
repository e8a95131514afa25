namespace SolvoVex.Client.Core;

/// <summary>Host-local byte accounting.</summary>
public sealed record Jrs5TrafficSnapshot(long Frames, long WireBytes, long RecoveryFrames, long RecoveryWireBytes, long SharpFrames, long SharpWireBytes, long MotionFrames, long MotionWireBytes, long Updates, long RleTiles, long DeflateTiles, long SolidTiles, long CopyRectangles, long MotionUpdates, Jrs5SelectorSnapshot? Selector = null);
