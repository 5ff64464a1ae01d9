/// <summary>
/// Pairs two strings, or in a nested struct two native handles, and shares one comparer for native
/// integer handles that matches them by raw value and hashes them by that value.
/// </summary>
internal struct StringPair {
    public string First;
    public string Second;

    internal struct NativePair {
        public nint First;
        public nint Second;
    }
}

internal static class HandleComparers {
    /// <summary>
    /// One instance is shared because the comparer keeps no state.
    /// </summary>
    public static readonly System.Collections.Generic.IEqualityComparer<nint> HandleComparer = new HandleComparers.HandleEqualityComparer();

    internal class HandleEqualityComparer : System.Collections.Generic.EqualityComparer<nint> {
        public override bool Equals(nint x, nint y) {
            return x == y;
        }

        public override int GetHashCode(nint obj) {
            return obj.GetHashCode();
        }
    }
}
