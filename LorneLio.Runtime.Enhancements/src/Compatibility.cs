namespace LorneLio.Runtime.Enhancements;

/// <summary>One compatibility rule. It never establishes that its action was
/// legitimate for a specific local session.</summary>
public sealed record CompatibilityIssue
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Match lists default to empty rather than null, so readers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<string> TitleIds { get; init; } = [];
    public IReadOnlyList<string> GameNames { get; init; } = [];
    public IReadOnlyList<string> BackendIds { get; init; } = [];
    public IReadOnlyList<string> ReportedPlatforms { get; init; } = [];
    public IReadOnlyList<string> Symptoms { get; init; } = [];
    public string ReportedEnvironment { get; init; } = "";
    /// <summary>
    /// Defaults to "open_report"; Status is free text, so any other value is accepted unchecked.
    /// </summary>
    public string Status { get; init; } = "open_report";
    public IReadOnlyList<CompatibilityEvidence> Evidence { get; init; } = [];
    public IReadOnlyList<string> ValidationNeeded { get; init; } = [];
    public IReadOnlyList<CompatibilityAction> Actions { get; init; } = [];
    /// <summary>
    /// Default is the zero DateTimeOffset, so a record built without setting this carries no real
    /// check time.
    /// </summary>
    public DateTimeOffset CheckedUtc { get; init; }

    /// <summary>This record never certifies that a reported fix was chosen.</summary>
    public bool ConfirmedFix => false;

    /// <summary>Applyability remains unknown until an explicit session checker exists.</summary>
    public bool CanApply => false;
}

/// <summary>One research step attached to an issue: a reviewable setting, capability or source
/// audit, never an applied fix.</summary>
public sealed record CompatibilityAction
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Kind { get; init; }
    public required string Status { get; init; }
    public required string Explanation { get; init; }
    public string? SettingId { get; init; }
    public string? RequiredCapability { get; init; }
    /// <summary>Names exactly one CompatibilityCatalog.SourceAudits entry when set.</summary>
    public string? SourceAuditId { get; init; }
    public IReadOnlyList<string> EvidenceUrls { get; init; } = [];
    public IReadOnlyList<string> ValidationNeeded { get; init; } = [];
}

/// <summary>A public report, comment or source link behind an issue; UpdatedUtc is null where
/// the source carries no date.</summary>
public sealed record CompatibilityEvidence(
    string Url,
    string Kind,
    string Summary,
    string State,
    DateTimeOffset? UpdatedUtc);

public sealed record CompatibilityQuery
{
    public string? TitleId { get; init; }
    public string? BuildId { get; init; }
    /// <summary>
    /// Defaults to false; the identity fields above are reported values that are unverified unless
    /// this is set.
    /// </summary>
    public bool IdentityVerified { get; init; }
    public string? BackendId { get; init; }
    public string? BackendRevision { get; init; }
    public string? AdapterVersion { get; init; }
    public string? Platform { get; init; }
    public string? GpuVendorId { get; init; }
    public string? GpuDeviceId { get; init; }
    public string? DriverVersion { get; init; }
    /// <summary>
    /// Defaults to false, so the GPU and driver fields count as unverified unless this is set.
    /// </summary>
    public bool HardwareVerified { get; init; }
}

/// <summary>A diagnostic label only. It deliberately does not name an outcome.</summary>
public sealed record CompatibilityActionAssessment(
    CompatibilityAction Action,
    string Status,
    IReadOnlyList<string> BlockingReasons,
    bool? SourceRevisionMatchesAudit = null)
{
    /// <summary>
    /// Fixed at false whatever the status or blocking reasons say; an assessment never permits
    /// applying an action.
    /// </summary>
    public bool CanApply => false;
    public bool ConfirmedFix => false;
}

/// <summary>Read-only compatibility counsel. This intentionally has no action-selection slot.</summary>
public sealed record CompatibilityAssessment(
    CompatibilityIssue Issue,
    string Relevance,
    IReadOnlyList<string> ContextNotes,
    IReadOnlyList<CompatibilityActionAssessment> ActionAssessments)
{
    /// <summary>
    /// Fixed at false regardless of Relevance, matching the issue and action records.
    /// </summary>
    public bool ConfirmedFix => false;
    public bool CanApply => false;
}
