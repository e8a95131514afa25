/*
 * Opens static RDP virtual channels of the current session as asynchronous FileStreams, and checks
 * whether the session is still connected and active. Both operations read a WTS-allocated buffer
 * and free it in a finally block, whether the read succeeds or not.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SolvoVex.RdpFiles;

/// <summary>
/// Static RDP virtual channels of the current session through the terminal-services API.
/// </summary>
internal static class RdpVirtualChannel
{
    private const uint CurrentSession = uint.MaxValue;
    private const int VirtualFileHandle = 1, ConnectState = 8, Active = 0;
    private const uint DuplicateSameAccess = 2;

    /// <summary>
    /// The channel's overlapped file handle is duplicated, so the stream outlives the channel
    /// handle and reads and writes may run at the same time.
    /// </summary>
    public static FileStream Open(string name)
    {
        // CurrentSession (uint.MaxValue) selects the caller's own session.
        var channel = WTSVirtualChannelOpenEx(CurrentSession, name, 0);
        // A zero handle means the channel could not be opened in this session; the last Win32
        // error is kept in the exception.
        if (channel == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError(), "ChannelUnavailable: " + name);
        try
        {
            // Querying VirtualFileHandle returns a buffer whose first pointer-sized value is the
            // channel's file handle.
            if (!WTSVirtualChannelQuery(channel, VirtualFileHandle, out var buffer, out _)) throw new Win32Exception();
            IntPtr file;
            try { file = Marshal.ReadIntPtr(buffer); }
            finally { WTSFreeMemory(buffer); }
            // -1 is the current-process pseudo-handle, so the duplicate is made within this same
            // process.
            var process = (IntPtr)(-1);
            // Access 0 together with DuplicateSameAccess gives the copy the same rights as the
            // original; the SafeFileHandle owns the copy and closes it with the stream.
            if (!DuplicateHandle(process, file, process, out var copy, 0, false, DuplicateSameAccess)) throw new Win32Exception();
            return new FileStream(new SafeFileHandle(copy, true), FileAccess.ReadWrite, 0, isAsync: true);
        }
        finally
        {
            // Runs on every path, including after a failed query or duplicate, so the channel
            // handle is never left open.
            WTSVirtualChannelClose(channel);
        }
    }

    /// <summary>
    /// Throws once the current session is no longer connected and active.
    /// </summary>
    public static void ValidateSession()
    {
        // ConnectState yields the session's connection state as a 32-bit integer in a WTS buffer.
        if (!WTSQuerySessionInformationW(IntPtr.Zero, CurrentSession, ConnectState, out var buffer, out _)) throw new Win32Exception();
        int state;
        try { state = Marshal.ReadInt32(buffer); }
        finally { WTSFreeMemory(buffer); }
        // Active (0) is the only accepted state; any other state raises InvalidOperationException,
        // while a failed query raises Win32Exception instead.
        if (state != Active) throw new InvalidOperationException("SessionNotActive");
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern IntPtr WTSVirtualChannelOpenEx(uint sessionId, [MarshalAs(UnmanagedType.LPStr)] string virtualName, uint flags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSVirtualChannelQuery(IntPtr channel, int virtualClass, out IntPtr buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSVirtualChannelClose(IntPtr channel);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source, IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
}
