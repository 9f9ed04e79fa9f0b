/*
 * Kinds of library content: base game, update, downloadable content, or unidentified.
 */
namespace LorneLio.Runtime.Services;

public enum LibraryContentKind
{
    Game,
    Update,
    DownloadableContent,
    Unidentified
}
