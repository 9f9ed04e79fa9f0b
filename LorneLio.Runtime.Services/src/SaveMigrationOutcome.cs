/*
 * Two single-field records, each wrapping one string identifier.
 */
namespace LorneLio.Runtime.CombatMigration;

public sealed record SaveMigrationOutcome(string Id);

public sealed record SaveMigrationReceipt(string ReceiptId);
