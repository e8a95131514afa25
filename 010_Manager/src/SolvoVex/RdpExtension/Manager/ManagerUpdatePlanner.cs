/*
 * Declares two immutable records: an update package's contents, and a chosen manager installation
 * plan.
 */
using System.Collections.Generic;
using JetUpdater;

namespace SolvoVex.RdpExtension.Manager;

/// <summary>
/// Record equality compares Files by list reference, not by the files the list contains.
/// </summary>
internal sealed record UpdatePackage(string Root, string Version, long Bytes, IReadOnlyList<ReleaseFile> Files, string ManifestJson);

internal sealed record ManagerInstallationPlan(ManagerInstallMode Mode, string Version, string Change);
