/*
 * Applies and rolls back enhancement profiles on one runtime by putting scalar setting changes and
 * native game patches through a runtime settings transaction and recording each step in a store
 * receipt. Every coordinator built for the same runtime shares one session state: an id, an async
 * gate and a stack of applied receipts. Public apply and rollback both take the gate, and rollback
 * pops only the newest receipt. The pre-load path runs PrepareBeforeLoadAsync first, which applies
 * settings but defers patches, then ConfirmLoadedAsync after load, which applies the patches,
 * verifies the settings and marks the receipt Applied.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Enhancements;

/// <summary>
/// Transaction boundary between runtime settings, persisted enhancement receipts and native game-patch acknowledgements.
/// This class deliberately does not know any compatibility list or title-specific feature.
/// </summary>
public sealed class EnhancementCoordinator
{
    /// <summary>
    /// Keyed on the runtime instance, so the session lives as long as that runtime and two
    /// coordinators on the same runtime serialize against each other through one gate.
    /// </summary>
    private static readonly ConditionalWeakTable<NxRuntime, SessionState> Sessions = new();
    private readonly NxRuntime _runtime;
    private readonly EnhancementStore _store;
    private readonly EnhancementEnvironment _environment;
    private readonly SessionState _session;
    public EnhancementCoordinator(NxRuntime runtime, EnhancementStore store, EnhancementEnvironment? environment = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        var value = environment ?? new();
        // ToArray makes a new array, so later changes to the caller's collection do not alter the
        // context this coordinator reports.
        _environment = value with { ActivePatchReceiptIds = value.ActivePatchReceiptIds.ToArray() };
        // The first coordinator for a runtime creates its SessionState; later ones reuse it, so
        // SessionId stays stable across coordinators.
        _session = Sessions.GetOrCreateValue(runtime);
    }

    public string SessionId => _session.Id;

    public EnhancementContext CurrentContext
    {
        get
        {
            // Snapshot taken under the same lock that apply and rollback use to mutate the list;
            // ids come out in application order.
            string[] active; lock (_session.Applied) active = _session.Applied.Select(x => x.Profile.ProfileId).ToArray();
            var content = _runtime.LoadedContent;
            // IdentityVerified needs a 16-hex title id and a 64-hex build id, neither made only of
            // '0' characters. module_bytes_v1 is advertised only when all five game_patch
            // capabilities are supported.
            return new()
            {
                TitleId = content?.TitleId,
                BuildId = content?.BuildId,
                BackendId = _runtime.Backend.BackendId,
                BackendRevision = _runtime.Backend.BackendRevision,
                BackendAdapterVersion = _runtime.Backend.AdapterVersion,
                BackendArtifactManifestSha256 = _runtime.BackendArtifactManifestSha256,
                IdentityVerified = FullHex(content?.TitleId, 16) && FullHex(content?.BuildId, 64),
                DisplayVersion = content?.DisplayVersion,
                GamePatchAdapters = new[] { "game_patch.module_bytes_v1", "game_patch.prepare", "game_patch.apply", "game_patch.get", "game_patch.rollback" }.All(_runtime.Supports) ? ["module_bytes_v1"] : [],
                Hardware = _environment.Hardware, HardwareVerified = _environment.HardwareVerified,
                ActiveProfileIds = active, ActivePatchReceiptIds = _environment.ActivePatchReceiptIds
            };
        }
    }
    /// <summary>
    /// Evaluates against the live runtime context; unlike ApplyAsync it does not take the session
    /// gate.
    /// </summary>
    public EnhancementPlan Evaluate(EnhancementSelection selection)
    {
        return EvaluateBound(selection, CurrentContext);
    }
    /// <summary>
    /// Combines the store's plan issues with session-level conflicts, and returns the same plan
    /// with the extended issue list.
    /// </summary>
    private EnhancementPlan EvaluateBound(EnhancementSelection selection, EnhancementContext context)
    {
        var plan = _store.Evaluate(selection.ProfileId, selection.Version, context, selection.SelectedChangeIds, selection.AllowExperimental);
        var issues = plan.Issues.ToList();
        // True only when the plan contains at least one game patch and the runtime supports all
        // five game_patch capabilities.
        bool native = plan.Changes.Any(change => change.GamePatch is not null) && new[]{"game_patch.prepare","game_patch.apply","game_patch.rollback","game_patch.get","game_patch.module_bytes_v1"}.All(_runtime.Supports);
        // For example, a settings-only plan with an unverified active patch set gets
        // patch_state_unknown; a plan using the native patch path does not.
        if (!_environment.ActivePatchSetVerified && !native) issues.Add(new("patch_state_unknown", "Verify the active patch/mod set, including a deliberately verified unmodified baseline, before applying a profile."));
        lock (_session.Applied)
        {
            // Setting ids already recorded as originals by any active receipt, compared ordinally;
            // a new plan may not touch any of them.
            var occupied = _session.Applied.SelectMany(x=>x.OriginalSettings).Select(x=>x.SettingId).ToHashSet(StringComparer.Ordinal);
            if (plan.Changes.Any(x => x.Setting is {} a && occupied.Contains(a.SettingId))) issues.Add(new("active_setting_conflict", "Another active enhancement owns one of these setting values. Roll it back first."));
            // Only one receipt holding native patches may be active at a time, so a second
            // game-patch plan is flagged.
            bool hasNativePatch = _session.Applied.Any(receipt => receipt.NativePatches is {Count:>0});
            if (hasNativePatch && plan.Changes.Any(change=>change.GamePatch is not null)) issues.Add(new("active_game_patch_conflict", "A native timing repair already owns this loaded module. Restore the original session first."));
        }
        return plan with { Issues = issues };
    }
    public async Task<EnhancementApplicationResult> ApplyAsync(EnhancementSelection selection, CancellationToken ct = default)
    {
        // SemaphoreSlim(1,1) allows one apply or rollback per runtime at a time; the finally
        // releases it even when application throws.
        await _session.Gate.WaitAsync(ct);
        try { return await ApplyBoundAsync(selection, CurrentContext, false, ct); }
        finally { _session.Gate.Release(); }
    }
    /// <summary>
    /// Plans against the caller's verified content instead of the live context, because the title
    /// is not loaded yet; only the backend identity can be checked against the runtime now.
    /// </summary>
    internal async Task<EnhancementApplicationResult> PrepareBeforeLoadAsync(EnhancementSelection selection, EnhancementContext verifiedContent, CancellationToken ct)
    {
        // The runtime must be Ready and the supplied content identity verified before anything is
        // touched.
        if (_runtime.State != RuntimeState.Ready || !verifiedContent.IdentityVerified)
            throw new NxException("enhancement_identity_mismatch", "The pre-load preparation does not match this fresh runtime.");
        RequireSameBackendIdentity(verifiedContent, CurrentContext);
        await _session.Gate.WaitAsync(ct);
        try { return await ApplyBoundAsync(selection, verifiedContent, true, ct); }
        finally { _session.Gate.Release(); }
    }
    /// <summary>
    /// When deferLoadedIdentityCheck is true, patches are checked for policy but not prepared or
    /// applied, and the receipt is neither marked Applied nor pushed; ConfirmLoadedAsync finishes
    /// the job.
    /// </summary>
    private async Task<EnhancementApplicationResult> ApplyBoundAsync(EnhancementSelection selection, EnhancementContext context, bool deferLoadedIdentityCheck, CancellationToken ct)
    {
        var plan = EvaluateBound(selection, context);
        // Throws before a transaction opens if the plan is blocked, so nothing is changed for a
        // rejected plan.
        RequireApplicable(plan);
        var patches = plan.Changes.Where(change => change.GamePatch is not null).Select(change => change.GamePatch!).ToArray();
        var selectedSettings = plan.Changes.Where(x => x.Setting is not null).Select(x => new RuntimeSettingChange(x.Setting!.SettingId, x.Setting.Value)).ToArray();
        // The third argument is true whenever the plan carries patches; await using disposes the
        // transaction on every exit path.
        await using var transaction = await _runtime.BeginSettingsTransactionAsync(selectedSettings, ct, patches.Length != 0);
        await transaction.RequirePatchPolicyAsync(patches, ct);
        if (!deferLoadedIdentityCheck)
            foreach (var p in patches) await transaction.PreparePatchAsync(p, ct);
        // The receipt with original values is stored before any change is applied, so the
        // originals stay on record if the apply fails midway.
        var receipt = _store.Prepare(plan, SessionId, transaction.Originals.Select(x => new EnhancementOriginalSetting(x.Id, x.Effective!.Value, x.Persisted)).ToArray(), transaction.PatchAcknowledgements);
        try
        {
            await transaction.ApplyAsync(ct);
            if (!deferLoadedIdentityCheck)
            {
                if (patches.Length != 0)
                {
                    await transaction.ApplyPatchesAsync(ct);
                    // Acknowledgements are re-recorded after apply so the receipt holds the
                    // post-apply patch state.
                    receipt = _store.RecordNativePatches(receipt.ReceiptId, transaction.PatchAcknowledgements);
                }
                receipt = _store.RecordOutcome(receipt.ReceiptId, EnhancementReceiptStatus.Applied,
                    Evidence(transaction.Effective, "Loaded title/update/main build matched. Scalar settings and selected typed native patches acknowledged and read back; executable caches invalidated. This does not qualify game timing or rendering."));
                // Only the immediate path pushes the receipt; the deferred path pushes it in
                // ConfirmLoadedAsync.
                lock (_session.Applied) _session.Applied.Add(receipt);
            }
            // Complete runs after the receipt is recorded as Applied.
            transaction.Complete();
            return new(receipt, transaction.Effective);
        }
        catch
        {
            // Patches are restored before settings. The non-short-circuit & still runs
            // RestoreAsync when patch restoration failed; for example, false for patches gives
            // restored=false and RecoveryRequired.
            bool patchesRestored = await transaction.RestorePatchesAsync();
            bool restored = patchesRestored & await transaction.RestoreAsync();
            _store.RecordOutcome(receipt.ReceiptId, restored ? EnhancementReceiptStatus.RolledBack : EnhancementReceiptStatus.RecoveryRequired,
                restored ? "Application failed; touched native bytes and scalar settings were verified at their original values. Persisted preferences were not changed." : "Application or restoration was uncertain. Dispose this runtime and inspect the original-value receipt before recovery.");
            // The original exception propagates after the outcome is recorded.
            throw;
        }
    }
    /// <summary>
    /// Runs after the title loads: the receipt's planned identity must equal the now-loaded
    /// context, then settings are read back and patches are applied in a separate patch-only
    /// transaction.
    /// </summary>
    internal async Task<EnhancementApplicationResult> ConfirmLoadedAsync(EnhancementApplicationResult prepared, CancellationToken ct)
    {
        RequireSameIdentity(prepared.Receipt.Context, CurrentContext);
        // Only the changes the caller selected are verified and patched, not the whole profile.
        var selected = prepared.Receipt.Profile.Changes.Where(x => prepared.Receipt.SelectedChangeIds.Contains(x.ChangeId)).ToArray();
        var effective = await ReadEffectiveAsync(_runtime, selected.Where(x => x.Setting is not null).Select(x => x.Setting!).ToArray(), ct);
        var patches = selected.Where(change => change.GamePatch is not null).Select(change => change.GamePatch!).ToArray();
        if (patches.Length != 0)
        {
            // No setting changes are requested here, because the settings were already applied in
            // the prepare step and were just verified.
            await using var transaction = await _runtime.BeginSettingsTransactionAsync(Array.Empty<RuntimeSettingChange>(), ct, true);
            try
            {
                await transaction.RequirePatchPolicyAsync(patches, ct);
                foreach (var patch in patches) await transaction.PreparePatchAsync(patch, ct);
                // Recorded once after preparation and again after application, so the receipt
                // reflects whichever stage was last reached.
                _store.RecordNativePatches(prepared.Receipt.ReceiptId, transaction.PatchAcknowledgements);
                await transaction.ApplyAsync(ct);
                await transaction.ApplyPatchesAsync(ct);
                _store.RecordNativePatches(prepared.Receipt.ReceiptId, transaction.PatchAcknowledgements);
                transaction.Complete();
            }
            catch
            {
                // A RecoveryRequired outcome is recorded only when patch restoration fails; in
                // either case the exception is rethrown.
                if (!await transaction.RestorePatchesAsync())
                    _store.RecordOutcome(prepared.Receipt.ReceiptId, EnhancementReceiptStatus.RecoveryRequired,
                        "Native repair application/restoration was uncertain. The worker is faulted and must be disposed before recovery.");
                throw;
            }
        }
        // The receipt becomes Applied only after every selected setting has been read back and
        // every patch applied.
        var receipt = _store.RecordOutcome(prepared.Receipt.ReceiptId, EnhancementReceiptStatus.Applied,
            Evidence(effective, "Exact title/update/main-build/core identity, effective settings and selected native byte repairs verified after the final never-started load. No gameplay/parity assertion."));
        lock (_session.Applied) _session.Applied.Add(receipt);
        return new(receipt, effective);
    }
    /// <summary>
    /// Rolls back only the most recent active receipt of this runtime, restoring original setting
    /// values and then reversing native patches.
    /// </summary>
    public async Task<EnhancementApplicationResult> RollbackAsync(string receiptId, CancellationToken ct = default)
    {
        await _session.Gate.WaitAsync(ct);
        try
        {
            EnhancementApplicationReceipt receipt;
            // An empty stack gives enhancement_not_active; a receiptId other than the newest gives
            // enhancement_rollback_order.
            lock (_session.Applied) receipt = _session.Applied.LastOrDefault() ?? throw new NxException("enhancement_not_active", "No profile is active on this runtime.");
            if (receipt.ReceiptId != receiptId) throw new NxException("enhancement_rollback_order", "Rollback must use this runtime's most recent active receipt.");
            // Reloaded from the store so that status and session ownership are checked on the
            // persisted copy.
            receipt = _store.GetReceipt(receiptId);
            if (receipt.SessionId != SessionId || receipt.Status != EnhancementReceiptStatus.Applied)
                throw new NxException("enhancement_receipt_mismatch", "Receipt is not an applied transaction for this runtime.");
            RequireSameIdentity(receipt.Context, CurrentContext);
            // Receipts with native patches roll back only while the runtime has never been started;
            // a running or paused runtime is refused, since its live code would be replaced.
            if (receipt.NativePatches is { Count: > 0 } && _runtime.State is RuntimeState.Running or RuntimeState.Paused)
                throw new NxException("game_patch_restart_required", "Executable repair rollback after first Start requires a fresh original session; live code replacement is not supported by module_bytes_v1.");
            // The desired values are the original effective values saved when the profile was
            // applied.
            var desired = receipt.OriginalSettings.Select(x => new RuntimeSettingChange(x.SettingId, x.Effective)).ToArray();
            await using var transaction = await _runtime.BeginSettingsTransactionAsync(desired, ct, receipt.NativePatches is { Count:>0 });
            // Maps each selected setting id to its profile value; ToDictionary throws on a
            // duplicate id.
            var expected = receipt.Profile.Changes.Where(x => receipt.SelectedChangeIds.Contains(x.ChangeId) && x.Setting is not null)
                .Select(x => x.Setting!).ToDictionary(x => x.SettingId);
            // Every current value must still deep-equal the value the profile set; a setting
            // edited afterwards stops the rollback before anything changes.
            if (transaction.Originals.Any(x => !JsonElement.DeepEquals(x.Effective!.Value, expected[x.Id].Value)))
                throw new NxException("enhancement_modified", "A setting changed after profile application. Review it before replacing it with the saved original.");
            try
            {
                await transaction.ApplyAsync(ct);
                // Patches are undone in reverse acknowledgement order, and each is paired with
                // exactly one profile recipe by RecipeId, because Single throws on zero or several
                // matches.
                foreach (var patch in (receipt.NativePatches ?? Array.Empty<GamePatchAcknowledgement>()).Reverse())
                {
                    var original = receipt.Profile.Changes.Single(change => change.GamePatch?.RecipeId == patch.RecipeId).GamePatch!;
                    await transaction.RollbackExistingPatchAsync(original, patch, ct);
                }
                receipt = _store.RecordOutcome(receiptId, EnhancementReceiptStatus.RolledBack,
                    Evidence(transaction.Effective, "Original effective values and selected native bytes restored and read back. Executable caches invalidated; persisted preferences retained. Game saves are not rolled back."));
                transaction.Complete();
                // Pops only after Complete, so a failed rollback leaves the receipt active on the
                // stack.
                lock (_session.Applied) _session.Applied.RemoveAt(_session.Applied.Count - 1);
                return new(receipt, transaction.Effective);
            }
            catch
            {
                // RestoreAsync returns settings to their enhanced values; when native patches are
                // involved the owner is also faulted whatever the result.
                bool recovered = await transaction.RestoreAsync();
                if (receipt.NativePatches is { Count: > 0 }) transaction.FaultOwner();
                _store.RecordOutcome(receiptId, EnhancementReceiptStatus.RecoveryRequired,
                    recovered ? "Rollback failed; the prior enhanced values were recovered. Original-value rollback remains unconfirmed." : "Rollback and recovery were uncertain; stop/dispose and review the original-value receipt.");
                throw;
            }
        }
        finally { _session.Gate.Release(); }
    }
    /// <summary>
    /// Lists the distinct issue codes; for example, two active_setting_conflict issues plus one
    /// patch_state_unknown give "Profile is blocked: active_setting_conflict, patch_state_unknown".
    /// </summary>
    internal static void RequireApplicable(EnhancementPlan plan)
    {
        if (!plan.Applicable) throw new NxException("enhancement_not_applicable", "Profile is blocked: " + string.Join(", ", plan.Issues.Select(x=>x.Code).Distinct()));
    }
    /// <summary>
    /// Title and build ids are compared case-insensitively, and DisplayVersion only when the
    /// expected context records one; the actual identity must itself be verified.
    /// </summary>
    internal static void RequireSameIdentity(EnhancementContext expected, EnhancementContext actual)
    {
        RequireSameBackendIdentity(expected, actual);
        if (!actual.IdentityVerified || !string.Equals(expected.TitleId, actual.TitleId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(expected.BuildId, actual.BuildId, StringComparison.OrdinalIgnoreCase)
            || (expected.DisplayVersion is not null && expected.DisplayVersion != actual.DisplayVersion))
            throw new NxException("enhancement_identity_mismatch", "The loaded title or full main build ID changed; the profile cannot apply.");
    }
    /// <summary>
    /// The expected side must carry a 40-hex revision, a non-empty adapter version and a 64-hex
    /// manifest hash; the backend id and adapter version must match exactly, while the hex values
    /// may differ in case.
    /// </summary>
    internal static void RequireSameBackendIdentity(EnhancementContext expected, EnhancementContext actual)
    {
        if (expected.BackendId != actual.BackendId || !FullHex(expected.BackendRevision, 40)
            || !string.Equals(expected.BackendRevision, actual.BackendRevision, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(expected.BackendAdapterVersion) || !string.Equals(expected.BackendAdapterVersion, actual.BackendAdapterVersion, StringComparison.Ordinal)
            || !FullHex(expected.BackendArtifactManifestSha256, 64)
            || !string.Equals(expected.BackendArtifactManifestSha256, actual.BackendArtifactManifestSha256, StringComparison.OrdinalIgnoreCase))
            throw new NxException("enhancement_identity_mismatch", "The backend source, exact NX adapter version, or SDK-verified installation manifest changed or is unavailable.");
    }
    /// <summary>
    /// Reads the settings one by one in the given order and throws on the first one that is not
    /// applied, has an unknown effective value, needs a restart or differs from the requested
    /// value.
    /// </summary>
    internal static async Task<IReadOnlyList<SettingState>> ReadEffectiveAsync(NxRuntime runtime, IReadOnlyList<EnhancementSettingChange> expected, CancellationToken ct)
    {
        var observed = new List<SettingState>();
        foreach (var change in expected) { var state = await runtime.GetSettingAsync(change.SettingId, ct); if (!state.Applied || !state.EffectiveKnown || state.RequiresRestart || state.Effective is null || !JsonElement.DeepEquals(state.Effective.Value, change.Value)) throw new NxException("effective_state_mismatch", "The final loaded runtime did not retain the requested setting value."); observed.Add(state); }
        return observed;
    }
    /// <summary>
    /// Uri.IsHexDigit accepts both letter cases; for example, a 16-character string with a non-zero
    /// digit passes for length 16, while 15 characters or sixteen '0' characters fail.
    /// </summary>
    private static bool FullHex(string? value, int length) => value is not null && value.Length == length && value.All(Uri.IsHexDigit) && value.Any(x => x != '0');
    private static string Evidence(IReadOnlyList<SettingState> states, string scope)
    {
        // SHA-256 over the JSON serialization of the states, so the same states in the same order
        // always give the same digest text in the receipt.
        var digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(states)));
        return $"{scope} Verified settings: {states.Count}; effective-state snapshot SHA256: {digest}. Every selected value equaled the profile's recorded desired value; values are returned to the caller in EffectiveSettings.";
    }
    /// <summary>
    /// Shared per runtime: Id identifies the receipts of this session, Gate serializes the
    /// transactions, and Applied is a stack of active receipts guarded by locking on itself.
    /// </summary>
    private sealed class SessionState
    {
        internal string Id { get; } = Guid.NewGuid().ToString("N");
        internal SemaphoreSlim Gate { get; } = new(1, 1);
        internal List<EnhancementApplicationReceipt> Applied { get; } = new();
    }
}
