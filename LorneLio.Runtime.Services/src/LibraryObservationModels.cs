/*
 * Immutable records carry library scan results, per-item observations and artwork, with no
 * behavior beyond record equality and JSON handling.
 */
using System.Text.Json.Serialization;

namespace LorneLio.Runtime.Services;

public sealed record LibraryDiscoveryResult(
    IReadOnlyList<LocalContentCandidate> Candidates,
    IReadOnlyList<LibraryDiscoveryIssue> Issues,
    bool Truncated);

public sealed record LibraryCoreObservation(
    string BackendId,
    string BackendRevision,
    string ContentSha256,
    string? TitleId = null,
    string? BuildId = null,
    string? DisplayName = null,
    string? DisplayVersion = null,
    bool LoaderAccepted = false,
    string Provenance = "",
    DateTimeOffset? ObservedUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ContentKind = null);

public sealed record LibraryArtwork(
    string Sha256,
    string MediaType,
    int Width,
    int Height,
    int Bytes);

/// <summary>
/// Record equality compares Bytes by array reference, not by content.
/// </summary>
public sealed record LibraryArtworkData(LibraryArtwork Metadata, byte[] Bytes);
