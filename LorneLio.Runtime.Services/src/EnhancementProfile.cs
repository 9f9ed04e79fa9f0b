using System.Text.Json;

namespace LorneLio.Runtime.Services;

/// <summary>
/// One versioned enhancement profile, bound to a title, its full 64-hex main build and a backend.
/// </summary>
public sealed record EnhancementProfile
{
    public string ProfileId { get; init; } = "";
    public string Version { get; init; } = "";
    public EnhancementStatus Status { get; init; }
    public string TitleId { get; init; } = "";
    public string BuildId { get; init; } = "";
    public string BackendId { get; init; } = "";
    public IReadOnlyList<EnhancementChange> Changes { get; init; } = [];
}

public sealed record EnhancementChange(
    string ChangeId,
    EnhancementChangeKind Kind,
    EnhancementSettingChange? Setting = null,
    GamePatch? GamePatch = null);

/// <summary>
/// A module_bytes_v1 patch: byte writes into the loaded main module, each guarded by its original bytes.
/// </summary>
public sealed record GamePatch(string RecipeId, int TargetFrameRate, IReadOnlyList<GamePatchWrite> Writes);

public sealed record GamePatchWrite(long Offset, byte[] Original, byte[] Replacement);

public sealed record GamePatchAcknowledgement(string RecipeId, bool Applied);

public sealed record EnhancementOriginalSetting(string SettingId, JsonElement Effective, JsonElement? Persisted);

public sealed record EnhancementReceiptEvent(EnhancementReceiptStatus Status, string Detail, DateTimeOffset AtUtc);

public sealed record EnhancementHardwareInfo(string GpuVendorId, string GpuDeviceId, string DriverVersion);

/// <summary>
/// What is known of the loaded game, the backend and the active enhancements when a profile is evaluated.
/// </summary>
public sealed record EnhancementContext
{
    public string? TitleId { get; init; }
    public string? BuildId { get; init; }
    public string? DisplayVersion { get; init; }
    public string? BackendId { get; init; }
    public string? BackendRevision { get; init; }
    public string? BackendAdapterVersion { get; init; }
    public string? BackendArtifactManifestSha256 { get; init; }
    public bool IdentityVerified { get; init; }
    public IReadOnlyList<string> GamePatchAdapters { get; init; } = [];
    public EnhancementHardwareInfo? Hardware { get; init; }
    public bool HardwareVerified { get; init; }
    public IReadOnlyList<string> ActiveProfileIds { get; init; } = [];
    public IReadOnlyList<string> ActivePatchReceiptIds { get; init; } = [];
}

public sealed record EnhancementIssue(string Code, string Message);

public sealed record EnhancementPlan(
    EnhancementProfile Profile,
    string ProfileSha256,
    EnhancementContext Context,
    IReadOnlyList<EnhancementChange> Changes,
    IReadOnlyList<EnhancementIssue> Issues,
    bool ExperimentalOptIn)
{
    public bool Applicable => Issues.Count == 0;
}
