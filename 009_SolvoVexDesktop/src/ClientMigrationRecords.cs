using System;
using System.Collections.Generic;
using JetUpdater;

namespace SolvoVex.Desktop;

internal sealed record ClientMigrationStoreState(
    long Sequence,
    string EnvelopeHash,
    Guid MigrationId,
    string FromAuthority,
    string ToAuthority,
    string Phase);

internal sealed record ClientMigrationStoreResult(ClientMigrationStoreState State, bool Changed);

/// <summary>
/// Record equality compares Before and After by array reference, not by byte content.
/// </summary>
internal sealed record ClientMigrationStoreEntry(string Kind, byte[] Before, byte[] After);

/// <summary>
/// Equality also compares both lists by reference.
/// </summary>
internal sealed record ClientMigrationStoreJournal(
    int Version,
    ClientMigrationStoreState State,
    List<string> RetiredAuthorities,
    List<ClientMigrationStoreEntry> Entries,
    string SourceCompanyHash);

/// <summary>
/// The migration helper's handoff file (.migration/activation.json): the verified notice, the
/// executable and user it belongs to, which processes to restart, and how far the helper got
/// (Pending, Stopping, Committed, Restarting).
/// </summary>
internal sealed record ClientMigrationHandoff(
    int Version,
    string Executable,
    string UserSid,
    byte[] Envelope,
    string EnvelopeHash,
    bool HostPresent,
    bool HostActive,
    bool ViewerPresent,
    string Phase);

/// <summary>The updater's record of an installation: "&lt;install&gt;.update/installation.json".</summary>
internal sealed record MigrationInstallation(string InstallRoot, UpdateTrust Trust, string UserSid, string Language);
