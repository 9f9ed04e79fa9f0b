/*
 * Opens an enhanced runtime session with two workers in turn. A probe worker is initialized and
 * loaded only to check that the selection applies and to capture the verified context, then
 * disposed. Only after a graceful probe shutdown is a second worker connected, checked against
 * that context, prepared before load, loaded and confirmed. The session keeps the live runtime,
 * coordinator and application result, and reads its receipt from the store on each access.
 * RestartOriginalAsync replaces the worker with a fresh one that reinstates the captured
 * originals, and DisposeAsync ends the worker, each recording receipt outcomes according to
 * whether shutdown was graceful.
 */
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Enhancements;

public sealed class EnhancementSession : IAsyncDisposable
{
    private readonly BackendLaunch _launch;
    private readonly RuntimeOptions _options;
    private readonly string _contentPath;
    private readonly EnhancementStore _store;
    private readonly EnhancementEnvironment _environment;
    /// <summary>
    /// Set only by DisposeAsync; once set, RestartOriginalAsync refuses to run.
    /// </summary>
    private bool _disposed;

    private EnhancementSession(
        BackendLaunch launch,
        RuntimeOptions options,
        string contentPath,
        EnhancementStore store,
        EnhancementEnvironment environment,
        NxRuntime runtime,
        EnhancementCoordinator coordinator,
        EnhancementApplicationResult application)
    {
        _launch = launch; _options = options; _contentPath = contentPath;
        _store = store; _environment = environment;
        Runtime = runtime; Coordinator = coordinator; Application = application;
    }

    /// <summary>
    /// These three are replaced together, and only after a restart has recorded the receipt as
    /// RolledBack.
    /// </summary>
    public NxRuntime Runtime { get; private set; }
    public EnhancementCoordinator Coordinator { get; private set; }
    public EnhancementApplicationResult Application { get; private set; }
    /// <summary>
    /// Looked up in the store on every access, so it reflects outcomes recorded after construction,
    /// unlike Application.Receipt.
    /// </summary>
    public EnhancementApplicationReceipt Receipt => _store.GetReceipt(Application.Receipt.ReceiptId);

    public static async Task<EnhancementSession> OpenAsync(
        BackendLaunch launch,
        RuntimeOptions options,
        string contentPath,
        EnhancementStore store,
        EnhancementSelection selection,
        EnhancementEnvironment? environment = null,
        CancellationToken ct = default)
    {
        var observedEnvironment = environment ?? new EnhancementEnvironment();
        EnhancementContext verified;
        var probe = await NxRuntime.ConnectAsync(launch, ct);
        try
        {
            await probe.InitializeAsync(options, ct);
            await probe.LoadAsync(contentPath, ct);
            var observed = new EnhancementCoordinator(probe, store, observedEnvironment);
            // Throws unless the selection evaluates as applicable against the probe's loaded
            // content.
            EnhancementCoordinator.RequireApplicable(observed.Evaluate(selection));
            verified = observed.CurrentContext;
        }
        finally { await probe.DisposeAsync(); }
        // The probe is already disposed here; a missing or non-graceful shutdown record stops the
        // open before any second worker starts.
        if (probe.Shutdown?.Graceful != true)
            throw new NxException("enhancement_recovery_required", "Identity probe did not shut down cleanly; a second worker was not launched.");

        var runtime = await NxRuntime.ConnectAsync(launch, ct);
        EnhancementApplicationResult? prepared = null;
        try
        {
            var coordinator = new EnhancementCoordinator(runtime, store, observedEnvironment);
            // Runs before InitializeAsync, comparing the new worker's backend identity with the
            // context the probe verified.
            EnhancementCoordinator.RequireSameBackendIdentity(verified, coordinator.CurrentContext);
            await runtime.InitializeAsync(options, ct);
            // Readiness is evaluated against the probe-verified context rather than the new
            // coordinator's.
            var readiness = store.Evaluate(
                selection.ProfileId, selection.Version, verified,
                selection.SelectedChangeIds, selection.AllowExperimental);
            EnhancementCoordinator.RequireApplicable(readiness);
            // If any selected change targets 60 frames per second, the policy is set before
            // preparation and load.
            if (readiness.Changes.Any(change => change.GamePatch?.TargetFrameRate == 60))
                await runtime.SetFrameRatePolicyAsync(60, ct);
            // Assigned before loading so the catch block can find the receipt if load or
            // confirmation fails.
            prepared = await coordinator.PrepareBeforeLoadAsync(selection, verified, ct);
            await runtime.LoadAsync(contentPath, ct);
            var result = await coordinator.ConfirmLoadedAsync(prepared, ct);
            return new EnhancementSession(launch, options, contentPath, store, observedEnvironment, runtime, coordinator, result);
        }
        catch
        {
            await runtime.DisposeAsync();
            // Only a receipt left in ApplyUnknown or RollbackUnknown is rewritten: RolledBack
            // after graceful disposal, otherwise RollbackUnknown. A failure before preparation
            // records nothing.
            if (prepared is not null && store.GetReceipt(prepared.Receipt.ReceiptId).Status is
                EnhancementReceiptStatus.ApplyUnknown or EnhancementReceiptStatus.RollbackUnknown)
            {
                store.RecordOutcome(prepared.Receipt.ReceiptId,
                    runtime.Shutdown?.Graceful == true
                        ? EnhancementReceiptStatus.RolledBack
                        : EnhancementReceiptStatus.RollbackUnknown,
                    runtime.Shutdown?.Graceful == true
                        ? "Prepared content verification failed; the never-started worker was disposed cleanly. Transient settings were discarded; persisted original preferences were unchanged."
                        : "Prepared content verification failed and worker shutdown was uncertain. Inspect the receipt and data recovery marker.");
            }
            throw;
        }
    }

    public async Task RestartOriginalAsync(CancellationToken ct = default)
    {
        // Read once so both state checks use the same snapshot.
        var activeReceipt = Receipt;
        if (_disposed || activeReceipt.Status != EnhancementReceiptStatus.Applied)
            throw new NxException("invalid_state", "This enhanced session is closed or has already been rolled back.");
        // Any other receipt in this session that is Applied or still unresolved blocks the
        // restart.
        if (_store.ListReceipts(Coordinator.SessionId).Any(x => x.ReceiptId != activeReceipt.ReceiptId &&
            x.Status is EnhancementReceiptStatus.Applied or EnhancementReceiptStatus.ApplyUnknown
                or EnhancementReceiptStatus.RollbackUnknown))
            throw new NxException("enhancement_rollback_order", "Roll back other active profiles and resolve pending receipts before restarting the original session.");
        // A StopAsync invalid_state error is ignored only when the runtime has meanwhile become
        // Faulted; disposal still follows.
        if (Runtime.State is RuntimeState.Running or RuntimeState.Paused)
        {
            try { await Runtime.StopAsync(ct); }
            catch (NxException ex) when (ex.Code == "invalid_state" && Runtime.State == RuntimeState.Faulted) { }
        }
        await Runtime.DisposeAsync();
        // After an unclean shutdown the receipt becomes RollbackUnknown and no fresh worker is
        // started.
        if (Runtime.Shutdown?.Graceful != true)
        {
            _store.RecordOutcome(Receipt.ReceiptId, EnhancementReceiptStatus.RollbackUnknown,
                "Original restart requires recovery after an unclean shutdown.");
            throw new NxException("enhancement_recovery_required", "Review the interrupted data root before restarting.");
        }
        NxRuntime? fresh = null;
        try
        {
            fresh = await NxRuntime.ConnectAsync(_launch, ct);
            var originalCoordinator = new EnhancementCoordinator(fresh, _store, _environment);
            // Backend identity is checked before initialization; the full content identity is
            // checked only after load.
            EnhancementCoordinator.RequireSameBackendIdentity(Receipt.Context, originalCoordinator.CurrentContext);
            await fresh.InitializeAsync(_options, ct);
            // Originals are written back before content loads; hasPatchWork is true when the
            // receipt recorded native patches.
            await using (var restore = await fresh.BeginSettingsTransactionAsync(
                Receipt.OriginalSettings.Select(x => new RuntimeSettingChange(x.SettingId, x.Effective)).ToArray(),
                ct, hasPatchWork: Receipt.NativePatches is { Count: > 0 }))
            {
                await restore.ApplyAsync(ct);
                restore.Complete();
            }
            await fresh.LoadAsync(_contentPath, ct);
            EnhancementCoordinator.RequireSameIdentity(Receipt.Context, originalCoordinator.CurrentContext);
            // Reads back the captured original settings from the fresh worker, forming the new
            // application result.
            var effective = await EnhancementCoordinator.ReadEffectiveAsync(fresh,
                Receipt.OriginalSettings.Select(x => new EnhancementSettingChange(x.SettingId, x.Effective)).ToArray(), ct);
            // Each selected change carrying a game patch is prepared, then every original byte
            // must verify or recovery is required.
            if (Receipt.NativePatches is { Count: > 0 })
            {
                await using var restore = await fresh.BeginSettingsTransactionAsync([], ct, hasPatchWork: true);
                foreach (var change in Receipt.Profile.Changes.Where(change =>
                    Receipt.SelectedChangeIds.Contains(change.ChangeId) && change.GamePatch is not null))
                    await restore.PreparePatchAsync(change.GamePatch!, ct);
                if (!await restore.RestorePatchesAsync())
                    throw new NxException("enhancement_recovery_required", "The fresh worker did not verify every original executable byte and native mod conflict check.");
            }
            var restarted = _store.RecordOutcome(Receipt.ReceiptId, EnhancementReceiptStatus.RolledBack,
                "A fresh paused runtime read back all captured original settings and loaded the same exact title/main build/core revision. Persisted preferences retained; no game-save rollback or gameplay assertion.");
            Runtime = fresh;
            Coordinator = originalCoordinator;
            Application = new EnhancementApplicationResult(restarted, effective);
        }
        catch
        {
            // Any failure here, including identity mismatch, disposes the fresh worker and marks
            // the receipt RollbackUnknown before rethrowing.
            if (fresh is not null) await fresh.DisposeAsync();
            _store.RecordOutcome(Receipt.ReceiptId, EnhancementReceiptStatus.RollbackUnknown,
                "Original-session restart could not be fully verified. Review the receipt and any runtime recovery marker.");
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return without touching the runtime or receipts.
        if (_disposed) return;
        _disposed = true;
        await Runtime.DisposeAsync();
        // Every Applied receipt of the session, newest first, is closed as RolledBack or
        // RollbackUnknown depending on shutdown.
        foreach (var active in _store.ListReceipts(Coordinator.SessionId)
            .Where(x => x.Status == EnhancementReceiptStatus.Applied).OrderByDescending(x => x.CreatedUtc))
        {
            _store.RecordOutcome(active.ReceiptId,
                Runtime.Shutdown?.Graceful == true ? EnhancementReceiptStatus.RolledBack : EnhancementReceiptStatus.RollbackUnknown,
                Runtime.Shutdown?.Graceful == true
                    ? "Enhanced session disposed cleanly; its transient overrides ended. Original persisted preferences remain available. No game-save rollback assertion."
                    : "Enhanced session ended without verified clean shutdown. Original-value and runtime recovery receipts remain for review.");
        }
        // Refreshes the stored receipt snapshot inside Application so it matches the outcome just
        // recorded.
        Application = Application with { Receipt = _store.GetReceipt(Application.Receipt.ReceiptId) };
    }
}
