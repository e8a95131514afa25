/*
 * Turns the launch arguments into one immutable options record, starting from defaults and
 * overwriting a field whenever a matching prefix appears. Arguments are checked in order, so a
 * repeated option keeps its last value and unrecognised arguments are ignored. Broker addresses
 * are validated and normalised here, while language, WebRTC and transport values are handed to
 * their own parsers, and after the loop any WebRTC mode other than Disabled is rejected.
 */
using System.Collections;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using ZenvaNix.Realtime.Video.Windows;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Orchestration;

namespace SolvoVex.Desktop;

/// <summary>
/// Parsed launch options for one operator instance.
/// </summary>
internal sealed record StartupOptions(
    string BrokerUrl,
    bool AllowUnsafePrivateLanTest,
    string? Language,
    WebRtcEvaluationMode WebRtcMode,
    ManagedWanTransportMode ManagedTransportMode)
{
    public static StartupOptions Parse(IEnumerable<string> arguments)
    {
        // The default broker depends on whether the quick-support runtime is enabled, and a valid
        // --broker argument replaces it.
        var brokerUrl = QuickSupportRuntime.Enabled ? QuickSupportRuntime.DefaultBrokerUrl : ClientSettings.DefaultBrokerUrl;
        var allowUnsafe = false;
        string? language = null;
        var webRtcMode = WebRtcEvaluationMode.Disabled;
        var managedTransportMode = ManagedWanTransportMode.Multiplexed;
        foreach (var argument in arguments)
        {
            if (argument.StartsWith("--broker=", StringComparison.OrdinalIgnoreCase))
            {
                // Accepts only absolute http or https addresses without user info or a fragment; a
                // query string is allowed, and Uri reports the scheme in lower case, so an
                // upper-case scheme passes.
                if (!Uri.TryCreate(argument["--broker=".Length..], UriKind.Absolute, out var broker) ||
                    broker.Scheme is not ("https" or "http") ||
                    !string.IsNullOrEmpty(broker.UserInfo) || !string.IsNullOrEmpty(broker.Fragment))
                {
                    throw new InvalidDataException("Der Parameter --broker benötigt eine absolute HTTP- oder HTTPS-Adresse ohne Zugangsdaten oder Fragment.");
                }
                // Trailing slashes are trimmed, so an address given with or without a final slash
                // yields the same stored value.
                brokerUrl = broker.AbsoluteUri.TrimEnd('/');
            }
            else if (string.Equals(argument, "--allow-unsafe-private-lan-test", StringComparison.OrdinalIgnoreCase))
            {
                allowUnsafe = true;
            }
            else if (argument.StartsWith("--language=", StringComparison.OrdinalIgnoreCase))
            {
                // The raw value is passed through UiLanguage.Normalize before it is stored.
                language = UiLanguage.Normalize(argument["--language=".Length..]);
            }
            else if (argument.StartsWith("--webrtc=", StringComparison.OrdinalIgnoreCase))
            {
                webRtcMode = WebRtcEvaluationRuntime.Parse(argument["--webrtc=".Length..]);
            }
            else if (argument.StartsWith("--managed-transport=", StringComparison.OrdinalIgnoreCase))
            {
                managedTransportMode = ManagedWanTransportModeParser.Parse(argument["--managed-transport=".Length..]);
            }
        }
        // The check runs after the loop, so only the last --webrtc value decides, and anything
        // other than Disabled throws InvalidDataException.
        if (webRtcMode != WebRtcEvaluationMode.Disabled)
        {
            throw new InvalidDataException("Dieser Build enthält den isolierten WebRTC-Testprovider nicht.");
        }
        return new StartupOptions(brokerUrl, allowUnsafe, language, webRtcMode, managedTransportMode);
    }
}
