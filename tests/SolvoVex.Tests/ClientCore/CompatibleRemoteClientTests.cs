/*
 * Tests the RFB-compatible remote client. One test runs a full session against a live server named
 * by environment variables; the other checks version-banner parsing with no network. The live test
 * connects with retries and answers the credential prompts with the configured password. It then
 * waits for a first full-size frame, moves the pointer and confirms the move with xdotool on the
 * server's display. Finally it checks that a second connection with a wrong password fails
 * authentication.
 */
using System.Diagnostics;
using System.Net.Sockets;
using SolvoVex.Client.Core;

namespace SolvoVex.Tests.ClientCore;

/// <summary>Runs where an RFB server is given (.ci/run starts TigerVNC on loopback); CI never skips it.</summary>
public sealed class RfbServerFactAttribute : FactAttribute
{
    public RfbServerFactAttribute()
    {
        // The test is skipped only when no endpoint is set and CI is not "true". Under CI a
        // missing endpoint still runs the test, which then fails on the null variable.
        if (Environment.GetEnvironmentVariable("SOLVOVEX_RFB_ENDPOINT") is null && Environment.GetEnvironmentVariable("CI") != "true")
            Skip = "No RFB server: set SOLVOVEX_RFB_ENDPOINT, SOLVOVEX_RFB_PASSWORD and SOLVOVEX_RFB_DISPLAY (.ci/run starts one).";
    }
}

public sealed class CompatibleRemoteClientTests
{
    [RfbServerFact]
    public async Task Session_against_a_real_rfb_server_authenticates_draws_and_moves_the_pointer()
    {
        // The endpoint has the form host:port. Split gives the host at index 0 and the port at
        // index 1.
        var endpoint = Environment.GetEnvironmentVariable("SOLVOVEX_RFB_ENDPOINT")!.Split(':');
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var tcp = new TcpClient();
        // The server may still be starting.
        for (var attempt = 0; ; attempt++)
        {
            try { await tcp.ConnectAsync(endpoint[0], int.Parse(endpoint[1]), timeout.Token); break; }
            catch (SocketException) when (attempt < 20) { await Task.Delay(250, timeout.Token); tcp.Dispose(); tcp = new TcpClient(); }
        }
        var prompts = new List<(bool, bool)>();
        using var client = await CompatibleRemoteClient.ConnectAsync(tcp.GetStream(), endpoint[0], unencryptedLan: true,
            (userName, confirmOnly, _) =>
            {
                prompts.Add((userName, confirmOnly));
                return Task.FromResult<CompatibleCredentials?>(new("", Environment.GetEnvironmentVariable("SOLVOVEX_RFB_PASSWORD")!));
            }, new CompatiblePerformance(), timeout.Token);

        Assert.Equal(8, client.Version);
        Assert.False(client.Encrypted);
        Assert.Equal("compatible.lanConnected", client.StatusTextKey);
        // Unencrypted: confirmation first, then the password alone.
        Assert.Equal([(false, true), (false, false)], prompts);
        Assert.True(client.Width > 0 && client.Height > 0);

        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // client's receive loop.
        var frame = new TaskCompletionSource<PixelSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var run = client.RunAsync(snapshot => frame.TrySetResult(snapshot), timeout.Token);
        var first = await frame.Task.WaitAsync(timeout.Token);
        // There is one pixel per screen position; for example, a 1024x768 screen gives 786,432
        // pixels.
        Assert.Equal(client.Width * client.Height, first.Pixels.Length);

        await client.SendPointerAsync(0, 10, 20, timeout.Token);
        var display = Environment.GetEnvironmentVariable("SOLVOVEX_RFB_DISPLAY")!;
        string location = "";
        // Polls up to 40 times, 100 ms apart, for about four seconds in all, until xdotool reports
        // the pointer at 10,20.
        for (var attempt = 0; attempt < 40 && !location.StartsWith("x:10 y:20"); attempt++)
        {
            await Task.Delay(100, timeout.Token);
            var query = Process.Start(new ProcessStartInfo("xdotool", "getmouselocation")
            { RedirectStandardOutput = true, Environment = { ["DISPLAY"] = display } })!;
            location = await query.StandardOutput.ReadToEndAsync(timeout.Token);
        }
        Assert.StartsWith("x:10 y:20", location);
        // The frame loop must still be free of faults after the pointer round trip.
        Assert.False(run.IsFaulted, run.Exception?.ToString());

        // A wrong password ends in the localized authentication failure.
        using var second = new TcpClient();
        await second.ConnectAsync(endpoint[0], int.Parse(endpoint[1]), timeout.Token);
        await Assert.ThrowsAsync<CompatibleAuthenticationException>(() => CompatibleRemoteClient.ConnectAsync(second.GetStream(), endpoint[0], true,
            (_, _, _) => Task.FromResult<CompatibleCredentials?>(new("", "wrong-pw")), null, timeout.Token));
    }

    [Fact]
    public void Banner_outside_the_rfb_form_is_refused_and_versions_fold_to_3_3_3_7_or_3_8()
    {
        // 3.889 folds to 8, 3.7 stays 7 and 3.5 folds to 3. A banner that is not RFB throws
        // InvalidDataException.
        Assert.Equal(8, CompatibleRemoteClient.ParseVersion("RFB 003.889\n"u8));
        Assert.Equal(7, CompatibleRemoteClient.ParseVersion("RFB 003.007\n"u8));
        Assert.Equal(3, CompatibleRemoteClient.ParseVersion("RFB 003.005\n"u8));
        Assert.Throws<InvalidDataException>(() => CompatibleRemoteClient.ParseVersion("SSH-2.0-x\r\n\0"u8));
    }
}
