/// <summary>
/// Holds five groups of named integer constants, each group in its own internal class with an empty
/// parameterless constructor and no fields or methods. Nothing here computes or reads anything:
/// other code names an entry by type and member, such as FirstRangeTable.FirstRangeEntry01, and the
/// compiler puts the literal value at that spot. There is no shared state and no call order, since
/// const members are implicitly static and cannot change at run time. The groups hold 25, 31, 27,
/// 26 and 18 entries, and no class's values overlap the span of another's.
/// </summary>
internal class FirstRangeTable {
    /// <summary>
    /// Entry01 holds the smallest value in this table, and the rest are listed out of numeric order
    /// (Entry05, 503366884, is below Entry04, 503415299), so declaration order cannot stand in for
    /// sorting by value.
    /// </summary>
    public const int FirstRangeEntry01 = 503316480;

    public const int FirstRangeEntry02 = 503349761;

    public const int FirstRangeEntry03 = 503382530;

    public const int FirstRangeEntry04 = 503415299;

    public const int FirstRangeEntry05 = 503366884;

    public const int FirstRangeEntry06 = 503317508;

    public const int FirstRangeEntry07 = 503333899;

    public const int FirstRangeEntry08 = 503399648;

    public const int FirstRangeEntry09 = 503333896;

    public const int FirstRangeEntry10 = 503333900;

    public const int FirstRangeEntry11 = 503333901;

    public const int FirstRangeEntry12 = 503317505;

    public const int FirstRangeEntry13 = 503366892;

    public const int FirstRangeEntry14 = 503399656;

    public const int FirstRangeEntry15 = 503317506;

    public const int FirstRangeEntry16 = 503333895;

    public const int FirstRangeEntry17 = 503317507;

    public const int FirstRangeEntry18 = 503334140;

    public const int FirstRangeEntry19 = 503333898;

    public const int FirstRangeEntry20 = 503333897;

    public const int FirstRangeEntry21 = 503317510;

    public const int FirstRangeEntry22 = 503317509;

    public const int FirstRangeEntry23 = 503334142;

    public const int FirstRangeEntry24 = 503317757;

    public const int FirstRangeEntry25 = 503334401;

    /// <summary>
    /// Chains only to object's constructor, so an instance carries no data; the constants cannot be
    /// read through an instance anyway, because C# allows const members to be reached only by the
    /// type name.
    /// </summary>
    public FirstRangeTable() : base() {
    }
}
internal class SecondRangeTable {
    /// <summary>
    /// As in the first table, this opening entry is below every other entry in the group, while the
    /// later entries rise and fall, for example Entry12 at 117949672 followed by Entry13 at
    /// 117949668.
    /// </summary>
    public const int SecondRangeEntry01 = 117440512;

    public const int SecondRangeEntry02 = 117588485;

    public const int SecondRangeEntry03 = 117670403;

    public const int SecondRangeEntry04 = 117473793;

    public const int SecondRangeEntry05 = 117555716;

    public const int SecondRangeEntry06 = 117506562;

    public const int SecondRangeEntry07 = 117687528;

    public const int SecondRangeEntry08 = 117457928;

    public const int SecondRangeEntry09 = 117441537;

    public const int SecondRangeEntry10 = 117490924;

    public const int SecondRangeEntry11 = 117458174;

    public const int SecondRangeEntry12 = 117949672;

    public const int SecondRangeEntry13 = 117949668;

    public const int SecondRangeEntry14 = 117441789;

    public const int SecondRangeEntry15 = 117589228;

    public const int SecondRangeEntry16 = 117458172;

    public const int SecondRangeEntry17 = 117457927;

    public const int SecondRangeEntry18 = 117949676;

    public const int SecondRangeEntry19 = 117523688;

    public const int SecondRangeEntry20 = 117589220;

    public const int SecondRangeEntry21 = 117490916;

    public const int SecondRangeEntry22 = 117687520;

    public const int SecondRangeEntry23 = 117457925;

    public const int SecondRangeEntry24 = 117949664;

    public const int SecondRangeEntry25 = 117441538;

    public const int SecondRangeEntry26 = 117457924;

    public const int SecondRangeEntry27 = 117523680;

    public const int SecondRangeEntry28 = 117457929;

    public const int SecondRangeEntry29 = 117457926;

    public const int SecondRangeEntry30 = 117441539;

    public const int SecondRangeEntry31 = 117458433;

    /// <summary>
    /// Same empty constructor as the first table; nothing in the class depends on an instance
    /// existing.
    /// </summary>
    public SecondRangeTable() : base() {
    }
}
internal class ThirdRangeTable {
    /// <summary>
    /// This table's values are the lowest of all five, below the second table's, so the order of
    /// the classes does not follow the order of their values.
    /// </summary>
    public const int ThirdRangeEntry01 = 50331648;

    public const int ThirdRangeEntry02 = 50614789;

    public const int ThirdRangeEntry03 = 50416134;

    public const int ThirdRangeEntry04 = 50565635;

    public const int ThirdRangeEntry05 = 50463236;

    public const int ThirdRangeEntry06 = 50366977;

    public const int ThirdRangeEntry07 = 50397698;

    public const int ThirdRangeEntry08 = 50414824;

    public const int ThirdRangeEntry09 = 50840812;

    public const int ThirdRangeEntry10 = 50355205;

    public const int ThirdRangeEntry11 = 50349310;

    public const int ThirdRangeEntry12 = 50384100;

    public const int ThirdRangeEntry13 = 50355204;

    public const int ThirdRangeEntry14 = 50582752;

    public const int ThirdRangeEntry15 = 50334722;

    public const int ThirdRangeEntry16 = 50414816;

    public const int ThirdRangeEntry17 = 50351110;

    public const int ThirdRangeEntry18 = 50384108;

    public const int ThirdRangeEntry19 = 50480356;

    public const int ThirdRangeEntry20 = 50351111;

    public const int ThirdRangeEntry21 = 50334721;

    public const int ThirdRangeEntry22 = 50480364;

    public const int ThirdRangeEntry23 = 50349308;

    public const int ThirdRangeEntry24 = 50332925;

    public const int ThirdRangeEntry25 = 50840804;

    public const int ThirdRangeEntry26 = 50334723;

    public const int ThirdRangeEntry27 = 50349569;

    /// <summary>
    /// Creating an instance is never needed to use the entries above.
    /// </summary>
    public ThirdRangeTable() : base() {
    }
}
internal class FourthRangeTable {
    /// <summary>
    /// Editing a value here reaches other code only once that code is recompiled, because each use
    /// of a const has the literal copied into it at compile time.
    /// </summary>
    public const int FourthRangeEntry01 = 167772160;

    public const int FourthRangeEntry02 = 167903745;

    public const int FourthRangeEntry03 = 167821827;

    public const int FourthRangeEntry04 = 167838210;

    public const int FourthRangeEntry05 = 167920868;

    public const int FourthRangeEntry06 = 167789577;

    public const int FourthRangeEntry07 = 167773186;

    public const int FourthRangeEntry08 = 167773437;

    public const int FourthRangeEntry09 = 167789578;

    public const int FourthRangeEntry10 = 167855328;

    public const int FourthRangeEntry11 = 168281324;

    public const int FourthRangeEntry12 = 168281312;

    public const int FourthRangeEntry13 = 167789575;

    public const int FourthRangeEntry14 = 167789820;

    public const int FourthRangeEntry15 = 168281316;

    public const int FourthRangeEntry16 = 167773185;

    public const int FourthRangeEntry17 = 167773189;

    public const int FourthRangeEntry18 = 167855336;

    public const int FourthRangeEntry19 = 167773188;

    public const int FourthRangeEntry20 = 167920876;

    public const int FourthRangeEntry21 = 167789574;

    public const int FourthRangeEntry22 = 167773187;

    public const int FourthRangeEntry23 = 167789576;

    public const int FourthRangeEntry24 = 167789822;

    public const int FourthRangeEntry25 = 168281320;

    public const int FourthRangeEntry26 = 167790081;

    /// <summary>
    /// Empty constructor, like the other tables, with no effect beyond creating a stateless object.
    /// </summary>
    public FourthRangeTable() : base() {
    }
}
internal class FifthRangeTable {
    /// <summary>
    /// Entry01 is again the lowest of this table, and every other entry here lies above it and
    /// below the first table's values.
    /// </summary>
    public const int FifthRangeEntry01 = 201326592;

    public const int FifthRangeEntry02 = 201359873;

    public const int FifthRangeEntry03 = 201392642;

    public const int FifthRangeEntry04 = 201344006;

    public const int FifthRangeEntry05 = 201377004;

    public const int FifthRangeEntry06 = 201344008;

    public const int FifthRangeEntry07 = 201344254;

    public const int FifthRangeEntry08 = 201376996;

    public const int FifthRangeEntry09 = 201344252;

    public const int FifthRangeEntry10 = 201327617;

    public const int FifthRangeEntry11 = 201327620;

    public const int FifthRangeEntry12 = 201409768;

    public const int FifthRangeEntry13 = 201327619;

    public const int FifthRangeEntry14 = 201409760;

    public const int FifthRangeEntry15 = 201327869;

    public const int FifthRangeEntry16 = 201344007;

    /// <summary>
    /// Unlike its neighbours this entry is declared internal; because the class itself is internal,
    /// a public member here is reachable from exactly the same code, so the difference has no
    /// effect on who can read it.
    /// </summary>
    internal const int FifthRangeEntry17 = 201327618;

    public const int FifthRangeEntry18 = 201327621;

    /// <summary>
    /// Last of the five empty constructors; like the others it only chains to object.
    /// </summary>
    public FifthRangeTable() : base() {
    }
}
