/*
 * Changes settings and module bytes on one runtime and keeps what it needs to undo them. Originals
 * are read before any change. ApplyAsync sets each override and verifies it by reading it back,
 * while patches go through prepare, apply and get requests with a byte read-back. RestoreAsync and
 * RestorePatchesAsync report success as a bool instead of throwing, and DisposeAsync, unless
 * Complete() ran, rolls back applied patches and then restores settings.
 */
using System.Text.Json;
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime;

/// <summary>
/// Transient setting overrides and module_bytes_v1 patches on one runtime. Disposed before
/// Complete(), it puts back what it changed.
/// </summary>
public sealed class NxSettingsTransaction : IAsyncDisposable
{
    private readonly NxRuntime _runtime;
    private readonly IReadOnlyList<RuntimeSettingChange> _changes;
    private readonly bool _hasPatchWork;
    private readonly List<GamePatch> _prepared = [];
    /// <summary>
    /// Lists patches in apply order so rollback can go newest first. A patch is added before its
    /// apply request, so a failed or unverified apply is still rolled back.
    /// </summary>
    private readonly List<GamePatch> _applied = [];
    private readonly List<GamePatchAcknowledgement> _acknowledgements = [];
    /// <summary>
    /// True from the start of ApplyAsync until RestoreAsync reads every original back, so a failure
    /// partway through still restores on dispose.
    /// </summary>
    private bool _settingsChanged;
    private bool _completed;

    internal NxSettingsTransaction(NxRuntime runtime, IReadOnlyList<RuntimeSettingChange> changes,
        IReadOnlyList<SettingState> originals, bool hasPatchWork)
    {
        _runtime = runtime;
        _changes = changes;
        _hasPatchWork = hasPatchWork;
        Originals = originals;
    }

    public IReadOnlyList<SettingState> Originals { get; }
    public IReadOnlyList<SettingState> Effective { get; private set; } = [];
    /// <summary>
    /// ToArray hands out a copy, so later applies don't change a list a caller already holds.
    /// </summary>
    public IReadOnlyList<GamePatchAcknowledgement> PatchAcknowledgements => _acknowledgements.ToArray();

    public async Task ApplyAsync(CancellationToken ct)
    {
        _settingsChanged = true;
        var effective = new List<SettingState>();
        foreach (var change in _changes)
            effective.Add(await SetAsync(change.Id, change.Value, ct)
                ?? throw new NxException("effective_state_mismatch", $"Setting {change.Id} did not read back the requested value."));
        Effective = effective;
    }

    /// <summary>
    /// Puts every original effective value back; true only when each reads back equal.
    /// </summary>
    public async Task<bool> RestoreAsync()
    {
        try
        {
            foreach (var original in Originals)
                if (await SetAsync(original.Id, original.Effective!.Value, CancellationToken.None) is null) return false;
            _settingsChanged = false;
            return true;
        }
        catch { return false; }
    }

    public void Complete() => _completed = true;

    public Task RequirePatchPolicyAsync(IReadOnlyList<GamePatch> patches, CancellationToken ct)
    {
        // An empty patch list passes; otherwise both the hasPatchWork flag and every
        // PatchCapabilities entry are needed.
        if (patches.Count != 0 && (!_hasPatchWork || !NxRuntime.PatchCapabilities.All(_runtime.Supports)))
            throw new NxException("game_patch_unsupported", "This backend worker cannot prepare, apply, read back and roll back module_bytes_v1 patches.");
        // With no frame-rate policy set, any patch mismatches; a 60 FPS patch passes only after
        // SetFrameRatePolicyAsync(60).
        if (patches.Any(patch => patch.TargetFrameRate != _runtime.FrameRatePolicy))
            throw new NxException("frame_rate_policy_mismatch", "A patch targets a frame rate other than the runtime's frame-rate policy.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The worker checks the loaded module's original bytes at every write before acknowledging.
    /// </summary>
    public async Task PreparePatchAsync(GamePatch patch, CancellationToken ct)
    {
        var acknowledgement = (await _runtime.CallAsync("game_patch.prepare", patch, ct)).Deserialize<GamePatchAcknowledgement>(NxRuntime.Json)!;
        _prepared.Add(patch);
        _acknowledgements.Add(acknowledgement);
    }

    public async Task ApplyPatchesAsync(CancellationToken ct)
    {
        // ToArray snapshots the pending patches before the loop adds to _applied, so a second call
        // applies only patches prepared since.
        foreach (var patch in _prepared.Except(_applied).ToArray())
        {
            _applied.Add(patch);
            await _runtime.CallAsync("game_patch.apply", new { recipe_id = patch.RecipeId }, ct);
            if (!await HoldsAsync(patch, write => write.Replacement, ct))
                throw new NxException("game_patch_readback_mismatch", $"Patch {patch.RecipeId} did not read back its replacement bytes.");
            // Matches by RecipeId, so when two patches share an id, only the first acknowledgement
            // is marked applied.
            var index = _acknowledgements.FindIndex(x => x.RecipeId == patch.RecipeId);
            _acknowledgements[index] = _acknowledgements[index] with { Applied = true };
        }
    }

    /// <summary>
    /// Rolls back what this transaction applied, newest first, then verifies the original bytes of
    /// every patch it prepared.
    /// </summary>
    public async Task<bool> RestorePatchesAsync()
    {
        try
        {
            for (var i = _applied.Count - 1; i >= 0; i--)
            {
                await _runtime.CallAsync("game_patch.rollback", new { recipe_id = _applied[i].RecipeId }, CancellationToken.None);
                _applied.RemoveAt(i);
            }
            // Patches that were prepared but never applied are checked too; any mismatch or
            // exception yields false.
            foreach (var patch in _prepared)
                if (!await HoldsAsync(patch, write => write.Original, CancellationToken.None)) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Undoes a patch that an earlier transaction on this runtime applied.
    /// </summary>
    public async Task RollbackExistingPatchAsync(GamePatch original, GamePatchAcknowledgement acknowledgement, CancellationToken ct)
    {
        // This patch is not added to this transaction's lists, so disposing the transaction leaves
        // this rollback alone.
        await _runtime.CallAsync("game_patch.rollback", new { recipe_id = acknowledgement.RecipeId }, ct);
        if (!await HoldsAsync(original, write => write.Original, ct))
            throw new NxException("game_patch_rollback_unverified", $"Patch {original.RecipeId} did not read back its original bytes.");
    }

    public void FaultOwner() => _runtime.Fault();

    public async ValueTask DisposeAsync()
    {
        if (_completed) return;
        // Both restore results are ignored here, and patches go back before settings.
        if (_applied.Count != 0) await RestorePatchesAsync();
        if (_settingsChanged) await RestoreAsync();
    }

    /// <summary>
    /// Sets a transient override and reads it back; null when the read-back value differs.
    /// </summary>
    private async Task<SettingState?> SetAsync(string id, JsonElement value, CancellationToken ct)
    {
        await _runtime.CallAsync("setting.set_override", new { id, value }, ct);
        var state = await _runtime.GetSettingAsync(id, ct);
        // DeepEquals compares JSON structure, so "high" read back as "high" passes, while any
        // other or missing value gives null.
        return state.Effective is { } effective && JsonElement.DeepEquals(effective, value) ? state : null;
    }

    private async Task<bool> HoldsAsync(GamePatch patch, Func<GamePatchWrite, byte[]> expected, CancellationToken ct)
    {
        var bytes = (await _runtime.CallAsync("game_patch.get", new { recipe_id = patch.RecipeId }, ct)).GetProperty("bytes").Deserialize<byte[][]>()!;
        // The answer needs exactly one byte array per write, in write order; the example's
        // one-write patch reads back [0x3C] after apply.
        return bytes.Length == patch.Writes.Count && patch.Writes.Select(expected).Zip(bytes).All(pair => pair.First.AsSpan().SequenceEqual(pair.Second));
    }
}
