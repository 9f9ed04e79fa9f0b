/*
 * Record of a frame-rate source's repository, commit, blob and license details.
 */
namespace LorneLio.Runtime.Enhancements;

public sealed record FrameRateSourceReference(
    string Url,
    string Repository,
    string Commit,
    string BlobSha,
    string LicenseObservation);
