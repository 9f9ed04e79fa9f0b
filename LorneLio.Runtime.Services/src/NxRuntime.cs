/*
 * Runs one backend worker process over line-delimited JSON: each call writes a {request, args}
 * object to the worker's standard input and reads one answer line, which holds either a result or
 * an error code and message. ConnectAsync hashes the manifest, starts the process and sends hello
 * to learn the backend identity and capabilities, and later calls move State forward. A semaphore
 * keeps one exchange in flight so answers stay paired with requests. DisposeAsync asks for
 * shutdown before it kills the process tree.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime;

/// <summary>
/// Drives one backend worker process: one JSON request and one JSON answer a line over the
/// worker's standard input and output.
/// </summary>
public sealed class NxRuntime : IAsyncDisposable
{
    /// <summary>
    /// Snake-case naming maps DataRoot, RecipeId and similar names to data_root and recipe_id on
    /// the wire, and back again when answers are read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// A worker must advertise every one of these before NxSettingsTransaction accepts any patch.
    /// </summary>
    internal static readonly string[] PatchCapabilities =
        ["game_patch.module_bytes_v1", "game_patch.prepare", "game_patch.apply", "game_patch.get", "game_patch.rollback"];
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(10);
    private readonly Process _process;
    /// <summary>
    /// Held across the write and the read of one exchange; without it, concurrent callers could
    /// take each other's answers.
    /// </summary>
    private readonly SemaphoreSlim _exchange = new(1, 1);
    private HashSet<string> _capabilities = [];

    private NxRuntime(Process process, string manifestSha256)
    {
        _process = process;
        BackendArtifactManifestSha256 = manifestSha256;
    }

    public BackendIdentity Backend { get; private set; } = new("", "", "");
    public string BackendArtifactManifestSha256 { get; }
    public RuntimeState State { get; private set; } = RuntimeState.Connected;
    public LoadedContent? LoadedContent { get; private set; }
    public RuntimeShutdown? Shutdown { get; private set; }
    /// <summary>
    /// Stays null until SetFrameRatePolicyAsync succeeds, and while it is null every patch's
    /// TargetFrameRate fails the policy check.
    /// </summary>
    internal int? FrameRatePolicy { get; private set; }

    public static async Task<NxRuntime> ConnectAsync(BackendLaunch launch, CancellationToken ct)
    {
        var manifest = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(launch.ManifestPath, ct)));
        var start = new ProcessStartInfo(launch.ExecutablePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        foreach (var argument in launch.Arguments) start.ArgumentList.Add(argument);
        // A null from Process.Start becomes worker_start_failed; if hello fails below, the started
        // worker is disposed before the exception is rethrown.
        var runtime = new NxRuntime(Process.Start(start) ?? throw new NxException("worker_start_failed", "The backend worker did not start."), manifest);
        try
        {
            var hello = await runtime.CallAsync("hello", null, ct);
            runtime.Backend = hello.GetProperty("backend").Deserialize<BackendIdentity>(Json)!;
            runtime._capabilities = hello.GetProperty("capabilities").Deserialize<string[]>()!.ToHashSet(StringComparer.Ordinal);
            return runtime;
        }
        catch
        {
            await runtime.DisposeAsync();
            throw;
        }
    }

    public bool Supports(string capability) => _capabilities.Contains(capability);

    public async Task InitializeAsync(RuntimeOptions options, CancellationToken ct)
    {
        // The path is made absolute here, so a relative root resolves against this process's
        // working directory.
        await CallAsync("initialize", new { data_root = Path.GetFullPath(options.DataRoot) }, ct);
        // An error answer throws before this line, which leaves State as it was.
        State = RuntimeState.Ready;
    }

    public async Task SetFrameRatePolicyAsync(int fps, CancellationToken ct)
    {
        await CallAsync("set_frame_rate_policy", new { fps }, ct);
        FrameRatePolicy = fps;
    }

    public async Task LoadAsync(string path, CancellationToken ct)
    {
        LoadedContent = (await CallAsync("load", new { path = Path.GetFullPath(path) }, ct)).Deserialize<LoadedContent>(Json);
        State = RuntimeState.Loaded;
    }

    public async Task<SettingState> GetSettingAsync(string id, CancellationToken ct) =>
        (await CallAsync("setting.get", new { id }, ct)).Deserialize<SettingState>(Json)!;

    /// <summary>
    /// Reads every setting's original state before any change is made.
    /// </summary>
    public async Task<NxSettingsTransaction> BeginSettingsTransactionAsync(IReadOnlyList<RuntimeSettingChange> changes,
        CancellationToken ct, bool hasPatchWork = false)
    {
        var originals = new List<SettingState>();
        foreach (var change in changes) originals.Add(await GetSettingAsync(change.Id, ct));
        return new NxSettingsTransaction(this, changes, originals, hasPatchWork);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Checked before any request, so a refused stop sends nothing to the worker.
        if (State is not (RuntimeState.Running or RuntimeState.Paused))
            throw new NxException("invalid_state", $"The runtime is {State}; only a running or paused runtime stops.");
        await CallAsync("stop", null, ct);
        State = RuntimeState.Stopped;
    }

    /// <summary>
    /// Asks the worker to shut down and waits a bounded time; a worker that does not exit is killed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Makes a second dispose, such as one after ConnectAsync's cleanup, do nothing.
        if (State == RuntimeState.Disposed) return;
        var graceful = false;
        using (var timeout = new CancellationTokenSource(ShutdownTimeout))
        {
            try
            {
                // The shutdown call and the exit wait share one ten-second budget; any timeout or
                // failure is swallowed and leaves graceful false.
                await CallAsync("shutdown", null, timeout.Token);
                await _process.WaitForExitAsync(timeout.Token);
                graceful = _process.ExitCode == 0;
            }
            catch { }
        }
        if (!_process.HasExited)
        {
            // Reached when the worker did not exit in time; this final wait has no timeout.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        Shutdown = new RuntimeShutdown(graceful);
        State = RuntimeState.Disposed;
    }

    internal void Fault() => State = RuntimeState.Faulted;

    internal async Task<JsonElement> CallAsync(string request, object? args, CancellationToken ct)
    {
        await _exchange.WaitAsync(ct);
        try
        {
            string? line;
            try
            {
                // Null args serialize as "args":null, and the byte arrays in a GamePatch serialize
                // as base64 strings.
                await _process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { request, args }, Json).AsMemory(), ct);
                await _process.StandardInput.FlushAsync(ct);
                line = await _process.StandardOutput.ReadLineAsync(ct);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                // A half-finished exchange leaves the worker's answers out of step with the requests.
                Fault();
                throw;
            }
            if (line is null)
            {
                Fault();
                throw new NxException("worker_exited", "The backend worker closed its output.");
            }
            // An unparsable line throws JsonException without faulting the runtime. An error
            // answer faults nothing either, since its exchange completed.
            using var document = JsonDocument.Parse(line);
            var answer = document.RootElement;
            if (answer.TryGetProperty("error", out var error))
                throw new NxException(error.GetProperty("code").GetString()!, error.GetProperty("message").GetString()!);
            // Clone copies the result out of the document that is disposed on return; without it
            // the returned element would be unusable.
            return answer.GetProperty("result").Clone();
        }
        finally { _exchange.Release(); }
    }
}
