/// <summary>
/// Struct holding a single int Value, so an integer can be passed as its own type.
/// </summary>
internal struct Wrapper {
    public int Value;
}
