using SolvoVex.Client.Core;
using System.Security.Cryptography;

namespace SolvoVex.Desktop;

internal sealed class DotNetPrelogonCoordinator:IAsyncDisposable
{
    private DotNetDesktopBridgeTrust _trust;
    private readonly SemaphoreSlim _gate=new(1);
    private CancellationTokenSource? _stop;
    private Task? _worker;
    private DotNetPrelogonHost? _host;
    private long _revision;
    private string? _authority;
    private long _restartAfter;
    public DotNetPrelogonCoordinator(DotNetDesktopBridgeTrust trust) => _trust=trust;
    /// <summary>
    /// Polls every 250 ms, reloads state and decides whether to start, replace or stop the host.
    /// Cancellation while waiting on the gate escapes as OperationCanceledException, and
    /// cancellation during the delay ends the loop.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        int pass=0;
        while(!ct.IsCancellationRequested)
        {
            DotNetPrelogonState? state;
            try
            {
                DotNetPrelogonStore store=new(_trust.Image,_trust.OwnerSid);
                state=store.Load();
            }catch{state=null;}
            uint console=DotNetDesktopBridgeWindows.ConsoleSession;
            bool eligible=state is{Enabled:true}&&
                console!=uint.MaxValue&&DotNetPrelogonWindows.LoggedOff(console);
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Once the restart deadline passes, whatever host is running is stopped. The
                // cleared worker then forces a replacement.
                if(Volatile.Read(ref _restartAfter)!=0 && DateTimeOffset.UtcNow.Ticks>=Volatile.Read(ref _restartAfter))
                {
                    await StopCore(ct).ConfigureAwait(false);
                    _restartAfter=0;
                }
                // Pass 0 always replaces, so the first eligible pass starts a fresh host. _stop is
                // set whenever _worker is.
                bool replace=pass==0||_worker is null || _worker.IsFaulted || state is null ||
                    _revision!=state.Revision||_authority!=state.Authority ||_stop!.IsCancellationRequested;
                if(replace&&eligible)
                {
                    await StopCore(ct).ConfigureAwait(false);
                    _revision=state!.Revision;_authority=state.Authority;
                    _stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // WhenAll finishes only after both tasks do. A host that faults early is
                    // therefore seen as faulted no sooner than six minutes after start, which
                    // spaces out restarts.
                    _worker=Task.WhenAll(RunHost(state,console,_stop.Token),Task.Delay(TimeSpan.FromMinutes(6),_stop.Token));
                }
                else if(replace||(!eligible&&_stop is not null&&!_stop.IsCancellationRequested))
                {
                    await StopCore(ct).ConfigureAwait(false);
                    // Arms a stop 15 seconds out, which applies to any host running at that
                    // moment.
                    _restartAfter=DateTimeOffset.UtcNow.AddSeconds(15).Ticks;
                }
                if(replace)pass++;
            }
            finally{_gate.Release();}
            try{await Task.Delay(TimeSpan.FromMilliseconds(250),ct).ConfigureAwait(false);}
            catch(OperationCanceledException){break;}
        }
    }
    private async Task RunHost(DotNetPrelogonState state,uint session,CancellationToken ct)
    {
        using RSA key=DotNetPrelogonStore.OpenKey(state.KeyName,false);
        using DotNetDesktopBridgeImage image=new(_trust.Authorize);
        using DotNetPrelogonBroker broker=new(state.Authority);
        DotNetPrelogonStore store=new(_trust.Image,_trust.OwnerSid);
        // Reloads the store on every call. The host stays allowed only while it is enabled with
        // the same revision, generation and certificate, and a load failure denies.
        Func<bool> permitted=()=>{try{DotNetPrelogonState? now=store.Load();return now is{Enabled:true} && now.Revision==state.Revision &&
            now.Generation==state.Generation&&now.Certificate==state.Certificate;}catch{return false;}};
        Func<bool> stable=()=>DotNetDesktopBridgeWindows.ConsoleSession==session && DotNetPrelogonWindows.LoggedOff(session);
        // The agent is given both the permission and console-stability checks, so every pipe
        // exchange rechecks them.
        _host=new(state,key,broker,permitted,stable,async(control,token)=>await DotNetPrelogonAgent.OpenAsync(image,session,control,
            ()=>permitted()&&stable(),token).ConfigureAwait(false),(send,token)=>Task.FromResult(SecureAttentionService.PrelogonSas(send,session,token)));
        await _host.RunAsync(ct).ConfigureAwait(false);
    }
    internal async Task QuiesceAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try{await StopCore(ct).ConfigureAwait(false);}finally{_gate.Release();}
    }
    private async Task StopCore(CancellationToken ct)
    {
        // Cancel can race disposal of the source, and that case is ignored.
        try{_stop?.Cancel();}catch(ObjectDisposedException){}
        DotNetPrelogonHost? host=Interlocked.Exchange(ref _host,null);
        Task? worker=Interlocked.Exchange(ref _worker,null);
        // The host is disposed before the worker is awaited so its RunAsync can return. The
        // exchanges above ensure each is taken only once.
        if(host is not null)await host.DisposeAsync().ConfigureAwait(false);
        // The worker ends cancelled by the stop above (its delay) or faulted by its host; either
        // way the host is gone, and only the caller's cancellation escapes.
        if(worker is not null)try{await worker.WaitAsync(ct).ConfigureAwait(false);}
            catch(Exception)when(!ct.IsCancellationRequested){}
        _stop?.Dispose();_stop=null;
    }
    public async ValueTask DisposeAsync()
    {
        using CancellationTokenSource deadline=new(TimeSpan.FromSeconds(10));
        // Ten-second bound. Past it, cancellation surfaces from this call.
        await QuiesceAsync(deadline.Token).ConfigureAwait(false);
    }
}
