/*
 * Immutable filter, sort and paging settings; defaults begin at offset zero, limit 200.
 */
namespace LorneLio.Runtime.Services;

public sealed record LibraryQuery(
    string? Search = null,
    bool FavoritesOnly = false,
    LibraryContentKind? Kind = null,
    LibrarySort Sort = LibrarySort.Name,
    int Offset = 0,
    int Limit = 200);
