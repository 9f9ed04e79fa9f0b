/*
 * Positional record describing one compatibility-source check for a backend revision; its four
 * verification flags are constants, unaffected by any constructor value.
 */
using System;
using System.Collections.Generic;

namespace LorneLio.Runtime.Enhancements;

public sealed record CompatibilitySourceAudit(
    string Id,
    string BackendId,
    string BackendRevision,
    string Summary,
    IReadOnlyList<string> SourceUrls,
    DateTimeOffset CheckedUtc)
{
    public bool SourcePresenceVerified => true;
    public bool RuntimeBehaviorVerified => false;
    public bool GameFixVerified => false;
    /// <summary>
    /// Fixed to false, so no instance of this audit ever reports that it can be applied.
    /// </summary>
    public bool CanApply => false;
}
