/*
 * Modes for provisioning shared prerequisites: pending ones, retrying failures, or reapplying.
 */
namespace LorneLio.Runtime.Services;

public enum SharedPrerequisiteProvisionMode
{
    Pending,
    RetryFailures,
    Reapply
}
