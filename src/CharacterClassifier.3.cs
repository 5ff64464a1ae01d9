/// <summary>
/// Decides whether a 16-bit code g falls in the category picked by code f, using fixed inclusive
/// numeric ranges held in nested static classes. Categories 1, 2, 5 and 12 each have a primary and
/// an alternate range table, and MatchesAnyClass accepts g if either table matches. Category 9
/// matches any g, but only through the alternate table. The category predicates report which f
/// values the matchers recognise, and no state is shared.
/// </summary>
internal class CharacterClassifier {
    /// <summary>
    /// Any f without a case returns false. For category 12 the primary table never matches, so only
    /// the alternate table decides.
    /// </summary>
    public static bool MatchesPrimaryClass(ushort f, ushort g) { switch (f) {case 1: return AsciiRangeSet.IsRangeOneMember(g); case 2: return ExtendedRangeSet.IsRangeThreeMember(g); case 5: return SymbolRangeSet.IsSymbolRangeOne(g);case 12: return UnicodeRangeSet.NeverMatches(g);}return false;}
    /// <summary>
    /// Short-circuits on the primary result; e.g. f=1, g=61 fails 48–56 and 64–70, then passes the
    /// alternate check for 61–62.
    /// </summary>
    public static bool MatchesAnyClass(ushort f, ushort g) { return MatchesPrimaryClass(f, g) || MatchesAlternateClass(f, g);}
    /// <summary>
    /// Case 9 accepts every g, while 3 and 4 give the same false as the default.
    /// </summary>
    public static bool MatchesAlternateClass(ushort f,ushort g) { switch (f) {case 1: return AsciiRangeSet.IsRangeTwoMember(g); case 2: return ExtendedRangeSet.IsRangeFourMember(g); case 5: return SymbolRangeSet.IsSymbolRangeTwo(g);case 12: return UnicodeRangeSet.IsUnicodeRangeMember(g);case 9: return true; case 3: return false; case 4: return false;}return false;}
    /// <summary>
    /// The union of both predicates is {1, 2, 5, 9, 12}.
    /// </summary>
    public static bool IsExtendedCategory(ushort f) { return IsBaseCategory(f) || IsSupplementalCategory(f); }
    public static bool IsBaseCategory(ushort f) { if (f == 1 || f == 2 || f == 5) { return true; } return false; }
    public static bool IsSupplementalCategory(ushort f) { switch (f) { case 9: case 12: case 2: case 5: return true; default: return false;}}
    /// <summary>
    /// True only for f=1 with g=57, a code just outside category 1's first range of 48–56.
    /// </summary>
    public static bool IsSpecialPair(ushort f, ushort g) { if (f != 1) {return false;} return g == 57;}
    public static class AsciiRangeSet {
        public static bool IsSelectedCode(ushort f) { switch (f) {case 4: case 5: case 8: return true; default: return false;}}
        public static bool IsRangeOneMember(ushort f) { if (f >= 48 && f <= 56) { return true; } if (f >= 64 && f <= 70) { return true; } return false; }
        public static bool IsRangeTwoMember(ushort f) { if (f == 61 || f == 62) { return true;} if (f >= 144 && f <= 147) { return true; } return false; }
    }
    public static class ExtendedRangeSet {
        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, each condition is a union of ranges; together
        /// with IsRangeFourMember, the two cover 176–208 with no overlap.
        /// </summary>
        public static bool IsRangeThreeMember(ushort f) { if (f >= 176 && f <= 178 || f == 181 || f == 182) { return true;} if (f >= 184 && f <= 187) {return true;} if (f == 191 || f >= 195 && f <= 208) { return true; } return false; }
        public static bool IsRangeFourMember(ushort f) { if (f == 179 || f == 180 || f == 183) { return true; } if (f >= 188 && f <= 190 || f >= 192 && f <= 194) { return true; } return false; }
    }
    public static class UnicodeRangeSet {
        public static bool NeverMatches(ushort f) { return false;}
        public static bool IsUnicodeRangeMember(ushort f) {
            if (f >= 32 && f <= 34 || f >= 48 && f <= 53 || f >= 64 && f <= 72 || f >= 96 && f <= 102) { return true; }
            if (f >= 129 && f <= 133 || f >= 135 && f <= 158 || f >= 160 && f <= 164 || f >= 176 && f <= 185) { return true; }
            if (f == 187 || f == 188 || f == 190 || f >= 192 && f <= 206) { return true; }
            if (f == 226 || f >= 229 && f <= 234 || f == 240 || f >= 242 && f <= 245) { return true; }
            if (f == 256 || f == 258 || f == 260 || f >= 262 && f <= 264 || f == 323) { return true; }
            if (f >= 336 && f <= 341 || f >= 369 && f <= 372 || f >= 385 && f <= 418 || f == 420 || f == 421) { return true; }
            if (f >= 513 && f <= 521 || f >= 538 && f <= 572) { return true; }
            return false;
        }
    }
    public static class SymbolRangeSet {
        /// <summary>
        /// SymbolRangeOne and SymbolRangeTwo are adjacent, so category 5 under MatchesAnyClass
        /// covers 33–54 without a gap.
        /// </summary>
        public static bool IsSymbolRangeOne(ushort f) { if (f >= 33 && f <= 41) { return true; } return false; }
        public static bool IsSymbolRangeTwo(ushort f) { if (f >= 42 && f <= 54) { return true; } return false; }
    }
}
