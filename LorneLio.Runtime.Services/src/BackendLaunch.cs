namespace LorneLio.Runtime;

/// <summary>
/// What starts one backend worker process. ManifestPath names the backend installation's manifest,
/// whose SHA-256 identifies the installed artifacts.
/// </summary>
public sealed record BackendLaunch(string ExecutablePath, IReadOnlyList<string> Arguments, string ManifestPath);
