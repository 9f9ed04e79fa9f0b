/*
 * Tests for NxRuntime used directly against the worker launched by Samples. They cover connecting,
 * loading content, and settings transactions that record originals, apply, read back and restore.
 * They also cover the patch lifecycle of policy check, prepare, apply and restore, refusals for
 * mismatched bytes, missing patch support or a wrong frame rate, and graceful disposal. Every
 * setting and patch check goes through a transaction opened with BeginSettingsTransactionAsync.
 */
using System.Security.Cryptography;
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task ConnectReadsTheBackendIdentityAndCapabilities()
    {
        var directory = Samples.TempDirectory();
        var launch = Samples.Launch(directory);
        // The runtime is only connected here, not initialized or loaded, so its state stays
        // Connected.
        await using var runtime = await NxRuntime.ConnectAsync(launch, default);

        // The identity matches the values Samples.Launch passes as --backend-id, --revision and
        // --adapter-version.
        Assert.Equal(new BackendIdentity(Samples.BackendId, Samples.Revision, "1.0.0"), runtime.Backend);
        // Samples.Launch passes --game-patch unless gamePatch is false.
        Assert.True(runtime.Supports("game_patch.rollback"));
        // The expected value is the lowercase hex SHA-256 of the manifest file's exact bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(launch.ManifestPath))), runtime.BackendArtifactManifestSha256);
        Assert.Equal(RuntimeState.Connected, runtime.State);
    }

    [Fact]
    public async Task LoadReadsTheTitleAndBuildFromTheContent()
    {
        await using var runtime = await Samples.LoadedRuntimeAsync(Samples.TempDirectory());

        // These values come from the title_id, build_id and display_version fields that
        // Samples.Content writes to game.json.
        Assert.Equal(new LoadedContent(Samples.TitleId, Samples.BuildId, "1.0.0"), runtime.LoadedContent);
        Assert.Equal(RuntimeState.Loaded, runtime.State);
    }

    [Fact]
    public async Task SettingsTransactionAppliesReadsBackAndRestores()
    {
        var directory = Samples.TempDirectory();
        // The file sits in the directory given to RuntimeOptions and seeds a persisted value of
        // "high". This makes the original differ from the worker default of "normal" and from the
        // "extreme" being applied.
        File.WriteAllText(Path.Combine(directory, "settings.json"), "{\"eden.graphics.gpu_accuracy\":\"high\"}");
        await using var runtime = await Samples.LoadedRuntimeAsync(directory);

        await using var transaction = await runtime.BeginSettingsTransactionAsync(
            [new RuntimeSettingChange("eden.graphics.gpu_accuracy", Samples.Value("\"extreme\""))], default);
        await transaction.ApplyAsync(default);

        var original = Assert.Single(transaction.Originals);
        Assert.Equal("\"high\"", original.Effective!.Value.GetRawText());
        // Originals record both the effective and the persisted value. Here both are "high"
        // because the persisted file is what the effective value came from.
        Assert.Equal("\"high\"", original.Persisted!.Value.GetRawText());
        Assert.Equal("\"extreme\"", Assert.Single(transaction.Effective).Effective!.Value.GetRawText());
        // RestoreAsync returns true when the originals were put back. The following read confirms
        // "high" is live again.
        Assert.True(await transaction.RestoreAsync());
        Assert.Equal("\"high\"", (await runtime.GetSettingAsync("eden.graphics.gpu_accuracy", default)).Effective!.Value.GetRawText());
        Assert.Equal("unknown_setting", (await Assert.ThrowsAsync<NxException>(() => runtime.GetSettingAsync("eden.unknown", default))).Code);
    }

    [Fact]
    public async Task PatchPreparesAppliesReadsBackAndRollsBack()
    {
        await using var runtime = await Samples.LoadedRuntimeAsync(Samples.TempDirectory());
        // A policy of 60 matches the patch's frame rate, so RequirePatchPolicyAsync passes. The
        // transaction has no setting changes, only patch work.
        await runtime.SetFrameRatePolicyAsync(60, default);
        await using var transaction = await runtime.BeginSettingsTransactionAsync([], default, hasPatchWork: true);

        await transaction.RequirePatchPolicyAsync([Samples.FrameRatePatch], default);
        await transaction.PreparePatchAsync(Samples.FrameRatePatch, default);
        // Preparing adds an acknowledgement marked not applied. Only ApplyPatchesAsync flips it to
        // Applied.
        Assert.False(Assert.Single(transaction.PatchAcknowledgements).Applied);
        await transaction.ApplyPatchesAsync(default);
        Assert.True(Assert.Single(transaction.PatchAcknowledgements).Applied);

        Assert.True(await transaction.RestorePatchesAsync());
    }

    [Fact]
    public async Task PatchIsRefusedWhenTheModuleHoldsOtherOriginalBytes()
    {
        // Byte 4 is 0x1F instead of the 0x1E that the patch expects to find at offset 4.
        await using var runtime = await Samples.LoadedRuntimeAsync(Samples.TempDirectory(), module: [0x10, 0x20, 0x30, 0x40, 0x1F, 0, 0, 0]);
        await using var transaction = await runtime.BeginSettingsTransactionAsync([], default, hasPatchWork: true);

        var refused = await Assert.ThrowsAsync<NxException>(() => transaction.PreparePatchAsync(Samples.FrameRatePatch, default));

        Assert.Equal("game_patch_original_mismatch", refused.Code);
        // A refused prepare leaves no acknowledgement behind.
        Assert.Empty(transaction.PatchAcknowledgements);
    }

    [Fact]
    public async Task PatchPolicyRefusesAWorkerWithoutPatchSupportOrAnotherFrameRate()
    {
        // Without --game-patch the worker lacks patch support, so the policy check fails with
        // game_patch_unsupported.
        await using var plain = await Samples.LoadedRuntimeAsync(Samples.TempDirectory(), gamePatch: false);
        await using var plainTransaction = await plain.BeginSettingsTransactionAsync([], default, hasPatchWork: true);
        Assert.Equal("game_patch_unsupported",
            (await Assert.ThrowsAsync<NxException>(() => plainTransaction.RequirePatchPolicyAsync([Samples.FrameRatePatch], default))).Code);

        await using var patched = await Samples.LoadedRuntimeAsync(Samples.TempDirectory());
        // A policy of 30 differs from the patch's 60.
        await patched.SetFrameRatePolicyAsync(30, default);
        await using var transaction = await patched.BeginSettingsTransactionAsync([], default, hasPatchWork: true);
        Assert.Equal("frame_rate_policy_mismatch",
            (await Assert.ThrowsAsync<NxException>(() => transaction.RequirePatchPolicyAsync([Samples.FrameRatePatch], default))).Code);
    }

    [Fact]
    public async Task DisposeShutsTheWorkerDownGracefully()
    {
        // There is no await using here because disposal itself is under test.
        var runtime = await Samples.LoadedRuntimeAsync(Samples.TempDirectory());
        // StopAsync is refused with invalid_state on a loaded runtime. Shutdown is then done
        // through DisposeAsync.
        Assert.Equal("invalid_state", (await Assert.ThrowsAsync<NxException>(() => runtime.StopAsync(default))).Code);

        await runtime.DisposeAsync();

        Assert.True(runtime.Shutdown!.Graceful);
        Assert.Equal(RuntimeState.Disposed, runtime.State);
    }
}
