/*
 * Maps text from the managed-transport option to a ManagedWanTransportMode and maps modes back to
 * short log strings. Parse trims and lowercases its input, accepts several aliases per mode, and
 * throws InvalidDataException for anything else. ToLogValue also names the OrderedBridge modes,
 * which Parse never returns, and gives "unknown" for any other value.
 */
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public static class ManagedWanTransportModeParser
{
    /// <summary>
    /// For example, "  Relay-UDP " becomes "relay-udp" and parses as RelayOnly; a null value throws
    /// from Trim.
    /// </summary>
    public static ManagedWanTransportMode Parse(string value) => value.Trim().ToLowerInvariant() switch
    {
        "off" or "disabled" or "legacy" => ManagedWanTransportMode.Disabled,
        "auto" => ManagedWanTransportMode.Auto,
        "direct-first" => ManagedWanTransportMode.DirectFirst,
        "direct" or "direct-only" => ManagedWanTransportMode.DirectOnly,
        "udp" or "direct-udp" => ManagedWanTransportMode.DirectUdpOnly,
        "tcp" or "direct-tcp" => ManagedWanTransportMode.DirectTcpOnly,
        "relay-only" or "relay" or "relay-udp" => ManagedWanTransportMode.RelayOnly,
        "wss" or "relay-wss" => ManagedWanTransportMode.RelayWebSocketOnly,
        _ => throw new InvalidDataException("--managed-transport akzeptiert nur off, auto, direct-first, direct, direct-udp, direct-tcp, relay oder relay-wss."),
    };

    /// <summary>
    /// Log names differ from the parse names, so DirectOnly logs as "direct_only", which Parse
    /// rejects.
    /// </summary>
    public static string ToLogValue(this ManagedWanTransportMode mode) => mode switch
    {
        ManagedWanTransportMode.Disabled => "off",
        ManagedWanTransportMode.Auto => "auto",
        ManagedWanTransportMode.DirectFirst => "direct_first",
        ManagedWanTransportMode.OrderedBridgeDirect => "ordered_direct",
        ManagedWanTransportMode.OrderedBridgeAuto => "ordered_auto",
        ManagedWanTransportMode.OrderedBridgeRelay => "ordered_wss",
        ManagedWanTransportMode.OrderedBridgeTcpOnly => "ordered_tcp",
        ManagedWanTransportMode.OrderedBridgeUdpOnly => "ordered_udp",
        ManagedWanTransportMode.DirectOnly => "direct_only",
        ManagedWanTransportMode.DirectUdpOnly => "direct_udp_only",
        ManagedWanTransportMode.DirectTcpOnly => "direct_tcp_only",
        ManagedWanTransportMode.RelayOnly => "relay_only",
        ManagedWanTransportMode.RelayWebSocketOnly => "relay_wss_only",
        _ => "unknown",
    };
}
