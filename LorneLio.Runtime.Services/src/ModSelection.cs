/*
 * Holds one immutable mod selection: identifiers, an enabled flag and an integer order.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorneLio.Runtime.Services;

/// <summary>
/// Equality compares all four values, so a different Order makes selections unequal.
/// </summary>
public sealed record ModSelection(string ModId, string ReceiptId, bool Enabled, int Order);
