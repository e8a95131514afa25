using SolvoVex.Desktop;

namespace SolvoVex.Tests;

public sealed class DesktopHostProcessChannelTests
{
    private static HostProcessState State(int screen) => new(Environment.ProcessId, true, false, false, "123 456 789", "", "sharing", "",
        screen, -1, ["Display 1", "Display 2", "Display 3"], 1, false, false, false, false, false, false, false, null);

    [Fact]
    public async Task RequestIsAnsweredThenAcknowledgedAndARefusedRequestFailsTheCall()
    {
        using var stop = new CancellationTokenSource();
        var acknowledged = new TaskCompletionSource<HostProcessRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = HostProcessChannel.ServeAsync(viewer: true,
            (request, _) => request.Command == HostProcessCommand.Start ? throw new InvalidDataException() : Task.FromResult(State(request.Screen)),
            stop.Token, request => acknowledged.TrySetResult(request));

        var state = await HostProcessChannel.CallAsync(true, new(HostProcessCommand.Status, Screen: 2), CancellationToken.None, 5000);

        Assert.Equal(2, state.Screen);
        Assert.Equal(["Display 1", "Display 2", "Display 3"], state.ScreenItems);
        Assert.Equal(HostProcessCommand.Status, (await acknowledged.Task).Command);
        await Assert.ThrowsAnyAsync<IOException>(() => HostProcessChannel.CallAsync(true, new(HostProcessCommand.Start), CancellationToken.None, 5000));
        stop.Cancel();
        await server;
    }

    [Fact]
    public async Task UpdateControlAnswersWithTheHostProcessState()
    {
        using var stop = new CancellationTokenSource();
        var busy = false;
        var server = HostProcessChannel.ServeAsync(viewer: false, (request, _) => Task.FromResult(State(0) with
        {
            UpdateBusy = busy,
            UpdateExitPrepared = request.Command == HostProcessCommand.UpdateExit && !busy,
        }), stop.Token);

        Assert.Equal(13, await DesktopUpdateControl.RunAsync(exit: false, ping: true));
        Assert.Equal(11, await DesktopUpdateControl.RunAsync(exit: true));
        busy = true;
        Assert.Equal(10, await DesktopUpdateControl.RunAsync(exit: true));
        stop.Cancel();
        await server;
    }

    [Fact]
    public async Task CallWithoutAServerTimesOut()
    {
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            HostProcessChannel.CallAsync(false, new(HostProcessCommand.MigrationStatus), CancellationToken.None, 300));
    }
}
