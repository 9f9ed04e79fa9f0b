/*
 * Immutable record pairing a relative path with a string code, compared by value.
 */
namespace LorneLio.Runtime.Services;

public sealed record LibraryDiscoveryIssue(
    string RelativePath,
    string Code);
