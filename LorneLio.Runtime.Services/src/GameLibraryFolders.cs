using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorneLio.Runtime.Services;

// A local folder the user added to the library: scanned top-level or
// recursively, and optionally scanned at startup.
public sealed record GameLibraryFolder(
    string Id,
    string AbsolutePath,
    bool Recursive = true,
    bool ScanAtStartup = true);

/// <summary>
/// The saved folder list, with SchemaVersion stored beside the folders.
/// </summary>
internal sealed record GameLibraryFolders(
    int SchemaVersion,
    IReadOnlyList<GameLibraryFolder> Folders);

// A scan's incremental progress over a folder: the current stage, the file
// currently being worked on, and running counts for the walk and the import.
public sealed record LibraryFolderProgress(
    string Stage,
    string FileName,
    int Discovered,
    int Processed,
    int Added,
    int Unchanged,
    long BytesRead = 0,
    long TotalBytes = 0);

// A per-file record for one entry in an import pass: where on disk it is,
// what entry it became (if any), and the outcome ("added", "unchanged",
// "duplicate", or "failed").
public sealed record LibraryFolderImportItem(
    string AbsolutePath,
    string EntryId,
    string Outcome,
    string? Detail = null);

// The summary of one per-folder import pass: every imported entry, the issues
// hit, whether the enumeration was truncated, and whether it was canceled.
public sealed record LibraryFolderImportResult(
    IReadOnlyList<LibraryFolderImportItem> Items,
    IReadOnlyList<LibraryDiscoveryIssue> Issues,
    bool Truncated,
    bool Canceled)
{
    /// <summary>
    /// Each count rescans Items, so reading all three costs three passes; with an empty Items every
    /// count is zero. Outcome matching is exact and case-sensitive, so "Added" is counted nowhere.
    /// </summary>
    public int Added => Items.Count(i => i.Outcome == "added");
    /// <summary>
    /// "duplicate" folds into Unchanged, so Added + Unchanged + Failed equals Items.Count only when
    /// every outcome is one of the four listed strings.
    /// </summary>
    public int Unchanged => Items.Count(i => i.Outcome is "unchanged" or "duplicate");
    public int Failed => Items.Count(i => i.Outcome == "failed");
}
