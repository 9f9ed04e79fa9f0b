/*
 * Immutable records describing an enhancement request, the hardware and patch context it is
 * checked against, and the applied outcome as a receipt plus effective settings.
 */
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Enhancements;

public sealed record EnhancementSelection(
    string ProfileId,
    string Version,
    IReadOnlyList<string>? SelectedChangeIds = null,
    bool AllowExperimental = false);

public sealed record EnhancementEnvironment
{
    public EnhancementHardwareInfo? Hardware { get; init; }

    public bool HardwareVerified { get; init; }

    public IReadOnlyList<string> ActivePatchReceiptIds { get; init; } = Array.Empty<string>();

    public bool ActivePatchSetVerified { get; init; }
}

public sealed record EnhancementApplicationResult(
    EnhancementApplicationReceipt Receipt,
    IReadOnlyList<SettingState> EffectiveSettings)
{
    /// <summary>
    /// Both verification flags are constant false on every result, whatever receipt or settings it
    /// holds.
    /// </summary>
    public bool GameplayVerified => false;

    public bool OfficialUpgradeParityVerified => false;
}
