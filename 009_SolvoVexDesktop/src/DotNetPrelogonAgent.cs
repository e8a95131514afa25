using System.Security.Cryptography;
using System.Text;

namespace SolvoVex.Desktop;

/// <summary>
/// Pipe channel to a session-bound agent. Only one request is in flight at a time, and every
/// response must echo that request's epoch, grant and sequence.
/// </summary>
internal sealed class DotNetPrelogonAgent:IDotNetDesktopBridgeChannel,IAsyncDisposable
{
    private readonly DotNetDesktopBridgeAgentProcess _agent;
    private readonly DotNetDesktopBridgePacket _hello;
    private readonly Func<bool> _permitted;
    private readonly SemaphoreSlim _gate=new(1);
    private ulong _sequence=1;
    private DotNetPrelogonAgent(DotNetDesktopBridgeAgentProcess agent,DotNetDesktopBridgePacket hello,Func<bool> permitted)
    {
        _agent=agent; _hello=hello; _permitted=permitted;
    }
    internal static async Task<DotNetPrelogonAgent> OpenAsync(DotNetDesktopBridgeImage image,uint session,bool control,
        Func<bool> permitted,CancellationToken ct)
    {
        // Random 63-bit grant. The top bit is cleared so the value fits in a signed 64-bit range,
        // and zero is refused below.
        ulong grant=BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8))&0x7FFFFFFFFFFFFFFF;
        DotNetDesktopBridgeWindows.Require(grant!=0 && permitted() && DotNetPrelogonWindows.LoggedOff(session));
        DotNetDesktopBridgePacket hello=new(DotNetDesktopBridgeCommand.Hello,1,grant,1,0,[1,
            control?(byte)1:(byte)0,1]);
        return new(await DotNetDesktopBridgeAgentProcess.LaunchAsync(image,session,hello,permitted,ct).ConfigureAwait(false),hello,permitted);
    }
    private async Task<DotNetDesktopBridgePacket> Exchange(DotNetDesktopBridgeCommand kind,byte[] bytes,ulong frame,
        CancellationToken ct)
    {
        // Serializes exchanges so that each read on the shared pipe returns the answer to the
        // write just before it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            DotNetDesktopBridgeWindows.Require(_permitted());
            // Takes epoch and grant from hello. Hello used sequence 1, so the first request
            // carries 2, and checked makes overflow throw instead of reusing a number.
            DotNetDesktopBridgePacket request=_hello with{Kind=kind,Sequence=checked(++_sequence),Frame=frame,Payload=bytes};
            using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One three-second budget covers both the write and the read.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await request.WriteAsync(_agent.Pipe,timeout.Token).ConfigureAwait(false);
            DotNetDesktopBridgePacket response=await DotNetDesktopBridgePacket.ReadAsync(_agent.Pipe,timeout.Token).ConfigureAwait(false);
            DotNetDesktopBridgeDiagnostics.ThrowFailure(response,request.Epoch,request.Grant,request.Sequence);
            // Permission is checked again after the reply, so a revocation during the round trip
            // still fails the call.
            DotNetDesktopBridgeWindows.Require(_permitted() && response.Epoch==request.Epoch &&
                response.Grant==request.Grant && response.Sequence==request.Sequence &&
                response.Kind==(kind==DotNetDesktopBridgeCommand.Capture ?DotNetDesktopBridgeCommand.Frame:DotNetDesktopBridgeCommand.Acknowledge));
            // Only Capture returns data, as a Frame. Every other command gets an empty
            // acknowledgement for the same frame.
            if(kind!=DotNetDesktopBridgeCommand.Capture)
                DotNetDesktopBridgeWindows.Require(response.Frame==frame && response.Payload.Length==0);
            return response;
        }
        finally{_gate.Release();}
    }
    public async Task<DotNetDesktopBridgeFrame> CaptureAsync(CancellationToken ct,int displayIndex=0)
    {
        DotNetDesktopBridgeFrame frame=DotNetDesktopBridgeFrame.Decode(await Exchange(DotNetDesktopBridgeCommand.Capture,
            BitConverter.GetBytes(displayIndex),0,ct).ConfigureAwait(false));
        // Only secure-screen frames leave this class. Any other frame is disposed before the
        // throw.
        if(!frame.SecurityScreen){frame.Dispose();throw new UnauthorizedAccessException("Prelogon cannot capture Default.");}
        return frame;
    }
    public async Task PresentedAsync(ulong frame,CancellationToken ct) => await Exchange(DotNetDesktopBridgeCommand.Presented,[],frame,ct)
        .ConfigureAwait(false);
    public async Task RetainFrameAsync(ulong frame,CancellationToken ct) => await Exchange(DotNetDesktopBridgeCommand.RetainFrame,[],frame,ct)
        .ConfigureAwait(false);
    public async Task InputAsync(byte[] packet,ulong frame,CancellationToken ct)
        => await Exchange(DotNetDesktopBridgeCommand.Input,packet,frame,ct).ConfigureAwait(false);
    public async Task RevokeAsync(CancellationToken ct) => await Exchange(DotNetDesktopBridgeCommand.Revoke,[],0,ct).ConfigureAwait(false);
    public async Task ReleaseInputAsync(CancellationToken ct) => await Exchange(DotNetDesktopBridgeCommand.ReleaseInput,[],0,ct)
        .ConfigureAwait(false);
    public async ValueTask DisposeAsync()
    {
        // Waits without a token for an exchange in progress, which its three-second timeout
        // bounds, so the pipe is never disposed under a read or write.
        await _gate.WaitAsync().ConfigureAwait(false);
        try{_agent.Dispose();}finally{_gate.Release();}
    }
}
