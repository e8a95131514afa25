using System.Buffers;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace SolvoVex.Client.Core;

/// <summary>
/// Control is zero and therefore the default kind. Order fixes the numbers. None is the same value:
/// a control packet leaves nothing to present.
/// </summary>
public enum ViewerPacketKind { Control, Video, Screen, Legacy, None = Control }
