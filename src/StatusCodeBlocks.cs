/// <summary>
/// Five holders of named int constants, with no methods, fields or state, so callers use the values
/// only through the constant names. Each member is a const, so the compiler copies its literal into
/// every place that reads it. That lets these values serve as switch case labels and attribute
/// arguments. It also means a changed value reaches other compiled code only when that code is
/// rebuilt. Every class is internal, so no constant is visible outside this assembly.
/// </summary>
internal class StatusCodeBlockA
{
    /// <summary>
    /// Suffixes follow declaration order, not numeric order: Code05 holds 503366884 while Code06
    /// holds 503317508. Compare against a specific name rather than assuming a higher suffix means
    /// a larger value.
    /// </summary>
    public const int Code01 = 503316480;
    public const int Code02 = 503349761;
    public const int Code03 = 503382530;
    public const int Code04 = 503415299;
    public const int Code05 = 503366884;
    public const int Code06 = 503317508;
    public const int Code07 = 503333899;
    public const int Code08 = 503399648;
    public const int Code09 = 503333896;
    public const int Code10 = 503333900;
    public const int Code11 = 503333901;
    public const int Code12 = 503317505;
    public const int Code13 = 503366892;
    public const int Code14 = 503399656;
    public const int Code15 = 503317506;
    public const int Code16 = 503333895;
    public const int Code17 = 503317507;
    public const int Code18 = 503334140;
    public const int Code19 = 503333898;
    public const int Code20 = 503333897;
    public const int Code21 = 503317510;
    public const int Code22 = 503317509;
    public const int Code23 = 503334142;
    public const int Code24 = 503317757;
    public const int Code25 = 503334401;
}

/// <summary>
/// Each class declares a name such as Code01 with a different value (503316480 above, 117440512
/// here), so every reference must keep its class qualifier to pick the intended constant.
/// </summary>
internal class StatusCodeBlockB
{
    /// <summary>
    /// This class has thirty-one constants, the most of the five, and its suffixes run without gaps
    /// from Code01 to Code31.
    /// </summary>
    public const int Code01 = 117440512;
    public const int Code02 = 117588485;
    public const int Code03 = 117670403;
    public const int Code04 = 117473793;
    public const int Code05 = 117555716;
    public const int Code06 = 117506562;
    public const int Code07 = 117687528;
    public const int Code08 = 117457928;
    public const int Code09 = 117441537;
    public const int Code10 = 117490924;
    public const int Code11 = 117458174;
    public const int Code12 = 117949672;
    public const int Code13 = 117949668;
    public const int Code14 = 117441789;
    public const int Code15 = 117589228;
    public const int Code16 = 117458172;
    public const int Code17 = 117457927;
    public const int Code18 = 117949676;
    public const int Code19 = 117523688;
    public const int Code20 = 117589220;
    public const int Code21 = 117490916;
    public const int Code22 = 117687520;
    public const int Code23 = 117457925;
    public const int Code24 = 117949664;
    public const int Code25 = 117441538;
    public const int Code26 = 117457924;
    public const int Code27 = 117523680;
    public const int Code28 = 117457929;
    public const int Code29 = 117457926;
    public const int Code30 = 117441539;
    public const int Code31 = 117458433;
}

/// <summary>
/// Two of these constants can share one switch only as different labels, which compiles because
/// every value in this class is distinct; adding a member that repeats a value would break such a
/// switch.
/// </summary>
internal class StatusCodeBlockC
{
    public const int Code01 = 50331648;
    public const int Code02 = 50614789;
    public const int Code03 = 50416134;
    public const int Code04 = 50565635;
    public const int Code05 = 50463236;
    public const int Code06 = 50366977;
    public const int Code07 = 50397698;
    public const int Code08 = 50414824;
    public const int Code09 = 50840812;
    public const int Code10 = 50355205;
    public const int Code11 = 50349310;
    public const int Code12 = 50384100;
    public const int Code13 = 50355204;
    public const int Code14 = 50582752;
    public const int Code15 = 50334722;
    public const int Code16 = 50414816;
    public const int Code17 = 50351110;
    public const int Code18 = 50384108;
    public const int Code19 = 50480356;
    public const int Code20 = 50351111;
    public const int Code21 = 50334721;
    public const int Code22 = 50480364;
    public const int Code23 = 50349308;
    public const int Code24 = 50332925;
    public const int Code25 = 50840804;
    public const int Code26 = 50334723;
    public const int Code27 = 50349569;
}

internal class StatusCodeBlockD
{
    /// <summary>
    /// Code01 holds the smallest value in this class, and the same holds for Code01 in each of the
    /// other four classes.
    /// </summary>
    public const int Code01 = 167772160;
    public const int Code02 = 167903745;
    public const int Code03 = 167821827;
    public const int Code04 = 167838210;
    public const int Code05 = 167920868;
    public const int Code06 = 167789577;
    public const int Code07 = 167773186;
    public const int Code08 = 167773437;
    public const int Code09 = 167789578;
    public const int Code10 = 167855328;
    public const int Code11 = 168281324;
    public const int Code12 = 168281312;
    public const int Code13 = 167789575;
    public const int Code14 = 167789820;
    public const int Code15 = 168281316;
    public const int Code16 = 167773185;
    public const int Code17 = 167773189;
    public const int Code18 = 167855336;
    public const int Code19 = 167773188;
    public const int Code20 = 167920876;
    public const int Code21 = 167789574;
    public const int Code22 = 167773187;
    public const int Code23 = 167789576;
    public const int Code24 = 167789822;
    public const int Code25 = 168281320;
    public const int Code26 = 167790081;
}

/// <summary>
/// This class is the smallest of the five, with eighteen constants from Code01 to Code18.
/// </summary>
internal class StatusCodeBlockE
{
    public const int Code01 = 201326592;
    public const int Code02 = 201359873;
    public const int Code03 = 201392642;
    public const int Code04 = 201344006;
    public const int Code05 = 201377004;
    public const int Code06 = 201344008;
    public const int Code07 = 201344254;
    public const int Code08 = 201376996;
    public const int Code09 = 201344252;
    public const int Code10 = 201327617;
    public const int Code11 = 201327620;
    public const int Code12 = 201409768;
    public const int Code13 = 201327619;
    public const int Code14 = 201409760;
    public const int Code15 = 201327869;
    public const int Code16 = 201344007;
    /// <summary>
    /// Unlike its neighbours, this constant is declared internal rather than public. Because the
    /// enclosing class is already internal, both modifiers limit access to this assembly, so the
    /// difference does not change who can read it.
    /// </summary>
    internal const int Code17 = 201327618;
    public const int Code18 = 201327621;
}
