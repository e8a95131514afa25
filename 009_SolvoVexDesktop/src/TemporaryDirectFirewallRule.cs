using SolvoVex.Client.Core;
using System;
using System.Threading;

namespace SolvoVex.Desktop;

/// <summary>
/// Adds a narrowly scoped Windows Firewall rule for this program while a direct LAN
/// session is active. The rule is removed again when the instance is disposed.
/// </summary>
internal sealed class TemporaryDirectFirewallRule : IDisposable
{
    private const string RuleName = "SolvoVex Portable Direct LAN";
    private readonly object _policy;
    private int _disposed;

    private TemporaryDirectFirewallRule(object policy) => _policy = policy;

    public static IDisposable? TryCreate(int port, Func<string, object>? create = null)
    {
        try
        {
            create ??= static name => Activator.CreateInstance(Type.GetTypeFromProgID(name, throwOnError: true)!)!;
            dynamic policy = create("HNetCfg.FwPolicy2");
            // Removes any rule of the same name left from an earlier run first, so rules never
            // pile up; the exception when none exists is ignored.
            try { policy.Rules.Remove(RuleName); } catch { }
            dynamic rule = create("HNetCfg.FWRule");
            rule.Name = RuleName;
            rule.Description = "Temporäre direkte MelteVo-LAN-Verbindungen";
            // The rule allows only this executable, so other programs gain nothing from the open
            // port.
            rule.ApplicationName = Environment.ProcessPath;
            rule.Protocol = 6; // TCP
            rule.LocalPorts = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            rule.Direction = 1; // inbound
            rule.Profiles = 3; // domain and private
            rule.Action = 1; // allow
            rule.EdgeTraversal = false;
            rule.Enabled = true;
            policy.Rules.Add(rule);
            ClientDiagnostics.Event("direct_transport", "temporary_firewall_rule_added");
            return new TemporaryDirectFirewallRule(policy);
        }
        catch (Exception ex)
        {
            // Without the rights to change the firewall the session continues without the rule.
            ClientDiagnostics.Exception("direct_transport", "temporary_firewall_rule_unavailable", ex);
            // A null result means the session runs without a firewall rule.
            return null;
        }
    }

    public void Dispose()
    {
        // Only the first Dispose call removes the rule, even when calls race or repeat.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            dynamic policy = _policy;
            policy.Rules.Remove(RuleName);
            ClientDiagnostics.Event("direct_transport", "temporary_firewall_rule_removed");
        }
        catch { }
    }
}
