/*
 * Immutable progress snapshot: completed versus total targets, tagged by backend, kind, slot and
 * stage.
 */
namespace LorneLio.Runtime.Services;

public sealed record SharedPrerequisiteProgress(
    string BackendId,
    string Kind,
    string Slot,
    string Stage,
    int CompletedTargets,
    int TotalTargets);
