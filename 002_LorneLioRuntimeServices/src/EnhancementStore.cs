using System.Security.Cryptography;
using System.Text.Json;

namespace LorneLio.Runtime.Services;

internal sealed record EnhancementCatalogRecord(int SchemaVersion, string Sha256, EnhancementProfile Profile);

/// <summary>
/// Stored form of a receipt, with its SHA-256 checksum kept alongside.
/// </summary>
internal sealed record EnhancementReceiptRecord(
    int SchemaVersion,
    string Sha256,
    EnhancementApplicationReceipt Receipt);
