/*
 * Enums for how qualified a backend is, how backends may be selected, and what kind of change an
 * enhancement makes.
 */
using System.Text.Json.Serialization;

namespace LorneLio.Runtime.Services;

public enum BackendQualification
{
    Qualified,
    Experimental,
    Unavailable
}

public enum BackendSelectionMode
{
    QualifiedOnly,
    ExperimentalOptIn
}

public enum EnhancementChangeKind
{
    Settings,
    /// <summary>
    /// Three change kinds use snake_case JSON names.
    /// </summary>
    [JsonStringEnumMemberName("game_patch")]
    GamePatch,
    [JsonStringEnumMemberName("unsupported_platform")]
    UnsupportedPlatform,
    [JsonStringEnumMemberName("separately_supplied_content")]
    SeparatelySuppliedContent
}
