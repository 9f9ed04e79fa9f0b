/*
 * Immutable records that describe a mod set bound to a game build, installed mods with their
 * receipts, path conflicts, and two ways of applying mods: file overlays and directory mounts.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LorneLio.Runtime;

namespace LorneLio.Runtime.Services;

/// <summary>
/// ParentRevisionId is nullable, so a revision need not name a parent; record equality compares
/// Mods by list reference, not by contents.
/// </summary>
public sealed record ModRevision(
    int SchemaVersion,
    string RevisionId,
    string? ParentRevisionId,
    GameBuildIdentity Binding,
    IReadOnlyList<ModSelection> Mods,
    DateTimeOffset CreatedUtc);

public sealed record InstalledMod(ModSelection Selection, ModReceipt Receipt);

public sealed record ModConflict(string Path, IReadOnlyList<string> ModIds);

public sealed record OverlayFile(
    string TargetPath,
    string SourcePath,
    string Sha256,
    long Size,
    string ModId);

public sealed record ModOverlayPlan(
    GameBuildIdentity Binding,
    string RevisionId,
    IReadOnlyList<OverlayFile> Files);

/// <summary>
/// Order is a plain int; nothing here checks its range or its uniqueness across mounts.
/// </summary>
public sealed record ModNativeMount(
    string ModId,
    string ReceiptId,
    string AbsoluteDirectory,
    int Order,
    IReadOnlyList<ContentFile> Files);

public sealed record ModNativeMountPlan(
    GameBuildIdentity Binding,
    string RevisionId,
    IReadOnlyList<ModNativeMount> Mounts);

public sealed record ModReceipt(string ReceiptId);
