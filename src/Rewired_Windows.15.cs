/*
 * Defines five groups of integer result codes, each an internal class with only const fields and
 * no methods or state. Callers read a value by class and member name. Because the fields are
 * const, the compiler copies each value into the code that uses it, so a changed number takes
 * effect only in code rebuilt against this file. The value ranges of the five classes do not
 * overlap, so a value from one class never equals a value from another.
 */
using System.Security;
using System.Security.Permissions;
using UnityEngine;
using Rewired.Internal;
using Rewired;
using System.CodeDom.Compiler;

/// <summary>
/// Has 18 codes, all between 486539264 and 486622440. The member numbers follow declaration order,
/// but the values do not rise with them: Code02 is larger than Code03. Any ordering or range test
/// must therefore use the values themselves, not the names.
/// </summary>
internal class ResultCodesPrimary {
  /// <summary>
  /// Code01 in this class is its smallest value, and every other member here is larger. The other
  /// four classes follow the same pattern.
  /// </summary>
  public const int Code01 =486539264;
  public const int Code02 =486605314;
  public const int Code03 =486572545;
  public const int Code04 =486556926;
  public const int Code05 =486540541;
  public const int Code06 =486622440;
  public const int Code07 =486556924;
  public const int Code08 =486540290;
  public const int Code09 =486540294;
  public const int Code10 =486589676;
  public const int Code11 =486556679;
  public const int Code12 =486540291;
  public const int Code13 =486540289;
  public const int Code14 =486589668;
  public const int Code15 =486622432;
  public const int Code16 =486540293;
  public const int Code17 =486540292;
  public const int Code18 =486557185;
}

/// <summary>
/// Has 23 codes, all between 520093696 and 520176872. As in the other classes, the values are not
/// sorted by member number.
/// </summary>
internal class ResultCodesSecondary {
  public const int Code01 =520093696;
  public const int Code02 =520126977;
  public const int Code03 =520159746;
  public const int Code04 =520111113;
  public const int Code05 =520094727;
  public const int Code06 =520111112;
  public const int Code07 =520094722;
  public const int Code08 =520111356;
  public const int Code09 =520144100;
  public const int Code10 =520111116;
  public const int Code11 =520094721;
  public const int Code12 =520094726;
  public const int Code13 =520111114;
  public const int Code14 =520111358;
  public const int Code15 =520144108;
  public const int Code16 =520094723;
  public const int Code17 =520111115;
  public const int Code18 =520176872;
  public const int Code19 =520094724;
  public const int Code20 =520176864;
  public const int Code21 =520094973;
  public const int Code22 =520094725;
  public const int Code23 =520111617;
}

/// <summary>
/// Has 31 codes, the most of the five classes, all between 117440512 and 117949676. Its smallest
/// values are far below those of the other classes.
/// </summary>
internal class ResultCodesTertiary {
  public const int Code01 =117440512;
  public const int Code02 =117588485;
  public const int Code03 =117670403;
  public const int Code04 =117473793;
  public const int Code05 =117555716;
  public const int Code06 =117506562;
  public const int Code07 =117687528;
  public const int Code08 =117457928;
  public const int Code09 =117441537;
  public const int Code10 =117490924;
  public const int Code11 =117458174;
  public const int Code12 =117949672;
  public const int Code13 =117949668;
  public const int Code14 =117441789;
  public const int Code15 =117589228;
  public const int Code16 =117458172;
  public const int Code17 =117457927;
  public const int Code18 =117949676;
  public const int Code19 =117523688;
  public const int Code20 =117589220;
  public const int Code21 =117490916;
  public const int Code22 =117687520;
  public const int Code23 =117457925;
  public const int Code24 =117949664;
  public const int Code25 =117441538;
  public const int Code26 =117457924;
  public const int Code27 =117523680;
  public const int Code28 =117457929;
  public const int Code29 =117457926;
  public const int Code30 =117441539;
  public const int Code31 =117458433;
}

/// <summary>
/// Has 26 codes, all between 167772160 and 168281324. Several values sit above the Code01 base by
/// much more than most members do.
/// </summary>
internal class ResultCodesQuaternary {
  public const int Code01 =167772160;
  public const int Code02 =167903745;
  public const int Code03 =167821827;
  public const int Code04 =167838210;
  public const int Code05 =167920868;
  public const int Code06 =167789577;
  public const int Code07 =167773186;
  public const int Code08 =167773437;
  public const int Code09 =167789578;
  public const int Code10 =167855328;
  public const int Code11 =168281324;
  public const int Code12 =168281312;
  public const int Code13 =167789575;
  public const int Code14 =167789820;
  public const int Code15 =168281316;
  public const int Code16 =167773185;
  public const int Code17 =167773189;
  public const int Code18 =167855336;
  public const int Code19 =167773188;
  public const int Code20 =167920876;
  public const int Code21 =167789574;
  public const int Code22 =167773187;
  public const int Code23 =167789576;
  public const int Code24 =167789822;
  public const int Code25 =168281320;
  public const int Code26 =167790081;
}

/// <summary>
/// Has 18 codes, all between 201326592 and 201409768. The order of values does not follow the order
/// of the names.
/// </summary>
internal class ResultCodesQuinary {
  public const int Code01 =201326592;
  public const int Code02 =201359873;
  public const int Code03 =201392642;
  public const int Code04 =201344006;
  public const int Code05 =201377004;
  public const int Code06 =201344008;
  public const int Code07 =201344254;
  public const int Code08 =201376996;
  public const int Code09 =201344252;
  public const int Code10 =201327617;
  public const int Code11 =201327620;
  public const int Code12 =201409768;
  public const int Code13 =201327619;
  public const int Code14 =201409760;
  public const int Code15 =201327869;
  public const int Code16 =201344007;
  /// <summary>
  /// Declared internal rather than public, but its class is already internal, so it is reachable
  /// from exactly the same code as its neighbours.
  /// </summary>
  internal const int Code17 =201327618;
  public const int Code18 =201327621;
}
