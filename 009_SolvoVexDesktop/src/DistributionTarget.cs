using System;

namespace SolvoVex.Desktop;

/// <summary>Distribution destination identified by its broker and its target code.</summary>
internal sealed record DistributionTarget
{
    /// <summary>User-visible nickname shown in the UI.</summary>
    public string Name { get; set; } = "";

    /// <summary>Target code of the destination.</summary>
    public string Target { get; set; } = "";

    /// <summary>Broker identifier bound to this target.</summary>
    public string Broker { get; set; } = "";

    /// <summary>Case-insensitive equality key independent of user renaming.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Key => Broker.TrimEnd('/').ToUpperInvariant() + "|" + Target.Replace(" ", "").Replace("-", "").ToUpperInvariant();
}
