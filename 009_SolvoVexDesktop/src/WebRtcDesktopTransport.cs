/*
 * Holds the WebRTC evaluation hooks, which in this code never open a connection. They parse the
 * --webrtc option into a mode and map modes to log values. The session factory returns null for
 * Disabled and fails for every other mode, and the smoke probe and runtime check always report
 * unavailability. Callers can therefore treat a null session as taking the non-WebRTC path.
 */
using System.IO;
using System.Threading.Channels;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal static class WebRtcEvaluationRuntime
{
    public const int PackageContract = 3;
    public const bool Available = false;
    public const WebRtcEvaluationMode DefaultMode =
        WebRtcEvaluationMode.Disabled;
    public static bool NativeRuntimeReady => false;

    /// <summary>
    /// Input is trimmed and lower-cased, so " Relay-TCP " gives RelayTcpOnly; any unlisted word
    /// throws InvalidDataException naming the accepted values.
    /// </summary>
    public static WebRtcEvaluationMode Parse(string value) =>
        value.Trim().ToLowerInvariant() switch
        {
            "off" or "disabled" => WebRtcEvaluationMode.Disabled,
            "auto" => WebRtcEvaluationMode.Auto,
            "direct" or "direct-only" =>
                WebRtcEvaluationMode.DirectOnly,
            "relay" or "relay-only" =>
                WebRtcEvaluationMode.RelayOnly,
            "relay-udp" => WebRtcEvaluationMode.RelayUdpOnly,
            "relay-tcp" => WebRtcEvaluationMode.RelayTcpOnly,
            "relay-tls" => WebRtcEvaluationMode.RelayTlsOnly,
            _ => throw new InvalidDataException(
                "--webrtc akzeptiert nur off, auto, direct, relay, " +
                "relay-udp, relay-tcp oder relay-tls.")
        };

    /// <summary>
    /// Extension method giving underscore log names; values outside the listed members, such as a
    /// cast integer, log as "invalid".
    /// </summary>
    public static string ToLogValue(
        this WebRtcEvaluationMode mode) => mode switch
    {
        WebRtcEvaluationMode.Disabled => "off",
        WebRtcEvaluationMode.Auto => "auto",
        WebRtcEvaluationMode.DirectOnly => "direct_only",
        WebRtcEvaluationMode.RelayOnly => "relay_only",
        WebRtcEvaluationMode.RelayUdpOnly => "relay_udp_only",
        WebRtcEvaluationMode.RelayTcpOnly => "relay_tcp_only",
        WebRtcEvaluationMode.RelayTlsOnly => "relay_tls_only",
        _ => "invalid"
    };
}

internal static class WebRtcDesktopSessionFactory
{
    /// <summary>
    /// Host side: no view grant is passed and host is true.
    /// </summary>
    public static Task<IWebRtcDesktopSession?> ConnectHostAsync(
        string brokerUrl,
        bool allowUntrustedLanCertificate,
        LeaseCredentials lease,
        string sessionId,
        RemoteCapability capabilities,
        WebRtcEvaluationMode mode,
        CancellationToken cancellationToken) =>
        ConnectAsync(
            brokerUrl,
            allowUntrustedLanCertificate,
            lease,
            sessionId,
            viewGrant: null,
            capabilities,
            mode,
            host: true,
            cancellationToken);

    /// <summary>
    /// Operator side: passes the view grant and host false to the shared path.
    /// </summary>
    public static Task<IWebRtcDesktopSession?> ConnectOperatorAsync(
        string brokerUrl,
        bool allowUntrustedLanCertificate,
        LeaseCredentials lease,
        string sessionId,
        string viewGrant,
        RemoteCapability capabilities,
        WebRtcEvaluationMode mode,
        CancellationToken cancellationToken) =>
        ConnectAsync(
            brokerUrl,
            allowUntrustedLanCertificate,
            lease,
            sessionId,
            viewGrant,
            capabilities,
            mode,
            host: false,
            cancellationToken);

    private static async Task<IWebRtcDesktopSession?> ConnectAsync(
        string brokerUrl,
        bool allowUntrustedLanCertificate,
        LeaseCredentials lease,
        string sessionId,
        string? viewGrant,
        RemoteCapability capabilities,
        WebRtcEvaluationMode mode,
        bool host,
        CancellationToken cancellationToken)
    {
        // Disabled yields a completed task holding null. Because the method is async, any other
        // mode yields a faulted task carrying the InvalidOperationException rather than throwing
        // at the call.
        if (mode == WebRtcEvaluationMode.Disabled) return null;
        throw new InvalidOperationException(
            "The isolated WebRTC evaluation provider is not present in " +
            "this build.");
    }
}

internal static class WebRtcRuntimeSmokeProbe
{
    private const int Unavailable = 2;
    private const int ProbeFailure = 1;
    private const int InvalidArguments = 64;
    private const string Unavailability =
        "SOLVOVEX_WEBRTC_RUNTIME_FAILED provider_unavailable";
    private const string ProbeFailureResult =
        "SOLVOVEX_WEBRTC_RUNTIME_FAILED probe_error";

    /// <summary>
    /// Exit codes: 64 for more than one argument, with nothing written; otherwise 2 with the
    /// unavailability line, or 1 if that line cannot be written to the given file.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length > 1) return InvalidArguments;
        // A single argument is the result file path, resolved against the current directory; with
        // none, only the exit code reports the result.
        var output = args.Length == 1 ? Path.GetFullPath(args[0]) : null;
        try
        {
            return WriteResult(output, (Unavailable, Unavailability));
        }
        catch
        {
            WriteResult(output, (ProbeFailure, ProbeFailureResult));
            return ProbeFailure;
        }
    }

    /// <summary>
    /// Writes the text plus a newline when a path is given, and returns the result's code unless
    /// the write fails, in which case it returns ProbeFailure.
    /// </summary>
    private static int WriteResult(
        string? output,
        (int Result, string Text) result)
    {
        if (output is not null)
        {
            try { File.WriteAllText(output, result.Text + Environment.NewLine); }
            catch { return ProbeFailure; }
        }

        return result.Result;
    }
}

internal static class WebRtcVisualCppRuntime
{
    public static bool Ready => false;
}
