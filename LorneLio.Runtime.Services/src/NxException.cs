namespace LorneLio.Runtime;

/// <summary>
/// A refusal with a stable machine-readable code beside its human-readable message.
/// </summary>
public sealed class NxException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
