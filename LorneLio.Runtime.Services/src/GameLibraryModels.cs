using System;
using System.Collections.Generic;

namespace LorneLio.Runtime.Services;

/// <summary>Immutable resolved launch target with the hash it was verified against.</summary>
public sealed record LibraryLaunchTarget(
    GameLibraryEntry Entry,
    string AbsolutePath,
    string VerifiedSha256,
    DateTimeOffset VerifiedUtc);

/// <summary>On-disk index shape.</summary>
internal sealed record LibraryIndex(
    int SchemaVersion,
    long Generation,
    IReadOnlyList<GameLibraryEntry> Entries);

/// <summary>Integrity envelope pairing the index with its SHA-256 hash.</summary>
internal sealed record LibraryIndexEnvelope(LibraryIndex Index, string Sha256);

public sealed record GameLibraryEntry(string Id);
