/*
 * Defines the data shapes for shared setup prerequisites: a target naming the backend launch and
 * workspace for one profile, an immutable setup fact that refers back to an earlier fact by id,
 * and a backend outcome whose defaults describe a prerequisite no import has touched. All three
 * are records, so instances compare by value and change only through with-expressions.
 */
namespace LorneLio.Runtime.Services;

/// <summary>The current executable owner for one backend's shared setup state.</summary>
public sealed record SharedPrerequisiteTarget
{
    public required BackendLaunch Launch { get; init; }

    public required string WorkspaceBase { get; init; }

    /// <summary>
    /// Falls back to "default" when the caller sets nothing, while the outcome's ProfileId falls
    /// back to an empty string.
    /// </summary>
    public string ProfileId { get; init; } = "default";
}

/// <summary>One immutable local setup fact, independent from a game's `prod.keys` slot.</summary>
public sealed record SharedPrerequisiteRevision(
    string Id,
    string Kind,
    string Slot,
    string PreviousRevisionId,
    DateTimeOffset StoredUtc,
    string SourceForm);

/// <summary>A sanitized backend observation for one shared prerequisite in one profile.</summary>
public sealed record SharedPrerequisiteOutcome
{
    public string BackendId { get; init; } = "";

    public string BackendRevision { get; init; } = "";

    public string AdapterVersion { get; init; } = "";

    public string InstallationFingerprint { get; init; } = "";

    public string ProfileId { get; init; } = "";

    public string Kind { get; init; } = "";

    public string Slot { get; init; } = "";

    public string SourceRevisionId { get; init; } = "";

    /// <summary>
    /// Together with Message and RollbackStatus, this default lets a freshly constructed outcome
    /// read as "no import attempted" without any field being set.
    /// </summary>
    public string Status { get; init; } = "pending";

    public string ErrorCode { get; init; } = "";

    public string Message { get; init; } = "No import has been attempted.";

    /// <summary>
    /// Null means the backend reported nothing, which is distinct from an observed false.
    /// </summary>
    public bool? KeysPresent { get; init; }

    public bool? HeaderKeyUsable { get; init; }

    public string FirmwareVersion { get; init; } = "";

    public string FirmwareValidationScope { get; init; } = "";

    /// <summary>
    /// Null marks a count that was never reported, so it is not confused with an observed zero.
    /// </summary>
    public int? FirmwareArchiveCount { get; init; }

    public int? FirmwareMetadataCount { get; init; }

    public string FirmwareReceiptId { get; init; } = "";

    public bool? FirmwarePackageComplete { get; init; }

    public bool? FirmwareInstalledInventoryVerified { get; init; }

    public bool? FirmwareSignatureAuthenticated { get; init; }

    public bool? FirmwareRetailQualified { get; init; }

    public string RollbackStatus { get; init; } = "not_imported";

    public bool Attempted { get; init; }

    public bool AlreadyProvisioned { get; init; }

    public bool NativeImportAccepted { get; init; }

    public bool FreshWorkerObserved { get; init; }

    public DateTimeOffset? ObservedUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check unless a caller
    /// sets null explicitly.
    /// </summary>
    public IReadOnlyList<string> IssueCodes { get; init; } = Array.Empty<string>();

    public string ObservationScope { get; init; } =
        "Local native prerequisite observations only; each game's key coverage and firmware requirements remain unverified.";
}
