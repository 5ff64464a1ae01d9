/// <summary>
/// The item an IItemMatcher tests, passed by reference. Its one user (IItemMatcher.Matches) reads
/// no member of it, so none is written.
/// </summary>
internal struct MatchItem {
}
