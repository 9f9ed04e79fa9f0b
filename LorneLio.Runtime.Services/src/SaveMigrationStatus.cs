using LorneLio.Runtime.CombatMigration;

namespace LorneLio.Runtime.Services;

/// <summary>Snapshot of the migration receipts and the last outcomes.</summary>
public sealed record SaveMigrationStatus(
    IReadOnlyList<SaveMigrationReceipt> Receipts,
    IReadOnlyList<SaveMigrationOutcome> LastOutcomes);
