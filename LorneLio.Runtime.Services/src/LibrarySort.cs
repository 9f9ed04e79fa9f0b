/*
 * Orderings for a library listing: by name, last played, or last added.
 */
namespace LorneLio.Runtime.Services;

public enum LibrarySort
{
    Name,
    RecentlyPlayed,
    RecentlyAdded
}
