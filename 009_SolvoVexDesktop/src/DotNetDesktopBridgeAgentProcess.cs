/*
 * Starts the bridge agent from the authorised image as a LocalSystem process in a chosen session,
 * and returns the pipe it connected over. LaunchAsync first creates a single-instance pipe under a
 * random name. Start then duplicates the service's own token into a primary token, moves it to the
 * session and launches the image on the Winlogon desktop, passing the pipe name on the command
 * line. The caller gets an instance only after the connecting pid matches the started one, the
 * hello comes back as an empty Acknowledge, and the permitted callback still holds; any failure
 * along the way disposes the pipe and terminates the agent.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace SolvoVex.Desktop;

/// <summary>
/// The service's end of one bridge agent: the authorised image started as LocalSystem in the
/// given session on its sign-in desktop (winsta0\Winlogon) with --desktop-bridge-agent and a fresh
/// pipe name, and that pipe once the agent, and no other process, has connected and answered the
/// hello. Disposing closes the pipe and ends the agent.
/// </summary>
internal sealed class DotNetDesktopBridgeAgentProcess : IDisposable
{
    internal const string Switch = "--desktop-bridge-agent";
    private readonly SafeProcessHandle _process;

    internal NamedPipeServerStream Pipe { get; }

    private DotNetDesktopBridgeAgentProcess(NamedPipeServerStream pipe, SafeProcessHandle process) { Pipe = pipe; _process = process; }

    internal static async Task<DotNetDesktopBridgeAgentProcess> LaunchAsync(DotNetDesktopBridgeImage image, uint session,
        DotNetDesktopBridgePacket hello, Func<bool> permitted, CancellationToken ct)
    {
        DotNetDesktopBridgeWindows.EnsureSystem();
        // 16 random bytes give 32 hex characters, so each launch uses a pipe name that needs no
        // quoting on the command line.
        var name = "SolvoVex.DotNet.Bridge." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The pipe is created before the agent starts, so the agent finds it waiting when it
        // connects.
        var pipe = DotNetDesktopBridgeWindows.Pipe(name, "S-1-5-18");
        SafeProcessHandle? process = null;
        try
        {
            process = Start(image.Path, session, name, out var pid);
            // One 10-second budget covers the connection, the hello write and the reply read
            // together, not each step separately.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
            // The pid check ties the connection to the process just started, so any other client
            // that reached the pipe is refused. The permitted callback is asked again here because
            // conditions may have changed while the agent was starting.
            DotNetDesktopBridgeWindows.Require(DotNetDesktopBridgeWindows.ClientPid(pipe) == pid && permitted());
            await hello.WriteAsync(pipe, timeout.Token).ConfigureAwait(false);
            var reply = await DotNetDesktopBridgePacket.ReadAsync(pipe, timeout.Token).ConfigureAwait(false);
            DotNetDesktopBridgeDiagnostics.ThrowFailure(reply, hello.Epoch, hello.Grant, hello.Sequence);
            // The reply must echo the hello's epoch, grant and sequence with an empty payload;
            // permitted is checked once more before the instance is handed out.
            DotNetDesktopBridgeWindows.Require(reply.Kind == DotNetDesktopBridgeCommand.Acknowledge && reply.Epoch == hello.Epoch
                && reply.Grant == hello.Grant && reply.Sequence == hello.Sequence && reply.Payload.Length == 0 && permitted());
            return new(pipe, process);
        }
        catch
        {
            pipe.Dispose();
            // If Start itself threw, process is still null and there is no agent to end; otherwise
            // the agent is ended with exit code 1.
            if (process is not null) { TerminateProcess(process, 1); process.Dispose(); }
            throw;
        }
    }

    public void Dispose()
    {
        // The pipe is closed before the agent is terminated (exit code 0).
        Pipe.Dispose();
        TerminateProcess(_process, 0);
        _process.Dispose();
    }

    /// <summary>
    /// A primary copy of this service's own token, moved to the session, starts the image there.
    /// </summary>
    private static SafeProcessHandle Start(string image, uint session, string pipe, out uint pid)
    {
        // Token rights: duplicate, assign primary, query, adjust default and adjust session id,
        // which the later steps need.
        DotNetDesktopBridgeWindows.Check(OpenProcessToken(GetCurrentProcess(), 0x0002 | 0x0001 | 0x0008 | 0x0080 | 0x0100, out var own));
        using (own)
        {
            // MAXIMUM_ALLOWED access, impersonation level, primary token type; CreateProcessAsUser
            // needs a primary token.
            DotNetDesktopBridgeWindows.Check(DuplicateTokenEx(own, 0x02000000, 0, 2, 1, out var token));
            using (token)
            {
                // Information class 12 is TokenSessionId; this moves the copy into the target
                // session.
                DotNetDesktopBridgeWindows.Check(SetTokenInformation(token, 12, ref session, sizeof(uint)));
                var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = "winsta0\\Winlogon" };
                var command = $"\"{image}\" {Switch} {pipe}";
                // The flags are no window and a Unicode environment. The working directory is the
                // image's folder.
                DotNetDesktopBridgeWindows.Check(CreateProcessAsUser(token, image, command, 0, 0, false, 0x08000000 | 0x00000400, 0,
                    Path.GetDirectoryName(image), ref startup, out var created));
                // Only the process handle is kept; the thread handle is closed at once.
                CloseHandle(created.Thread);
                pid = created.ProcessId;
                return new SafeProcessHandle(created.Process, true);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size; public string? Reserved; public string? Desktop; public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2; public nint Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public nint Process, Thread; public uint ProcessId, ThreadId; }

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, nint attributes, int level, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int infoClass, ref uint value, int size);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string application, string command, nint processAttributes,
        nint threadAttributes, bool inherit, uint flags, nint environment, string? directory, ref StartupInfo startup, out ProcessInformation created);
}
