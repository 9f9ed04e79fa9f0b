/*
 * A stored record of one attempt to apply an enhancement profile: the profile and its checksum,
 * the context, the chosen change ids, the settings captured before anything changed, native patch
 * acknowledgements, and a status with its history. Its init-only properties are set once, and the
 * store updates a receipt by writing a `with` copy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorneLio.Runtime.Services;

public sealed record EnhancementApplicationReceipt
{
    public int SchemaVersion { get; init; } = 1;

    public string ReceiptId { get; init; } = string.Empty;

    public string SessionId { get; init; } = string.Empty;

    public EnhancementProfile Profile { get; init; } = new();

    public string ProfileSha256 { get; init; } = string.Empty;

    public EnhancementContext Context { get; init; } = new();

    public IReadOnlyList<string> SelectedChangeIds { get; init; } = [];

    public IReadOnlyList<EnhancementOriginalSetting> OriginalSettings { get; init; } = [];

    /// <summary>
    /// Null is left out of the JSON, and the store's checksum is taken over that same JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GamePatchAcknowledgement>? NativePatches { get; init; }

    public bool ExperimentalOptIn { get; init; }

    public EnhancementReceiptStatus Status { get; init; } = EnhancementReceiptStatus.Pending;

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>
    /// RecordOutcome appends one entry per status change, so the last entry matches Status.
    /// </summary>
    public IReadOnlyList<EnhancementReceiptEvent> History { get; init; } = [];

    /// <summary>
    /// A receipt is a ledger entry. It is never evidence that the user's system is stable.
    /// </summary>
    public bool GameplayVerified => false;
}
