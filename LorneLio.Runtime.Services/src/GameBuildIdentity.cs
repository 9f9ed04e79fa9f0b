/*
 * Wraps one build identifier string in its own record type.
 */
namespace LorneLio.Runtime;

public sealed record GameBuildIdentity(string BuildId);
