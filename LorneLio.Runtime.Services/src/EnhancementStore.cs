/*
 * Keeps enhancement profiles and application receipts as JSON files in two subdirectories, each
 * wrapped with a SHA-256 of its serialized payload that is checked again on every read. Evaluate
 * loads a profile by id and version and returns a plan with the chosen changes and every issue
 * found, rather than throwing for policy problems. Prepare writes a receipt holding the original
 * settings before anything is applied; RecordNativePatches and RecordOutcome then read, copy and
 * rewrite it, so the expected order is Evaluate, Prepare, then the record calls. A missing
 * receipt, or any record whose checksum fails, raises NxException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorneLio.Runtime.Services;

internal sealed record EnhancementCatalogRecord(int SchemaVersion, string Sha256, EnhancementProfile Profile);

internal sealed record EnhancementReceiptRecord(
    int SchemaVersion,
    string Sha256,
    EnhancementApplicationReceipt Receipt);

/// <summary>
/// The enhancement catalogue and receipt ledger: JSON files under one root, each stored with the
/// SHA-256 of its content so that a record edited on disk is refused.
/// </summary>
public sealed class EnhancementStore
{
    /// <summary>
    /// The same options serve both storage and hashing, so changing them changes every checksum and
    /// makes existing records read as corrupt.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };
    private readonly string _profiles;
    private readonly string _receipts;

    public EnhancementStore(string root)
    {
        // CreateDirectory also succeeds when the folder exists; the full path is kept so later
        // paths do not depend on the working directory.
        _profiles = Directory.CreateDirectory(Path.Combine(root, "profiles")).FullName;
        _receipts = Directory.CreateDirectory(Path.Combine(root, "receipts")).FullName;
    }

    /// <summary>
    /// A profile with the same id and version is overwritten. The checksum covers the profile
    /// alone.
    /// </summary>
    public void ImportProfile(EnhancementProfile profile) =>
        Write(ProfilePath(profile.ProfileId, profile.Version), new EnhancementCatalogRecord(1, Sha256(profile), profile));

    public EnhancementPlan Evaluate(string profileId, string version, EnhancementContext context,
        IReadOnlyList<string>? selectedChangeIds, bool allowExperimental)
    {
        var path = ProfilePath(profileId, version);
        // A missing profile yields a plan with a placeholder profile, an empty checksum, no
        // changes and a single issue, instead of an exception.
        if (!File.Exists(path))
            return new(new() { ProfileId = profileId, Version = version }, "", context, [],
                [new("profile_not_found", "The profile is not in the enhancement catalogue.")], allowExperimental);
        var record = Read<EnhancementCatalogRecord>(path);
        // Read returns null for unparseable JSON, and `?.` makes that compare unequal to 1. The
        // hash is recomputed from the deserialized profile, so it matches only if reserializing
        // gives the same bytes.
        if (record?.SchemaVersion != 1 || record.Sha256 != Sha256(record.Profile))
            throw new NxException("enhancement_catalog_corrupt", "The catalogue record does not match its checksum.");
        var profile = record.Profile;
        var issues = new List<EnhancementIssue>();
        // None of these checks stops early, so a plan can carry several issues at once.
        if (profile.Status == EnhancementStatus.Unsupported)
            issues.Add(new("profile_unsupported", "The profile is marked unsupported."));
        if (profile.Status == EnhancementStatus.ResearchCandidate)
            issues.Add(new("research_only", "A research candidate is not applied."));
        if (profile.Status == EnhancementStatus.Experimental && !allowExperimental)
            issues.Add(new("experimental_opt_in_required", "An experimental profile needs an explicit opt-in."));
        if (!context.IdentityVerified)
            issues.Add(new("identity_unverified", "The loaded title and full main build are not verified."));
        if (!string.Equals(profile.TitleId, context.TitleId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(profile.BuildId, context.BuildId, StringComparison.OrdinalIgnoreCase))
            issues.Add(new("build_mismatch", "The profile targets another title or main build."));
        // Compared with plain inequality, unlike the case-insensitive title and build comparison
        // above.
        if (profile.BackendId != context.BackendId)
            issues.Add(new("backend_mismatch", "The profile targets another backend."));
        // With changes "a" and "b" and a selection of "a" and "x", "x" matches no change and is
        // flagged. A null selection skips this check.
        if (selectedChangeIds?.Any(id => profile.Changes.All(change => change.ChangeId != id)) == true)
            issues.Add(new("unknown_change", "A selected change is not part of this profile."));
        // A null selection gives null from Contains, which is not false, so every change is taken;
        // otherwise only listed changes, in profile order. An empty selection leaves none and
        // triggers the next issue.
        var changes = profile.Changes.Where(change => selectedChangeIds?.Contains(change.ChangeId) != false).ToArray();
        if (changes.Length == 0)
            issues.Add(new("no_changes_selected", "No change is selected."));
        if (changes.Any(change => change.Kind == EnhancementChangeKind.UnsupportedPlatform))
            issues.Add(new("unsupported_platform", "A selected change is not supported on this platform."));
        if (changes.Any(change => change.Kind == EnhancementChangeKind.SeparatelySuppliedContent))
            issues.Add(new("separately_supplied_content", "A selected change needs separately supplied content."));
        // Any change carrying a game patch requires the backend to list the module_bytes_v1
        // adapter.
        if (changes.Any(change => change.GamePatch is not null) && !context.GamePatchAdapters.Contains("module_bytes_v1"))
            issues.Add(new("game_patch_adapter_unavailable", "The backend offers no module_bytes_v1 game-patch adapter."));
        if (context.ActiveProfileIds.Contains(profile.ProfileId))
            issues.Add(new("profile_already_active", "The profile is already active on this runtime."));
        // The plan is returned even when issues were found.
        return new(profile, record.Sha256, context, changes, issues, allowExperimental);
    }

    /// <summary>
    /// Written before any change is made, so the originals are on record even if applying is interrupted.
    /// </summary>
    public EnhancementApplicationReceipt Prepare(EnhancementPlan plan, string sessionId,
        IReadOnlyList<EnhancementOriginalSetting> originals, IReadOnlyList<GamePatchAcknowledgement>? patchAcknowledgements)
    {
        // Status starts at ApplyUnknown, not the record's default Pending, and stays there until
        // RecordOutcome is called. The "N" format gives 32 hex digits without hyphens.
        var now = DateTimeOffset.UtcNow;
        var receipt = new EnhancementApplicationReceipt
        {
            ReceiptId = Guid.NewGuid().ToString("N"),
            SessionId = sessionId,
            Profile = plan.Profile,
            ProfileSha256 = plan.ProfileSha256,
            Context = plan.Context,
            SelectedChangeIds = plan.Changes.Select(change => change.ChangeId).ToArray(),
            OriginalSettings = originals,
            NativePatches = patchAcknowledgements,
            ExperimentalOptIn = plan.ExperimentalOptIn,
            Status = EnhancementReceiptStatus.ApplyUnknown,
            CreatedUtc = now,
            UpdatedUtc = now,
            History = [new(EnhancementReceiptStatus.ApplyUnknown, "Original values recorded before any change.", now)]
        };
        return Save(receipt);
    }

    /// <summary>
    /// Replaces the whole acknowledgement list; Status and History are left unchanged.
    /// </summary>
    public EnhancementApplicationReceipt RecordNativePatches(string receiptId, IReadOnlyList<GamePatchAcknowledgement> acknowledgements) =>
        Save(GetReceipt(receiptId) with { NativePatches = acknowledgements, UpdatedUtc = DateTimeOffset.UtcNow });

    public EnhancementApplicationReceipt RecordOutcome(string receiptId, EnhancementReceiptStatus status, string detail)
    {
        var receipt = GetReceipt(receiptId);
        var now = DateTimeOffset.UtcNow;
        // History is copied with one new entry added, so earlier entries are kept.
        return Save(receipt with { Status = status, UpdatedUtc = now, History = [.. receipt.History, new(status, detail, now)] });
    }

    public EnhancementApplicationReceipt GetReceipt(string receiptId)
    {
        var path = ReceiptPath(receiptId);
        if (!File.Exists(path))
            throw new NxException("enhancement_receipt_not_found", "No enhancement receipt has this id.");
        var record = Read<EnhancementReceiptRecord>(path);
        if (record?.SchemaVersion != 1 || record.Sha256 != Sha256(record.Receipt))
            throw new NxException("enhancement_receipt_corrupt", "The enhancement receipt does not match its checksum.");
        return record.Receipt;
    }

    /// <summary>
    /// Each file name is unescaped back to an id, which GetReceipt escapes again. Every receipt of
    /// every session is read, so one corrupt file makes the whole listing throw.
    /// </summary>
    public IReadOnlyList<EnhancementApplicationReceipt> ListReceipts(string sessionId) =>
        Directory.EnumerateFiles(_receipts, "*.json")
            .Select(path => GetReceipt(Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(path))))
            .Where(receipt => receipt.SessionId == sessionId)
            .OrderBy(receipt => receipt.CreatedUtc)
            .ToArray();

    private EnhancementApplicationReceipt Save(EnhancementApplicationReceipt receipt)
    {
        Write(ReceiptPath(receipt.ReceiptId), new EnhancementReceiptRecord(1, Sha256(receipt), receipt));
        return receipt;
    }

    private string ProfilePath(string profileId, string version) =>
        Path.Combine(_profiles, Uri.EscapeDataString(profileId) + "@" + Uri.EscapeDataString(version) + ".json");

    private string ReceiptPath(string receiptId) => Path.Combine(_receipts, Uri.EscapeDataString(receiptId) + ".json");

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 JSON produced with the store's options.
    /// </summary>
    private static string Sha256<T>(T value) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json)));

    private static T? Read<T>(string path)
    {
        // Only malformed JSON becomes null here; I/O errors propagate to the caller.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Writes beside the target and moves over it, so a reader never sees a half-written record.
    /// </summary>
    private static void Write<T>(string path, T record)
    {
        // The temporary file sits in the same folder, and the move with overwrite replaces the
        // target.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(record, Json));
        File.Move(temporary, path, overwrite: true);
    }
}
