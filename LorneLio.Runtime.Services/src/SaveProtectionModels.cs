/*
 * Immutable records describe save data: an identity made of title, user, backend and format, its
 * mapping to a relative directory with a verification state, backup manifests listing files and
 * directories, and reviews of indexed imports.
 */
using System;
using System.Collections.Generic;

namespace LorneLio.Runtime.Services;

public sealed record IndexedSaveImportReview(
    string ReviewId,
    string BackendId,
    string TitleId,
    string UserId,
    string SourceOrigin,
    int SourceFiles,
    int DestinationFiles,
    DateTimeOffset CreatedUtc);

public sealed record SaveIdentity(
    string TitleId,
    string UserId,
    string BackendId,
    string FormatId,
    string FormatVersion)
{
    /// <summary>
    /// Builds a new identity rather than changing this one, passing the title and user through
    /// Ids.Hex with lengths 16 and 32 and the other fields through Ids.Slug.
    /// </summary>
    public SaveIdentity Canonical()
    {
        return new SaveIdentity(
            Ids.Hex(TitleId, 16, "Title ID"),
            Ids.Hex(UserId, 32, "User ID"),
            Ids.Slug(BackendId),
            Ids.Slug(FormatId),
            Ids.Slug(FormatVersion));
    }
}

/// <summary>
/// A mapping left without verification arguments starts as Unverified with empty evidence.
/// </summary>
public sealed record SaveDirectoryMapping(
    SaveIdentity Identity,
    string RelativeDirectory,
    SaveMappingVerification Verification = SaveMappingVerification.Unverified,
    string VerificationEvidence = "");

public sealed record SaveBackupManifest(
    int SchemaVersion,
    string BackupId,
    SaveIdentity Identity,
    DateTimeOffset CreatedUtc,
    string OriginalRelativeDirectory,
    string VerificationEvidence,
    IReadOnlyList<ContentFile> Files,
    IReadOnlyList<string> Directories);

public sealed record SaveBackup(
    SaveBackupManifest Manifest,
    string DirectoryPath);
