/*
 * Mutable data records for saved recipient lists, tunnel port settings, distribution jobs and the
 * file parts a job sends. Property initializers supply defaults, so an object built without a
 * value for a field keeps the default shown.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed record RecipientList
{
    /// <summary>
    /// A fresh Guid is drawn for each new instance unless a stored value replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<DistributionTarget> Targets { get; set; } = [];
}

internal sealed record TunnelPreference
{
    public string Target { get; set; } = "";
    public bool Automatic { get; set; }
    public int LocalPort { get; set; } = 11433;
    public int RemotePort { get; set; } = 1433;
}

internal sealed record DistributionJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Neuer Job";
    public string Category { get; set; } = "Allgemeine Updates";
    public List<DistributionTarget> Targets { get; set; } = [];
    public List<string> Sources { get; set; } = [];
    public string Destination { get; set; } = @"C:\SolvoVex\Updates";
    public DateTimeOffset StartUtc { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? DeadlineUtc { get; set; }
    public int RetryMinutes { get; set; } = 15;
    public int MaxRetries { get; set; } = 3;
    public FileConflictPolicy Conflict { get; set; } = FileConflictPolicy.KeepBoth;
    public string State { get; set; } = "Gespeichert";
    public int Revision { get; set; } = 1;
    /// <summary>
    /// Recomputed from State on every read and excluded from JSON, so translated text is never
    /// persisted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayState => SolvoVex.Localization.UiLanguage.TranslateKnown(State);
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary => SolvoVex.Localization.UiLanguage.Text("extended.jobSummary", Category, Targets.Count, DisplayState);
}

/// <summary>
/// A positional record, so two parts compare equal only when all eleven values match.
/// </summary>
internal sealed record DistributionPart(string File, string Name, string Hash, long Length, bool Archive, string Root,
    long OriginalLength, Guid? BatchId, int Index, int Count, int SourceIndex);
