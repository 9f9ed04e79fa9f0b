/*
 * Tests for EnhancementCoordinator and EnhancementSession running against a real worker started
 * through Samples. Each test imports profiles into a fresh EnhancementStore, then evaluates,
 * applies or rolls back a profile. It then checks three things: receipt status in the store,
 * effective setting values read back from the runtime, and whether the module bytes were restored.
 * The session tests cover the whole open, apply, restart and dispose cycle, in which a failure or
 * shutdown must leave the receipt marked RolledBack.
 */
using LorneLio.Runtime.Enhancements;
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Tests;

public class EnhancementTests
{
    private const string Accuracy = "eden.graphics.gpu_accuracy";
    /// <summary>
    /// Passed to every coordinator that applies changes. The Evaluate-only test builds its
    /// coordinator without it.
    /// </summary>
    private static readonly EnhancementEnvironment Verified = new() { ActivePatchSetVerified = true };

    /// <summary>
    /// Combines a settings change that raises Accuracy to "high" with the frame-rate game patch.
    /// This lets one apply exercise both the setting read-back and the native patch paths.
    /// </summary>
    private static EnhancementProfile Repair => Samples.Profile("repair",
        Samples.Setting("accuracy", Accuracy, "\"high\""),
        new EnhancementChange("fps", EnhancementChangeKind.GamePatch, GamePatch: Samples.FrameRatePatch));

    /// <summary>
    /// A single-change profile that sets the docked setting to the given JSON literal. The rollback
    /// tests use it as a second receipt stacked on Repair.
    /// </summary>
    private static EnhancementProfile Docked(string json) => Samples.Profile("docked", Samples.Setting("docked", "eden.system.docked", json));

    /// <summary>
    /// Profiles are imported before the runtime is loaded. The frame-rate policy is set to 60 so it
    /// matches the 60 carried by Samples.FrameRatePatch; RuntimeTests shows that a policy of 30 is
    /// refused with frame_rate_policy_mismatch.
    /// </summary>
    private static async Task<(NxRuntime Runtime, EnhancementStore Store)> LoadedAsync(params EnhancementProfile[] profiles)
    {
        var directory = Samples.TempDirectory();
        var store = new EnhancementStore(Path.Combine(directory, "store"));
        foreach (var profile in profiles) store.ImportProfile(profile);
        var runtime = await Samples.LoadedRuntimeAsync(directory);
        await runtime.SetFrameRatePolicyAsync(60, default);
        return (runtime, store);
    }

    /// <summary>
    /// Returns the effective value's raw JSON text, so strings keep their quotes, as in "\"high\"".
    /// The null-forgiving operator assumes the setting has an effective value.
    /// </summary>
    private static async Task<string> EffectiveAsync(NxRuntime runtime, string id) =>
        (await runtime.GetSettingAsync(id, default)).Effective!.Value.GetRawText();

    [Fact]
    public async Task EvaluateOnTheLoadedGameAllowsAMatchingProfileAndBlocksAnother()
    {
        // The copy differs only in id and in a 64-character build id of 'B's, which cannot equal
        // Samples.BuildId. Its only evaluation issue is therefore build_mismatch.
        var (runtime, store) = await LoadedAsync(Repair, Repair with { ProfileId = "other-build", BuildId = new string('B', 64) });
        await using var _ = runtime;
        var coordinator = new EnhancementCoordinator(runtime, store);

        Assert.True(coordinator.Evaluate(new("repair", "1")).Applicable);
        var blocked = coordinator.Evaluate(new("other-build", "1"));
        Assert.Equal("build_mismatch", Assert.Single(blocked.Issues).Code);

        // Apply re-checks applicability and refuses with enhancement_not_applicable. The message
        // carries the underlying issue code.
        var refused = await Assert.ThrowsAsync<NxException>(() => coordinator.ApplyAsync(new("other-build", "1")));
        Assert.Equal("enhancement_not_applicable", refused.Code);
        Assert.Contains("build_mismatch", refused.Message);
    }

    [Fact]
    public async Task ApplySetsAndReadsBackSettingsAndPatchesAndRefusesAConflictingProfile()
    {
        var (runtime, store) = await LoadedAsync(Repair, Samples.Profile("accuracy", Samples.Setting("extreme", Accuracy, "\"extreme\"")));
        await using var _ = runtime;
        var coordinator = new EnhancementCoordinator(runtime, store, Verified);

        var result = await coordinator.ApplyAsync(new("repair", "1"));

        Assert.Equal(EnhancementReceiptStatus.Applied, store.GetReceipt(result.Receipt.ReceiptId).Status);
        Assert.Equal("\"high\"", Assert.Single(result.EffectiveSettings).Effective!.Value.GetRawText());
        // No settings.json is written here, so the original recorded in the receipt is the
        // worker's own default of "normal".
        Assert.Equal("\"normal\"", Assert.Single(result.Receipt.OriginalSettings).Effective.GetRawText());
        Assert.True(Assert.Single(result.Receipt.NativePatches!).Applied);
        Assert.Equal("\"high\"", await EffectiveAsync(runtime, Accuracy));
        // While "repair" is applied, a second profile that targets the same Accuracy setting is
        // refused. The message names active_setting_conflict.
        var conflict = await Assert.ThrowsAsync<NxException>(() => coordinator.ApplyAsync(new("accuracy", "1")));
        Assert.Contains("active_setting_conflict", conflict.Message);
    }

    [Fact]
    public async Task RollbackUndoesTheNewestReceiptFirstAndRestoresOriginalsAndBytes()
    {
        var (runtime, store) = await LoadedAsync(Repair, Docked("false"));
        await using var _ = runtime;
        var coordinator = new EnhancementCoordinator(runtime, store, Verified);
        var repair = await coordinator.ApplyAsync(new("repair", "1"));
        var docked = await coordinator.ApplyAsync(new("docked", "1"));

        // Receipts must be undone newest first. Rolling back "repair" while "docked" is still
        // applied on top of it fails with enhancement_rollback_order.
        var order = await Assert.ThrowsAsync<NxException>(() => coordinator.RollbackAsync(repair.Receipt.ReceiptId));
        Assert.Equal("enhancement_rollback_order", order.Code);
        await coordinator.RollbackAsync(docked.Receipt.ReceiptId);
        var rolledBack = await coordinator.RollbackAsync(repair.Receipt.ReceiptId);

        Assert.Equal(EnhancementReceiptStatus.RolledBack, store.GetReceipt(rolledBack.Receipt.ReceiptId).Status);
        Assert.Equal("\"normal\"", await EffectiveAsync(runtime, Accuracy));
        // The Docked profile had set "false", so reading "true" confirms that the original value
        // recorded before apply was restored.
        Assert.Equal("true", await EffectiveAsync(runtime, "eden.system.docked"));
        // A fresh transaction prepares the same patch again. Preparation checks the module's
        // original bytes, so it succeeds only if offset 4 holds 0x1E again after rollback.
        await using var check = await runtime.BeginSettingsTransactionAsync([], default, hasPatchWork: true);
        await check.PreparePatchAsync(Samples.FrameRatePatch, default);
        Assert.True(await check.RestorePatchesAsync());
    }

    [Fact]
    public async Task RollbackIsBlockedWhenASettingChangedAfterApply()
    {
        var (runtime, store) = await LoadedAsync(Docked("false"));
        await using var _ = runtime;
        var coordinator = new EnhancementCoordinator(runtime, store, Verified);
        var applied = await coordinator.ApplyAsync(new("docked", "1"));
        // A separate transaction changes the docked setting back to "true" after apply, so the
        // live value no longer matches what the receipt applied. The block disposes the
        // transaction before rollback is attempted.
        await using (var edit = await runtime.BeginSettingsTransactionAsync([new RuntimeSettingChange("eden.system.docked", Samples.Value("true"))], default))
        {
            await edit.ApplyAsync(default);
            edit.Complete();
        }

        var refused = await Assert.ThrowsAsync<NxException>(() => coordinator.RollbackAsync(applied.Receipt.ReceiptId));

        Assert.Equal("enhancement_modified", refused.Code);
        // A refused rollback leaves the receipt status unchanged at Applied.
        Assert.Equal(EnhancementReceiptStatus.Applied, store.GetReceipt(applied.Receipt.ReceiptId).Status);
    }

    /// <summary>
    /// The caller may pass its own store so it can inspect receipts afterwards. The runtime always
    /// uses a new temp directory, and the optional module replaces the default main-module bytes.
    /// </summary>
    private static async Task<(EnhancementSession Session, EnhancementStore Store)> OpenAsync(EnhancementStore? store = null, byte[]? module = null)
    {
        var directory = Samples.TempDirectory();
        store ??= new EnhancementStore(Path.Combine(directory, "store"));
        store.ImportProfile(Repair);
        var session = await EnhancementSession.OpenAsync(Samples.Launch(directory), new RuntimeOptions(directory),
            Samples.Content(directory, module), store, new EnhancementSelection("repair", "1"));
        return (session, store);
    }

    [Fact]
    public async Task OpenAsyncFailingAfterLoadRollsThePreparedReceiptBack()
    {
        var root = Samples.TempDirectory();
        // The store is rooted directly at root, so its receipt files live under root/receipts. The
        // session's runtime uses a different directory created inside OpenAsync.
        var store = new EnhancementStore(root);

        // Byte 4 of this module is 0x1F, but the patch expects 0x1E. Patch preparation therefore
        // fails after the content is loaded and a receipt was already prepared.
        var refused = await Assert.ThrowsAsync<NxException>(() => OpenAsync(store, [0x10, 0x20, 0x30, 0x40, 0x1F, 0, 0, 0]));

        Assert.Equal("game_patch_original_mismatch", refused.Code);
        // Exactly one receipt file exists, and its file name without extension is the receipt id.
        var receiptId = Path.GetFileNameWithoutExtension(Assert.Single(Directory.GetFiles(Path.Combine(root, "receipts"))));
        Assert.Equal(EnhancementReceiptStatus.RolledBack, store.GetReceipt(receiptId).Status);
    }

    [Fact]
    public async Task OpenAsyncGivesAnEnhancedLoadedSession()
    {
        var (session, _) = await OpenAsync();
        await using var _1 = session;

        Assert.Equal(EnhancementReceiptStatus.Applied, session.Receipt.Status);
        Assert.True(Assert.Single(session.Receipt.NativePatches!).Applied);
        Assert.Equal("\"high\"", Assert.Single(session.Application.EffectiveSettings).Effective!.Value.GetRawText());
        Assert.Equal(RuntimeState.Loaded, session.Runtime.State);
        Assert.Equal(Samples.BuildId, session.Runtime.LoadedContent!.BuildId);
    }

    [Fact]
    public async Task RestartOriginalStartsAFreshWorkerWithTheOriginals()
    {
        var (session, _) = await OpenAsync();
        await using var _1 = session;
        var enhanced = session.Runtime;

        // Restarting replaces session.Runtime with a new instance instead of reusing the enhanced
        // one.
        await session.RestartOriginalAsync();

        Assert.NotSame(enhanced, session.Runtime);
        Assert.True(enhanced.Shutdown!.Graceful);
        Assert.Equal(EnhancementReceiptStatus.RolledBack, session.Receipt.Status);
        Assert.Equal("\"normal\"", await EffectiveAsync(session.Runtime, Accuracy));
        // A second restart is refused with invalid_state once the session already runs the
        // originals.
        Assert.Equal("invalid_state", (await Assert.ThrowsAsync<NxException>(() => session.RestartOriginalAsync())).Code);
    }

    [Fact]
    public async Task DisposeRollsTheReceiptBackAfterAGracefulShutdown()
    {
        var (session, store) = await OpenAsync();

        await session.DisposeAsync();

        // session.Runtime remains readable after disposal so its shutdown record can be inspected.
        Assert.True(session.Runtime.Shutdown!.Graceful);
        Assert.Equal(EnhancementReceiptStatus.RolledBack, session.Application.Receipt.Status);
        // The rolled-back status is checked both on the in-memory receipt and on the copy
        // persisted in the store.
        Assert.Equal(EnhancementReceiptStatus.RolledBack, store.GetReceipt(session.Application.Receipt.ReceiptId).Status);
    }
}
