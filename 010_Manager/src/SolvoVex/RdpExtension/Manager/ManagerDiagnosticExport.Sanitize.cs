using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolvoVex.RdpExtension.Manager;

internal static partial class ManagerDiagnosticExport
{
    /// <summary>
    /// Turns one log line ("&lt;ISO time&gt; &lt;JSON&gt;", as RollingDiagnosticLog writes it) into the record
    /// the export may carry, or null. The time is kept. A Manager line
    /// (src rdp_extension_manager) keeps op, cat, phase and reason; a service line (component
    /// rdp_extension) keeps operation, failure_reason, broker_error, relay, http_status and stage.
    /// Every other field is dropped, and a kept field whose value is not on its list rejects the
    /// whole line.
    /// </summary>
    internal static Dictionary<string, object?>? Sanitize(string line)
    {
        var space = line.IndexOf(' ');
        if (space < 0 || line.Length > MaximumLineCharacters ||
            !DateTimeOffset.TryParseExact(line[..space], "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var time))
            return null;
        try
        {
            using var document = JsonDocument.Parse(line[(space + 1)..], new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var record = new Dictionary<string, object?>(StringComparer.Ordinal) { ["time"] = time.ToString("O") };
            bool Keep(string name, HashSet<string>? allowed, bool required = false)
            {
                if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return !required;
                var text = value.ValueKind == JsonValueKind.String ? value.GetString()! : null;
                if (text is null || (allowed is not null && !allowed.Contains(text))) return false;
                record[name] = text;
                return true;
            }
            if (root.TryGetProperty("src", out var source) && source.ValueKind == JsonValueKind.String && source.GetString() == "rdp_extension_manager")
            {
                record["src"] = "rdp_extension_manager";
                if (!Keep("op", Operations, true) || !Keep("cat", Reasons) || !Keep("phase", Stages)) return null;
                // The reason is the whole fixed code, e.g. "EnrollmentRdpProvision:Interrupted".
                if (root.TryGetProperty("reason", out var reason) && reason.ValueKind != JsonValueKind.Null)
                {
                    if (reason.ValueKind != JsonValueKind.String ||
                        !Regex.IsMatch(reason.GetString()!, "^[A-Za-z]+:(Timeout|Cancelled|Interrupted|0x[0-9A-F]{8}|HTTP[1-5][0-9]{2})$") ||
                        !Stages.Contains(reason.GetString()!.Split(':')[0]))
                        return null;
                    record["reason"] = reason.GetString();
                }
                return record;
            }
            if (root.TryGetProperty("component", out var component) && component.ValueKind == JsonValueKind.String && component.GetString() == "rdp_extension")
            {
                record["component"] = "rdp_extension";
                if (!Keep("operation", Operations, true) || !Keep("failure_reason", Reasons) || !Keep("broker_error", Reasons) ||
                    !Keep("relay", Transports) || !Keep("stage", Stages))
                    return null;
                if (root.TryGetProperty("http_status", out var status) && status.ValueKind != JsonValueKind.Null)
                {
                    if (!status.TryGetInt32(out var code) || code is < 100 or > 599) return null;
                    record["http_status"] = code;
                }
                return record;
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static readonly HashSet<string> Transports = new(["direct", "relay", "unspecified"], StringComparer.Ordinal);
}
