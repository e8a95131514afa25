using System;
using System.Collections.Generic;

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
