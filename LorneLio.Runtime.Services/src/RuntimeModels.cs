using System.Text.Json;

namespace LorneLio.Runtime;

public enum RuntimeState
{
    Connected,
    Ready,
    Loaded,
    Running,
    Paused,
    Stopped,
    Faulted,
    Disposed
}

/// <summary>
/// DataRoot is the worker's own data folder; its settings.json holds the persisted settings.
/// </summary>
public sealed record RuntimeOptions(string DataRoot);

public sealed record BackendIdentity(string BackendId, string BackendRevision, string AdapterVersion);

public sealed record LoadedContent(string TitleId, string BuildId, string DisplayVersion);

public sealed record SettingState(
    string Id,
    JsonElement? Effective,
    JsonElement? Persisted,
    bool EffectiveKnown,
    bool Applied,
    bool RequiresRestart);

public sealed record RuntimeSettingChange(string Id, JsonElement Value);

/// <summary>
/// Graceful only when the worker acknowledged the shutdown request and exited with code 0.
/// </summary>
public sealed record RuntimeShutdown(bool Graceful);
