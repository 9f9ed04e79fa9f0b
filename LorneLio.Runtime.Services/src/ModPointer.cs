/*
 * Defines an immutable record pairing a schema version with a revision identifier.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;

namespace LorneLio.Runtime.Services;

/// <summary>
/// As a record, two instances are equal when both values match.
/// </summary>
internal sealed record ModPointer(int SchemaVersion, string RevisionId);
