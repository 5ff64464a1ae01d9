/// <summary>
/// Decides whether a (page, code) pair counts as an axis, a button or a hat. It first matches the
/// page against five constants and then hands the code to one nested per-page classifier.
/// IsAxisUsage and IsButtonUsage do this dispatch, and IsAxisOrButtonUsage combines them.
/// IsSupportedPage, IsAxisPage and IsButtonPage test the page alone, without looking at the code.
/// Each nested classifier is a stateless set of range tests next to an enum of codes for that page,
/// and the tests never consult the enums; no state is shared and calls can come in any order.
/// </summary>
internal class CharClassifier {

/// <summary>
/// Page numbers matched by the methods below; a page not equal to one of these five makes every
/// method here return false.
/// </summary>
public const ushort GenericDesktopPage = 1;
public const ushort SimulationPage = 2;
public const ushort GamePage = 5;
public const ushort ButtonPage = 9;
public const ushort ConsumerPage = 12;

public static bool IsAxisUsage(ushort usagePage, ushort usage) {
// && binds tighter than ||, so each line pairs one page with its classifier's test. Page 9 has no
// axis branch, so (9, x) is false for every x. Page 12 reaches SymbolClassifier.IsAxis, which
// returns false.
return (usagePage == GenericDesktopPage) && AsciiClassifier.IsAxis(usage) ||
(usagePage == SimulationPage) && ExtendedClassifier.IsAxis(usage) ||
(usagePage == GamePage) && PunctuationClassifier.IsAxis(usage) ||
(usagePage == ConsumerPage) && SymbolClassifier.IsAxis(usage)
;
}

/// <summary>
/// Example: (1, 48) is true through the axis test. (1, 61) fails the axis test and passes the
/// button test. (12, 32) is true only through the button side.
/// </summary>
public static bool IsAxisOrButtonUsage(ushort usagePage, ushort usage) {
return IsAxisUsage(usagePage, usage) ||
IsButtonUsage(usagePage, usage);
}

/// <summary>
/// Group 9 matches every code in its secondary set. For example, (9, 0) and (9, 65535) are both
/// true, so IsAxisOrButtonUsage is true for every code in group 9.
/// </summary>
public static bool IsButtonUsage(ushort usagePage, ushort usage) {
// Every page except 9 defers to its classifier's IsButton. Page 1 contributes codes 61, 62 and
// 144..147 here.
return (usagePage == GenericDesktopPage) && AsciiClassifier.IsButton(usage) ||
(usagePage == SimulationPage) && ExtendedClassifier.IsButton(usage) ||
(usagePage == GamePage) && PunctuationClassifier.IsButton(usage) ||
(usagePage == ButtonPage) ||                    (usagePage == ConsumerPage) && SymbolClassifier.IsButton(usage)
;
}

/// <summary>
/// True for exactly pages 1, 2, 5, 9 and 12; any other page, including 0, gives false. Pages 2 and
/// 5 appear in both page lists.
/// </summary>
public static bool IsSupportedPage(ushort usagePage) {
return IsAxisPage(usagePage) || IsButtonPage(usagePage);
}

/// <summary>
/// Tests the page only, so it says nothing about whether a given code on that page is an axis. Page
/// 12 is not listed, although IsAxisUsage has a page-12 branch.
/// </summary>
public static bool IsAxisPage(ushort usagePage) {
return (usagePage == GenericDesktopPage) || (usagePage == SimulationPage) || (usagePage == GamePage)
;
}

/// <summary>
/// Page 1 is not listed, so a filter built on this method excludes page 1, while IsButtonUsage
/// still accepts codes 61, 62 and 144..147 on that page.
/// </summary>
public static bool IsButtonPage(ushort usagePage) {
return (usagePage == ButtonPage) || (usagePage == ConsumerPage) ||             (usagePage == SimulationPage) || (usagePage == GamePage)
;
}

/// <summary>
/// Only page 1 can give true, and only when the code equals HidUsages.HatSwitch exactly.
/// </summary>
public static bool IsHatUsage(ushort usagePage, ushort usage) {
return (usagePage == GenericDesktopPage) && (usage == HidUsages.HatSwitch)
;
}

/// <summary>
/// Codes for page 1. The axis and button sets are disjoint: axes are 48..56 and 64..70, buttons are
/// 61, 62 and 144..147, so 57..60 and 63 fall in neither.
/// </summary>
public static class AsciiClassifier {

/// <summary>
/// True only for 4, 5 and 8.
/// </summary>
public static bool IsJoystickUsage(ushort a) {
return (a == 4) || (a == 5) || (a == 8)
;
}

/// <summary>
/// Two closed ranges with 57..63 between them. Example: 56 and 70 are true, 57 and 71 are false.
/// </summary>
public static bool IsAxis(ushort a) {
return (a >= 48 && a <= 56) || (a >= 64 && a <= 70)
;
}

/// <summary>
/// Example: 146 is true and 148 is false. 61 and 62 sit in the gap between the two axis ranges.
/// </summary>
public static bool IsButton(ushort a) {
return (a == 61) || (a == 62) || (a >= 144 && a <= 147)
;
}

/// <summary>
/// The underlying type is ushort, so any usage value can be cast to this enum. The range checks
/// above work on raw numbers and do not use it.
/// </summary>
public enum AsciiCharKind : ushort {
Code0 = 0,
Code1 = 1,
Code2 = 2,
Code3 = 3,
Code4 = 4,
Code5 = 5,
Code6 = 6,
Code7 = 7,
Code8 = 8,
Code9 = 9,
Code48 = 48,
Code49 = 49,
Code50 = 50,
Code51 = 51,
Code52 = 52,
Code53 = 53,
Code54 = 54,
Code55 = 55,
Code56 = 56,
Code57 = 57,
Code58 = 58,
Code59 = 59,
Code60 = 60,
Code61 = 61,
Code62 = 62,
Code64 = 64,
Code65 = 65,
Code66 = 66,
Code67 = 67,
Code68 = 68,
Code69 = 69,
Code70 = 70,
Code128 = 128,
Code129 = 129,
Code130 = 130,
Code131 = 131,
Code132 = 132,
Code133 = 133,
Code134 = 134,
Code135 = 135,
Code136 = 136,
Code137 = 137,
Code138 = 138,
Code139 = 139,
Code140 = 140,
Code141 = 141,
Code142 = 142,
Code143 = 143,
Code144 = 144,
Code145 = 145,
Code146 = 146,
Code147 = 147,
Code160 = 160,
Code161 = 161,
Code162 = 162,
Code163 = 163,
Code164 = 164,
Code166 = 166,
Code166Alt = 166,
Code167 = 167,
Code168 = 168,
Code176 = 176,
Code177 = 177,
Code178 = 178,
Code179 = 179,
Code180 = 180,
Code181 = 181,
Code182 = 182,
Code183 = 183,
}
}

/// <summary>
/// Codes for page 2.
/// </summary>
public static class ExtendedClassifier
{
public static bool IsAxis(ushort a) {
// Together with IsButton this splits 176..208 with no gaps and no overlap. For example,
// 179 is a symbol, 184 is a letter and 191 is a letter. Keep both methods in step when a code
// moves between sets.
return (a >= 176 && a <= 178) || (a == 181) || (a == 182) ||
(a >= 184 && a <= 187) || (a == 191) || (a >= 195 && a <= 208)
;
}

public static bool IsButton(ushort a) {
return (a == 179) || (a == 180) || (a == 183) ||
(a >= 188 && a <= 190) || (a >= 192 && a <= 194)
;
}

/// <summary>
/// Has one member for each code from 176 to 208, exactly the span split by IsAxis and IsButton, so
/// each member falls in exactly one of the two sets.
/// </summary>
public enum ExtendedCharKind : ushort {
Code176 = 176,
Code177 = 177,
Code178 = 178,
Code179 = 179,
Code180 = 180,
Code181 = 181,
Code182 = 182,
Code183 = 183,
Code184 = 184,
Code185 = 185,
Code186 = 186,
Code187 = 187,
Code188 = 188,
Code189 = 189,
Code190 = 190,
Code191 = 191,
Code192 = 192,
Code193 = 193,
Code194 = 194,
Code195 = 195,
Code196 = 196,
Code197 = 197,
Code198 = 198,
Code199 = 199,
Code200 = 200,
Code201 = 201,
Code202 = 202,
Code203 = 203,
Code204 = 204,
Code205 = 205,
Code206 = 206,
Code207 = 207,
Code208 = 208,
}
}

/// <summary>
/// Codes for page 12, which yields buttons only.
/// </summary>
public static class SymbolClassifier
{
/// <summary>
/// Returns false for every input, so IsAxisOrButtonUsage on page 12 depends only on IsButton.
/// </summary>
public static bool IsAxis(ushort a) {
return false;
}

/// <summary>
/// A union of ranges and single codes running from 32 up to 572, where the gaps matter. 134 lies
/// between 129..133 and 135..158, so it returns false, and 419 lies between 385..418 and 420, so it
/// is false too. Enum members 1..3, 54, 128 and 65535 also return false.
/// </summary>
public static bool IsButton(ushort a) {
return (a >= 32 && a <= 34) || (a >= 48 && a <= 53) || (a >= 64 && a <= 72) ||
(a >= 96 && a <= 102) || (a >= 129 && a <= 133) || (a >= 135 && a <= 158) ||
(a >= 160 && a <= 164) || (a >= 176 && a <= 185) || (a == 187) || (a == 188) ||
(a == 190) || (a >= 192 && a <= 206) || (a == 226) || (a >= 229 && a <= 234) ||
(a == 240) || (a >= 242 && a <= 245) || (a == 256) || (a == 258) || (a == 260) ||
(a >= 262 && a <= 264) || (a == 323) || (a >= 336 && a <= 341) ||
(a >= 369 && a <= 372) || (a >= 385 && a <= 418) || (a == 420) || (a == 421) ||
(a >= 513 && a <= 521) || (a >= 538 && a <= 572)
;
}

/// <summary>
/// Members are not in numeric order (323 comes after 418), which has no effect on their values.
/// Being a member of the enum does not imply that IsButton accepts the code.
/// </summary>
public enum SymbolCharKind : ushort {
Code1 = 1,
Code2 = 2,
Code3 = 3,
Code32 = 32,
Code33 = 33,
Code34 = 34,
Code48 = 48,
Code49 = 49,
Code50 = 50,
Code51 = 51,
Code52 = 52,
Code53 = 53,
Code54 = 54,
Code64 = 64,
Code65 = 65,
Code66 = 66,
Code67 = 67,
Code68 = 68,
Code69 = 69,
Code70 = 70,
Code71 = 71,
Code72 = 72,
Code96 = 96,
Code97 = 97,
Code98 = 98,
Code99 = 99,
Code100 = 100,
Code101 = 101,
Code102 = 102,
Code128 = 128,
Code129 = 129,
Code130 = 130,
Code131 = 131,
Code132 = 132,
Code133 = 133,
Code134 = 134,
Code135 = 135,
Code136 = 136,
Code137 = 137,
Code138 = 138,
Code139 = 139,
Code140 = 140,
Code141 = 141,
Code142 = 142,
Code143 = 143,
Code144 = 144,
Code145 = 145,
Code146 = 146,
Code147 = 147,
Code148 = 148,
Code149 = 149,
Code150 = 150,
Code151 = 151,
Code152 = 152,
Code153 = 153,
Code154 = 154,
Code155 = 155,
Code156 = 156,
Code157 = 157,
Code158 = 158,
Code160 = 160,
Code161 = 161,
Code162 = 162,
Code163 = 163,
Code164 = 164,
Code176 = 176,
Code177 = 177,
Code178 = 178,
Code179 = 179,
Code180 = 180,
Code181 = 181,
Code182 = 182,
Code183 = 183,
Code184 = 184,
Code185 = 185,
Code186 = 186,
Code187 = 187,
Code188 = 188,
Code189 = 189,
Code190 = 190,
Code191 = 191,
Code192 = 192,
Code193 = 193,
Code194 = 194,
Code195 = 195,
Code196 = 196,
Code197 = 197,
Code198 = 198,
Code199 = 199,
Code200 = 200,
Code201 = 201,
Code202 = 202,
Code203 = 203,
Code204 = 204,
Code205 = 205,
Code206 = 206,
Code224 = 224,
Code225 = 225,
Code226 = 226,
Code227 = 227,
Code228 = 228,
Code229 = 229,
Code230 = 230,
Code231 = 231,
Code232 = 232,
Code233 = 233,
Code234 = 234,
Code240 = 240,
Code241 = 241,
Code242 = 242,
Code243 = 243,
Code244 = 244,
Code245 = 245,
Code256 = 256,
Code257 = 257,
Code258 = 258,
Code259 = 259,
Code260 = 260,
Code261 = 261,
Code262 = 262,
Code263 = 263,
Code264 = 264,
Code336 = 336,
Code337 = 337,
Code338 = 338,
Code339 = 339,
Code340 = 340,
Code341 = 341,
Code352 = 352,
Code353 = 353,
Code354 = 354,
Code355 = 355,
Code356 = 356,
Code357 = 357,
Code358 = 358,
Code359 = 359,
Code360 = 360,
Code361 = 361,
Code362 = 362,
Code368 = 368,
Code369 = 369,
Code370 = 370,
Code371 = 371,
Code372 = 372,
Code384 = 384,
Code385 = 385,
Code386 = 386,
Code387 = 387,
Code388 = 388,
Code389 = 389,
Code390 = 390,
Code391 = 391,
Code392 = 392,
Code393 = 393,
Code394 = 394,
Code395 = 395,
Code396 = 396,
Code397 = 397,
Code398 = 398,
Code399 = 399,
Code400 = 400,
Code401 = 401,
Code402 = 402,
Code403 = 403,
Code404 = 404,
Code405 = 405,
Code406 = 406,
Code407 = 407,
Code408 = 408,
Code409 = 409,
Code410 = 410,
Code411 = 411,
Code412 = 412,
Code413 = 413,
Code414 = 414,
Code415 = 415,
Code416 = 416,
Code417 = 417,
Code418 = 418,
Code323 = 323,
Code420 = 420,
Code421 = 421,
Code512 = 512,
Code513 = 513,
Code514 = 514,
Code515 = 515,
Code516 = 516,
Code517 = 517,
Code518 = 518,
Code519 = 519,
Code520 = 520,
Code521 = 521,
Code538 = 538,
Code539 = 539,
Code540 = 540,
Code541 = 541,
Code542 = 542,
Code543 = 543,
Code544 = 544,
Code545 = 545,
Code546 = 546,
Code547 = 547,
Code548 = 548,
Code549 = 549,
Code550 = 550,
Code551 = 551,
Code552 = 552,
Code553 = 553,
Code554 = 554,
Code555 = 555,
Code556 = 556,
Code557 = 557,
Code558 = 558,
Code559 = 559,
Code560 = 560,
Code561 = 561,
Code562 = 562,
Code563 = 563,
Code564 = 564,
Code565 = 565,
Code566 = 566,
Code567 = 567,
Code568 = 568,
Code569 = 569,
Code570 = 570,
Code571 = 571,
Code572 = 572,
Code65535 = 65535,
}
}

/// <summary>
/// Codes for page 5, split between axes and buttons at the 41/42 boundary.
/// </summary>
public static class PunctuationClassifier
{
public static bool IsAxis(ushort a) {
// Together with IsButton this covers 33..54 with no overlap. 41 is low and 42 is high.
// Code 32 and codes 55 and 57 are listed in the enum but are in neither set.
return (a >= 33 && a <= 41)
;
}

/// <summary>
/// Both bounds are inclusive, so 42 and 54 are true, while 55 and anything above are false.
/// </summary>
public static bool IsButton(ushort a) {
return (a >= 42 && a <= 54)
;
}

/// <summary>
/// Members 1..3 and 65535 are also outside both test ranges, so casting them to this enum works but
/// neither test accepts them.
/// </summary>
public enum PunctuationCharKind : ushort {
Code1 = 1,
Code2 = 2,
Code3 = 3,
Code32 = 32,
Code33 = 33,
Code34 = 34,
Code35 = 35,
Code36 = 36,
Code37 = 37,
Code38 = 38,
Code39 = 39,
Code40 = 40,
Code41 = 41,
Code42 = 42,
Code43 = 43,
Code44 = 44,
Code45 = 45,
Code46 = 46,
Code47 = 47,
Code48 = 48,
Code49 = 49,
Code50 = 50,
Code51 = 51,
Code52 = 52,
Code53 = 53,
Code54 = 54,
Code55 = 55,
Code57 = 57,
Code65535 = 65535,
}
}
}
