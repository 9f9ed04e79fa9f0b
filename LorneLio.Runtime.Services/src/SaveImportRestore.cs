/*
 * Declares the records for a save import and restore: two public results for callers, and two
 * internal records for restore state and a pending transaction, which can nest an earlier restore
 * state.
 */
using LorneLio.Runtime;

namespace LorneLio.Runtime.Services;

/// <summary>Public restore/import result containing the entire manual transaction path.</summary>
public sealed record SaveImportReceipt(
    string TransactionId,
    string ImportedBackupId,
    string PreservedBackupId,
    string PreservedOriginalDirectory,
    string RestoredDirectory);

/// <summary>Outcome of recovering a save transaction.</summary>
public sealed record SaveRecoveryResult(bool Recovered, string TransactionId, string Detail);

/// <summary>
/// Links a save identity and relative directory to a rollback backup id and transaction id.
/// </summary>
internal sealed record SaveRestoreState(
    int SchemaVersion,
    SaveIdentity Identity,
    string RelativeDirectory,
    string RollbackBackupId,
    string TransactionId);

/// <summary>
/// PreviousState is nullable, so a pending transaction may hold no earlier restore state.
/// </summary>
internal sealed record PendingSaveTransaction(
    int SchemaVersion,
    string TransactionId,
    SaveDirectoryMapping Mapping,
    string OriginalRelativePath,
    string StagingRelativePath,
    string PreservedBackupId,
    string ImportedBackupId,
    SaveRestoreState? PreviousState);
