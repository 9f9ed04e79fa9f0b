using LorneLio.Runtime.CombatMigration;

namespace LorneLio.Runtime.Services;

/// <summary>Stage-by-stage progress event emitted during a migration run.</summary>
public sealed record SaveMigrationProgress(
    string BackendId,
    string TitleId,
    string Stage,
    int CompletedTargets,
    int TotalTargets);

/// <summary>Aggregate result of one migration run.</summary>
public sealed record SaveMigrationReport(
    IReadOnlyList<SaveMigrationOutcome> Outcomes,
    bool Cancelled,
    DateTimeOffset CompletedUtc,
    string Scope);
