/*
 * Records for a copied file (path, SHA-256, size) and a whole copied tree.
 */
namespace LorneLio.Runtime.Services;

public sealed record ContentFile(string Path, string Sha256, long Size);

internal sealed record CopiedTree(
    IReadOnlyList<ContentFile> Files,
    IReadOnlyList<string> Directories);
