/*
 * Describes a 60 fps frame rate payload with its evidence hashes, and an assessment that pairs an
 * entry with its identity match and a block reason. CanApply is one chain of checks, so any single
 * unmet check, such as a non-exact build match or a missing hash, makes it false.
 */
using System.Security.Cryptography;

namespace LorneLio.Runtime.Enhancements;

public sealed partial record FrameRateCompatibilityEntry
{
    /// <summary>
    /// CanApply accepts only 60, so an entry set to any other rate never applies.
    /// </summary>
    public int TargetFps { get; init; } = 60;
    public string QualifiedPayloadId { get; init; }
    /// <summary>
    /// CanApply requires this to pass FullHex with length 64, the length of a hex-written SHA-256
    /// digest.
    /// </summary>
    public string PayloadSha256 { get; init; }
    public string QualificationReportSha256 { get; init; }
    public bool NormalGameSpeedVerified { get; init; }
    public bool RequestedHardwareValidated { get; init; }
}

public sealed partial record FrameRateCompatibilityAssessment(
    FrameRateCompatibilityEntry Entry,
    FrameRateIdentityMatch IdentityMatch,
    string ApplyBlockReason)
{
    /// <summary>
    /// Both the entry's ApplyBlockReason and the assessment's must be blank, and a whitespace-only
    /// reason counts as blank.
    /// </summary>
    public bool CanApply =>
        Entry.Status == FrameRateSupportState.VerifiedExact
        && Entry.TargetFps == 60
        && Entry.Mechanism == FrameRateMechanism.Dialog213Patch
        && IdentityMatch == FrameRateIdentityMatch.ExactBuild
        && FrameRateCompatibilityCatalog.FullHex(Entry.VerifiedBuildId, 64)
        && Entry.ExpectedOriginalEvidence == FrameRateOriginalEvidence.VerifiedExactExecutable
        && !string.IsNullOrWhiteSpace(Entry.ExpectedOriginalProvenance)
        && Entry.RedistributionPermissionVerified
        && !string.IsNullOrWhiteSpace(Entry.QualifiedPayloadId)
        && FrameRateCompatibilityCatalog.FullHex(Entry.PayloadSha256, 64)
        && FrameRateCompatibilityCatalog.FullHex(Entry.QualificationReportSha256, 64)
        && Entry.NormalGameSpeedVerified
        && Entry.RequestedHardwareValidated
        && string.IsNullOrWhiteSpace(Entry.ApplyBlockReason)
        && string.IsNullOrWhiteSpace(ApplyBlockReason);
}
