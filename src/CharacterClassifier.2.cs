/*
 * Classifies ushort codes, either alone or as a pair in which the first value picks a nested
 * classifier and the second is tested against that classifier's accepted values. IsBasicPair and
 * IsSecondaryPair each switch on the first code to reach one of four nested static classes, and
 * IsAnyPair combines the two with a logical OR. Each nested classifier pairs a ushort-backed enum
 * of named values with predicates that compare the raw ushort against enum members cast back to
 * ushort. No state is kept and every method is static with no side effects, so calls can be made
 * in any order.
 */
using UnityEngine;

/// <summary>
/// Holds the dispatch codes and the top-level pair and single-code checks; the nested classes below
/// hold the per-code value tables.
/// </summary>
class CharacterClassifier
{
    /// <summary>
    /// These five constants are the only first-code values the dispatch switches recognise; any
    /// other first code falls to a default branch and yields false.
    /// </summary>
    public const ushort CodeOne = 1;
    public const ushort CodeTwo = 2;
    public const ushort CodeFive = 5;
    public const ushort CodeNine = 9;
    public const ushort CodeTwelve = 12;

    /// <summary>
    /// Returns whether b is in the primary value set for dispatch code a. Codes 1, 2, 5 and 12 each
    /// route to one nested predicate; there is no case for 9, so a pair led by 9 can pass only
    /// through IsSecondaryPair. For example, (1, 50) reaches IsHexDigit(50), where 50 is between 48
    /// and 56, so the result is true.
    /// </summary>
    public static bool IsBasicPair(ushort a, ushort b)
    {
        switch (a)
        {
            case CodeOne: return BasicClassifier.IsHexDigit(b);
            case CodeTwo: return HighClassifier.IsHighLetter(b);
            case CodeFive: return PunctuationClassifier.IsPunctuation(b);
            case CodeTwelve: return UnicodeClassifier.IsUnassigned(b);
            // Unknown first codes, including 0 and 9, are rejected here rather than thrown, so
            // callers can pass any ushort.
            default: return false;
        }
    }

    /// <summary>
    /// Accepts a pair if either table accepts it. For code 2 the two High sets are disjoint and
    /// together cover exactly 176 through 208, so (2, b) passes just when b is in that range; for
    /// code 5 the punctuation and operator sets together cover exactly 33 through 54.
    /// </summary>
    public static bool IsAnyPair(ushort a, ushort b)
    {
        // The OR short-circuits, so the secondary table is consulted only when the primary one
        // rejects the pair; both calls are pure, so the order does not change the result.
        return IsBasicPair(a, b) || IsSecondaryPair(a, b);
    }


    /// <summary>
    /// Returns whether b is in the secondary value set for dispatch code a. For code 1, a value
    /// such as 61 fails IsHexDigit (above 56 and below 64) but passes here through
    /// IsOperatorSymbol, so IsAnyPair(1, 61) is true.
    /// </summary>
    public static bool IsSecondaryPair(ushort a, ushort b)
    {
        switch (a)
        {
            case CodeOne: return BasicClassifier.IsOperatorSymbol(b);
            case CodeTwo: return HighClassifier.IsHighSymbol(b);
            case CodeFive: return PunctuationClassifier.IsOperator(b);
            // Code 9 accepts every second value without consulting any table, so
            // IsSecondaryPair(9, b) and therefore IsAnyPair(9, b) are true for all b, including 0
            // and 65535.
            case CodeNine: return true;
            case CodeTwelve: return UnicodeClassifier.IsUnicodeCategory(b);
            default: return false;
        }
    }

    /// <summary>
    /// True exactly for 1, 2, 5, 9 and 12, the union of the two single-code sets below; 0 and every
    /// other value give false.
    /// </summary>
    public static bool IsSingleCode(ushort a)
    {
        return IsBasicSingle(a)
               || IsExtendedSingle(a);
    }

    /// <summary>
    /// Accepts 1, 2 and 5 only; 9 and 12 are accepted solely by IsExtendedSingle.
    /// </summary>
    public static bool IsBasicSingle(ushort a)
    {
        switch (a)
        {
            case CodeOne:
            case CodeTwo:
            case CodeFive: return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts 9, 12, 2 and 5; codes 2 and 5 are in both sets, so IsSingleCode returns true for
    /// them through IsBasicSingle before reaching this method.
    /// </summary>
    public static bool IsExtendedSingle(ushort a)
    {
        switch (a)
        {
            case CodeNine:
            case CodeTwelve:
            case CodeTwo:
            case CodeFive: return true;
        }
        return false;
    }


    /// <summary>
    /// True only for the single pair (1, 57); any other first code returns false before b is
    /// examined. 57 is in neither IsHexDigit's ranges nor IsOperatorSymbol's set, so IsAnyPair(1,
    /// 57) is false and this check is the only one here that accepts that pair.
    /// </summary>
    public static bool IsEndMarkerPair(ushort a, ushort b)
    {
        if (a != CodeOne) return false;
        // The enum member is cast to ushort so the comparison is a plain integer test against b.
        return b == (ushort) BasicClassifier.CharClass.Value57;
    }

    /// <summary>
    /// Holds the value tables used when the first code is 1; its predicates compare raw ushort
    /// values against members of CharClass.
    /// </summary>
    public static class BasicClassifier
    {
        /// <summary>
        /// Backed by ushort so every member converts to the same type as the method arguments
        /// without loss. Not every number in a range is named; for example 63 and 65 through 70 sit
        /// next to gaps, so a missing member only means no method can refer to it by name.
        /// </summary>
        public enum CharClass : ushort
        {
            Value0 = 0,
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5,
            Value6 = 6,
            Value7 = 7,
            Value8 = 8,
            Value9 = 9,
            Value48 = 48,
            Value49 = 49,
            Value50 = 50,
            Value51 = 51,
            Value52 = 52,
            Value53 = 53,
            Value54 = 54,
            Value55 = 55,
            Value56 = 56,
            Value57 = 57,
            Value58 = 58,
            Value59 = 59,
            Value60 = 60,
            Value61 = 61,
            Value62 = 62,
            Value64 = 64,
            Value65 = 65,
            Value66 = 66,
            Value67 = 67,
            Value68 = 68,
            Value69 = 69,
            Value70 = 70,
            Value128 = 128,
            Value129 = 129,
            Value130 = 130,
            Value131 = 131,
            Value132 = 132,
            Value133 = 133,
            Value134 = 134,
            Value135 = 135,
            Value136 = 136,
            Value137 = 137,
            Value138 = 138,
            Value139 = 139,
            Value140 = 140,
            Value141 = 141,
            Value142 = 142,
            Value143 = 143,
            Value144 = 144,
            Value145 = 145,
            Value146 = 146,
            Value147 = 147,
            Value160 = 160,
            Value161 = 161,
            Value162 = 162,
            Value163 = 163,
            Value164 = 164,
            Value166 = 166,
            Value166Alias = 166,
            Value167 = 167,
            Value168 = 168,
            Value176 = 176,
            Value177 = 177,
            Value178 = 178,
            Value179 = 179,
            Value180 = 180,
            Value181 = 181,
            Value182 = 182,
            Value183 = 183,
        }

        /// <summary>
        /// True only for 4, 5 and 8. No dispatch method shown here calls it; it is a standalone
        /// check.
        /// </summary>
        public static bool IsSpecialCode(ushort a)
        {
            // Casting an unnamed ushort to the enum is legal in C# and simply matches no case, so
            // values without a member fall through to false instead of failing.
            switch ((CharClass) a)
            {
                case CharClass.Value4:
                case CharClass.Value5:
                case CharClass.Value8:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts two closed ranges, 48 through 56 and 64 through 70; every other value, including
        /// 57 through 63, is rejected. For example 60 passes the first guard, fails the second
        /// because it is above 56, and fails the last test because it is below 64.
        /// </summary>
        public static bool IsHexDigit(ushort a)
        {
            // Everything below 48 is rejected first, so the next comparison needs only an upper
            // bound to define the first range.
            if (a < (ushort) CharClass.Value48) return false;
            if (a <= (ushort) CharClass.Value56) return true;
            // Reached only for values above 56; both bounds are needed here because the value can
            // be anywhere from 57 up to 65535.
            return a >= (ushort) CharClass.Value64 && a <= (ushort) CharClass.Value70;
        }

        /// <summary>
        /// Accepts six values: 61, 62 and 144 through 147.
        /// </summary>
        public static bool IsOperatorSymbol(ushort a)
        {
            // 61 is the smallest accepted value, so this guard returns early for smaller inputs
            // without changing the result the switch would give.
            if (a < 61) return false;
            switch (a)
            {
                case (ushort) CharClass.Value61:
                case (ushort) CharClass.Value62:
                case (ushort) CharClass.Value144:
                case (ushort) CharClass.Value145:
                case (ushort) CharClass.Value146:
                case (ushort) CharClass.Value147:
                    return true;
                default: return false;
            }
        }
    }

    /// <summary>
    /// Holds the value tables used when the first code is 2. Its two predicates split 176 through
    /// 208 into disjoint letter and symbol sets with nothing outside that range.
    /// </summary>
    public static class HighClassifier
    {
        /// <summary>
        /// Names every value from 176 to 208 with no gaps, so each case label below refers to a
        /// declared member.
        /// </summary>
        public enum HighCharClass : ushort
        {
            Value176 = 176,
            Value177 = 177,
            Value178 = 178,
            Value179 = 179,
            Value180 = 180,
            Value181 = 181,
            Value182 = 182,
            Value183 = 183,
            Value184 = 184,
            Value185 = 185,
            Value186 = 186,
            Value187 = 187,
            Value188 = 188,
            Value189 = 189,
            Value190 = 190,
            Value191 = 191,
            Value192 = 192,
            Value193 = 193,
            Value194 = 194,
            Value195 = 195,
            Value196 = 196,
            Value197 = 197,
            Value198 = 198,
            Value199 = 199,
            Value200 = 200,
            Value201 = 201,
            Value202 = 202,
            Value203 = 203,
            Value204 = 204,
            Value205 = 205,
            Value206 = 206,
            Value207 = 207,
            Value208 = 208,
        }

        /// <summary>
        /// Accepts 24 values between 176 and 208: 176 to 178, 181, 182, 184 to 187, 191 and 195 to
        /// 208. The values it leaves out of that range are exactly those IsHighSymbol accepts, so a
        /// change to one set must be mirrored in the other to keep them complementary.
        /// </summary>
        public static bool IsHighLetter(ushort a)
        {
            // Returns early for anything below the first member; values above 208 are still
            // rejected, by the default branch.
            if (a < (ushort) HighCharClass.Value176) return false;
            switch (a)
            {
                case (ushort) HighCharClass.Value176:
                case (ushort) HighCharClass.Value177:
                case (ushort) HighCharClass.Value178:
                case (ushort) HighCharClass.Value181:
                case (ushort) HighCharClass.Value182:
                case (ushort) HighCharClass.Value184:
                case (ushort) HighCharClass.Value185:
                case (ushort) HighCharClass.Value186:
                case (ushort) HighCharClass.Value187:
                case (ushort) HighCharClass.Value191:
                case (ushort) HighCharClass.Value195:
                case (ushort) HighCharClass.Value196:
                case (ushort) HighCharClass.Value197:
                case (ushort) HighCharClass.Value198:
                case (ushort) HighCharClass.Value199:
                case (ushort) HighCharClass.Value200:
                case (ushort) HighCharClass.Value201:
                case (ushort) HighCharClass.Value202:
                case (ushort) HighCharClass.Value203:
                case (ushort) HighCharClass.Value204:
                case (ushort) HighCharClass.Value205:
                case (ushort) HighCharClass.Value206:
                case (ushort) HighCharClass.Value207:
                case (ushort) HighCharClass.Value208:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts the nine values 179, 180, 183, 188 to 190 and 192 to 194, the complement of
        /// IsHighLetter within 176 through 208. For example 189 passes the guard and matches a
        /// case, so it is true here and false in IsHighLetter.
        /// </summary>
        public static bool IsHighSymbol(ushort a)
        {
            // 179 is the smallest accepted value; the guard skips the switch for smaller inputs
            // and does not change the result.
            if (a < 179) return false;
            switch (a)
            {
                case (ushort) HighCharClass.Value179:
                case (ushort) HighCharClass.Value180:
                case (ushort) HighCharClass.Value183:
                case (ushort) HighCharClass.Value188:
                case (ushort) HighCharClass.Value189:
                case (ushort) HighCharClass.Value190:
                case (ushort) HighCharClass.Value192:
                case (ushort) HighCharClass.Value193:
                case (ushort) HighCharClass.Value194:
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Holds the value tables used when the first code is 12; IsSecondaryPair routes to
    /// IsUnicodeCategory and IsBasicPair to IsUnassigned.
    /// </summary>
    public static class UnicodeClassifier
    {
        /// <summary>
        /// The members are not sorted (323 appears among the 400s), which has no effect because
        /// each member is matched by value. Several members, such as 1 to 3, 128, 134, 186, 189,
        /// 191, 224, the 352 to 362 block, 512 and 65535, are not used by IsUnicodeCategory.
        /// </summary>
        public enum UnicodeCharClass : ushort
        {
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value32 = 32,
            Value33 = 33,
            Value34 = 34,
            Value48 = 48,
            Value49 = 49,
            Value50 = 50,
            Value51 = 51,
            Value52 = 52,
            Value53 = 53,
            Value54 = 54,
            Value64 = 64,
            Value65 = 65,
            Value66 = 66,
            Value67 = 67,
            Value68 = 68,
            Value69 = 69,
            Value70 = 70,
            Value71 = 71,
            Value72 = 72,
            Value96 = 96,
            Value97 = 97,
            Value98 = 98,
            Value99 = 99,
            Value100 = 100,
            Value101 = 101,
            Value102 = 102,
            Value128 = 128,
            Value129 = 129,
            Value130 = 130,
            Value131 = 131,
            Value132 = 132,
            Value133 = 133,
            Value134 = 134,
            Value135 = 135,
            Value136 = 136,
            Value137 = 137,
            Value138 = 138,
            Value139 = 139,
            Value140 = 140,
            Value141 = 141,
            Value142 = 142,
            Value143 = 143,
            Value144 = 144,
            Value145 = 145,
            Value146 = 146,
            Value147 = 147,
            Value148 = 148,
            Value149 = 149,
            Value150 = 150,
            Value151 = 151,
            Value152 = 152,
            Value153 = 153,
            Value154 = 154,
            Value155 = 155,
            Value156 = 156,
            Value157 = 157,
            Value158 = 158,
            Value160 = 160,
            Value161 = 161,
            Value162 = 162,
            Value163 = 163,
            Value164 = 164,
            Value176 = 176,
            Value177 = 177,
            Value178 = 178,
            Value179 = 179,
            Value180 = 180,
            Value181 = 181,
            Value182 = 182,
            Value183 = 183,
            Value184 = 184,
            Value185 = 185,
            Value186 = 186,
            Value187 = 187,
            Value188 = 188,
            Value189 = 189,
            Value190 = 190,
            Value191 = 191,
            Value192 = 192,
            Value193 = 193,
            Value194 = 194,
            Value195 = 195,
            Value196 = 196,
            Value197 = 197,
            Value198 = 198,
            Value199 = 199,
            Value200 = 200,
            Value201 = 201,
            Value202 = 202,
            Value203 = 203,
            Value204 = 204,
            Value205 = 205,
            Value206 = 206,
            Value224 = 224,
            Value225 = 225,
            Value226 = 226,
            Value227 = 227,
            Value228 = 228,
            Value229 = 229,
            Value230 = 230,
            Value231 = 231,
            Value232 = 232,
            Value233 = 233,
            Value234 = 234,
            Value240 = 240,
            Value241 = 241,
            Value242 = 242,
            Value243 = 243,
            Value244 = 244,
            Value245 = 245,
            Value256 = 256,
            Value257 = 257,
            Value258 = 258,
            Value259 = 259,
            Value260 = 260,
            Value261 = 261,
            Value262 = 262,
            Value263 = 263,
            Value264 = 264,
            Value336 = 336,
            Value337 = 337,
            Value338 = 338,
            Value339 = 339,
            Value340 = 340,
            Value341 = 341,
            Value352 = 352,
            Value353 = 353,
            Value354 = 354,
            Value355 = 355,
            Value356 = 356,
            Value357 = 357,
            Value358 = 358,
            Value359 = 359,
            Value360 = 360,
            Value361 = 361,
            Value362 = 362,
            Value368 = 368,
            Value369 = 369,
            Value370 = 370,
            Value371 = 371,
            Value372 = 372,
            Value384 = 384,
            Value385 = 385,
            Value386 = 386,
            Value387 = 387,
            Value388 = 388,
            Value389 = 389,
            Value390 = 390,
            Value391 = 391,
            Value392 = 392,
            Value393 = 393,
            Value394 = 394,
            Value395 = 395,
            Value396 = 396,
            Value397 = 397,
            Value398 = 398,
            Value399 = 399,
            Value400 = 400,
            Value401 = 401,
            Value402 = 402,
            Value403 = 403,
            Value404 = 404,
            Value405 = 405,
            Value406 = 406,
            Value407 = 407,
            Value408 = 408,
            Value409 = 409,
            Value410 = 410,
            Value411 = 411,
            Value412 = 412,
            Value413 = 413,
            Value414 = 414,
            Value415 = 415,
            Value416 = 416,
            Value417 = 417,
            Value418 = 418,
            Value323 = 323,
            Value420 = 420,
            Value421 = 421,
            Value512 = 512,
            Value513 = 513,
            Value514 = 514,
            Value515 = 515,
            Value516 = 516,
            Value517 = 517,
            Value518 = 518,
            Value519 = 519,
            Value520 = 520,
            Value521 = 521,
            Value538 = 538,
            Value539 = 539,
            Value540 = 540,
            Value541 = 541,
            Value542 = 542,
            Value543 = 543,
            Value544 = 544,
            Value545 = 545,
            Value546 = 546,
            Value547 = 547,
            Value548 = 548,
            Value549 = 549,
            Value550 = 550,
            Value551 = 551,
            Value552 = 552,
            Value553 = 553,
            Value554 = 554,
            Value555 = 555,
            Value556 = 556,
            Value557 = 557,
            Value558 = 558,
            Value559 = 559,
            Value560 = 560,
            Value561 = 561,
            Value562 = 562,
            Value563 = 563,
            Value564 = 564,
            Value565 = 565,
            Value566 = 566,
            Value567 = 567,
            Value568 = 568,
            Value569 = 569,
            Value570 = 570,
            Value571 = 571,
            Value572 = 572,
            Value65535 = 65535,
        }

        public static bool IsUnassigned(ushort a)
        {
            return false;
        }

        /// <summary>
        /// Returns true for values listed in the switch, a set with many gaps. For example 128 is
        /// rejected while 129 through 133 are accepted, 134 is rejected and 135 through 158 are
        /// accepted; 65535 and any value without a case give false.
        /// </summary>
        public static bool IsUnicodeCategory(ushort a)
        {
            switch (a)
            {
                case (ushort) UnicodeCharClass.Value32:
                case (ushort) UnicodeCharClass.Value33:
                case (ushort) UnicodeCharClass.Value34:
                case (ushort) UnicodeCharClass.Value48:
                case (ushort) UnicodeCharClass.Value49:
                case (ushort) UnicodeCharClass.Value50:
                case (ushort) UnicodeCharClass.Value51:
                case (ushort) UnicodeCharClass.Value52:
                case (ushort) UnicodeCharClass.Value53:
                case (ushort) UnicodeCharClass.Value64:
                case (ushort) UnicodeCharClass.Value65:
                case (ushort) UnicodeCharClass.Value66:
                case (ushort) UnicodeCharClass.Value67:
                case (ushort) UnicodeCharClass.Value68:
                case (ushort) UnicodeCharClass.Value69:
                case (ushort) UnicodeCharClass.Value70:
                case (ushort) UnicodeCharClass.Value71:
                case (ushort) UnicodeCharClass.Value72:
                case (ushort) UnicodeCharClass.Value96:
                case (ushort) UnicodeCharClass.Value97:
                case (ushort) UnicodeCharClass.Value98:
                case (ushort) UnicodeCharClass.Value99:
                case (ushort) UnicodeCharClass.Value100:
                case (ushort) UnicodeCharClass.Value101:
                case (ushort) UnicodeCharClass.Value102:
                case (ushort) UnicodeCharClass.Value129:
                case (ushort) UnicodeCharClass.Value130:
                case (ushort) UnicodeCharClass.Value131:
                case (ushort) UnicodeCharClass.Value132:
                case (ushort) UnicodeCharClass.Value133:
                case (ushort) UnicodeCharClass.Value135:
                case (ushort) UnicodeCharClass.Value136:
                case (ushort) UnicodeCharClass.Value137:
                case (ushort) UnicodeCharClass.Value138:
                case (ushort) UnicodeCharClass.Value139:
                case (ushort) UnicodeCharClass.Value140:
                case (ushort) UnicodeCharClass.Value141:
                case (ushort) UnicodeCharClass.Value142:
                case (ushort) UnicodeCharClass.Value143:
                case (ushort) UnicodeCharClass.Value144:
                case (ushort) UnicodeCharClass.Value145:
                case (ushort) UnicodeCharClass.Value146:
                case (ushort) UnicodeCharClass.Value147:
                case (ushort) UnicodeCharClass.Value148:
                case (ushort) UnicodeCharClass.Value149:
                case (ushort) UnicodeCharClass.Value150:
                case (ushort) UnicodeCharClass.Value151:
                case (ushort) UnicodeCharClass.Value152:
                case (ushort) UnicodeCharClass.Value153:
                case (ushort) UnicodeCharClass.Value154:
                case (ushort) UnicodeCharClass.Value155:
                case (ushort) UnicodeCharClass.Value156:
                case (ushort) UnicodeCharClass.Value157:
                case (ushort) UnicodeCharClass.Value158:
                case (ushort) UnicodeCharClass.Value160:
                case (ushort) UnicodeCharClass.Value161:
                case (ushort) UnicodeCharClass.Value162:
                case (ushort) UnicodeCharClass.Value163:
                case (ushort) UnicodeCharClass.Value164:
                case (ushort) UnicodeCharClass.Value176:
                case (ushort) UnicodeCharClass.Value177:
                case (ushort) UnicodeCharClass.Value178:
                case (ushort) UnicodeCharClass.Value179:
                case (ushort) UnicodeCharClass.Value180:
                case (ushort) UnicodeCharClass.Value181:
                case (ushort) UnicodeCharClass.Value182:
                case (ushort) UnicodeCharClass.Value183:
                case (ushort) UnicodeCharClass.Value184:
                case (ushort) UnicodeCharClass.Value185:
                case (ushort) UnicodeCharClass.Value187:
                case (ushort) UnicodeCharClass.Value188:
                case (ushort) UnicodeCharClass.Value190:
                case (ushort) UnicodeCharClass.Value192:
                case (ushort) UnicodeCharClass.Value193:
                case (ushort) UnicodeCharClass.Value194:
                case (ushort) UnicodeCharClass.Value195:
                case (ushort) UnicodeCharClass.Value196:
                case (ushort) UnicodeCharClass.Value197:
                case (ushort) UnicodeCharClass.Value198:
                case (ushort) UnicodeCharClass.Value199:
                case (ushort) UnicodeCharClass.Value200:
                case (ushort) UnicodeCharClass.Value201:
                case (ushort) UnicodeCharClass.Value202:
                case (ushort) UnicodeCharClass.Value203:
                case (ushort) UnicodeCharClass.Value204:
                case (ushort) UnicodeCharClass.Value205:
                case (ushort) UnicodeCharClass.Value206:
                case (ushort) UnicodeCharClass.Value226:
                case (ushort) UnicodeCharClass.Value229:
                case (ushort) UnicodeCharClass.Value230:
                case (ushort) UnicodeCharClass.Value231:
                case (ushort) UnicodeCharClass.Value232:
                case (ushort) UnicodeCharClass.Value233:
                case (ushort) UnicodeCharClass.Value234:
                case (ushort) UnicodeCharClass.Value240:
                case (ushort) UnicodeCharClass.Value242:
                case (ushort) UnicodeCharClass.Value243:
                case (ushort) UnicodeCharClass.Value244:
                case (ushort) UnicodeCharClass.Value245:
                case (ushort) UnicodeCharClass.Value256:
                case (ushort) UnicodeCharClass.Value258:
                case (ushort) UnicodeCharClass.Value260:
                case (ushort) UnicodeCharClass.Value262:
                case (ushort) UnicodeCharClass.Value263:
                case (ushort) UnicodeCharClass.Value264:
                case (ushort) UnicodeCharClass.Value323:
                case (ushort) UnicodeCharClass.Value336:
                case (ushort) UnicodeCharClass.Value337:
                case (ushort) UnicodeCharClass.Value338:
                case (ushort) UnicodeCharClass.Value339:
                case (ushort) UnicodeCharClass.Value340:
                case (ushort) UnicodeCharClass.Value341:
                case (ushort) UnicodeCharClass.Value369:
                case (ushort) UnicodeCharClass.Value370:
                case (ushort) UnicodeCharClass.Value371:
                case (ushort) UnicodeCharClass.Value372:
                case (ushort) UnicodeCharClass.Value385:
                case (ushort) UnicodeCharClass.Value386:
                case (ushort) UnicodeCharClass.Value387:
                case (ushort) UnicodeCharClass.Value388:
                case (ushort) UnicodeCharClass.Value389:
                case (ushort) UnicodeCharClass.Value390:
                case (ushort) UnicodeCharClass.Value391:
                case (ushort) UnicodeCharClass.Value392:
                case (ushort) UnicodeCharClass.Value393:
                case (ushort) UnicodeCharClass.Value394:
                case (ushort) UnicodeCharClass.Value395:
                case (ushort) UnicodeCharClass.Value396:
                case (ushort) UnicodeCharClass.Value397:
                case (ushort) UnicodeCharClass.Value398:
                case (ushort) UnicodeCharClass.Value399:
                case (ushort) UnicodeCharClass.Value400:
                case (ushort) UnicodeCharClass.Value401:
                case (ushort) UnicodeCharClass.Value402:
                case (ushort) UnicodeCharClass.Value403:
                case (ushort) UnicodeCharClass.Value404:
                case (ushort) UnicodeCharClass.Value405:
                case (ushort) UnicodeCharClass.Value406:
                case (ushort) UnicodeCharClass.Value407:
                case (ushort) UnicodeCharClass.Value408:
                case (ushort) UnicodeCharClass.Value409:
                case (ushort) UnicodeCharClass.Value410:
                case (ushort) UnicodeCharClass.Value411:
                case (ushort) UnicodeCharClass.Value412:
                case (ushort) UnicodeCharClass.Value413:
                case (ushort) UnicodeCharClass.Value414:
                case (ushort) UnicodeCharClass.Value415:
                case (ushort) UnicodeCharClass.Value416:
                case (ushort) UnicodeCharClass.Value417:
                case (ushort) UnicodeCharClass.Value418:
                case (ushort) UnicodeCharClass.Value420:
                case (ushort) UnicodeCharClass.Value421:
                case (ushort) UnicodeCharClass.Value513:
                case (ushort) UnicodeCharClass.Value514:
                case (ushort) UnicodeCharClass.Value515:
                case (ushort) UnicodeCharClass.Value516:
                case (ushort) UnicodeCharClass.Value517:
                case (ushort) UnicodeCharClass.Value518:
                case (ushort) UnicodeCharClass.Value519:
                case (ushort) UnicodeCharClass.Value520:
                case (ushort) UnicodeCharClass.Value521:
                case (ushort) UnicodeCharClass.Value538:
                case (ushort) UnicodeCharClass.Value539:
                case (ushort) UnicodeCharClass.Value540:
                case (ushort) UnicodeCharClass.Value541:
                case (ushort) UnicodeCharClass.Value542:
                case (ushort) UnicodeCharClass.Value543:
                case (ushort) UnicodeCharClass.Value544:
                case (ushort) UnicodeCharClass.Value545:
                case (ushort) UnicodeCharClass.Value546:
                case (ushort) UnicodeCharClass.Value547:
                case (ushort) UnicodeCharClass.Value548:
                case (ushort) UnicodeCharClass.Value549:
                case (ushort) UnicodeCharClass.Value550:
                case (ushort) UnicodeCharClass.Value551:
                case (ushort) UnicodeCharClass.Value552:
                case (ushort) UnicodeCharClass.Value553:
                case (ushort) UnicodeCharClass.Value554:
                case (ushort) UnicodeCharClass.Value555:
                case (ushort) UnicodeCharClass.Value556:
                case (ushort) UnicodeCharClass.Value557:
                case (ushort) UnicodeCharClass.Value558:
                case (ushort) UnicodeCharClass.Value559:
                case (ushort) UnicodeCharClass.Value560:
                case (ushort) UnicodeCharClass.Value561:
                case (ushort) UnicodeCharClass.Value562:
                case (ushort) UnicodeCharClass.Value563:
                case (ushort) UnicodeCharClass.Value564:
                case (ushort) UnicodeCharClass.Value565:
                case (ushort) UnicodeCharClass.Value566:
                case (ushort) UnicodeCharClass.Value567:
                case (ushort) UnicodeCharClass.Value568:
                case (ushort) UnicodeCharClass.Value569:
                case (ushort) UnicodeCharClass.Value570:
                case (ushort) UnicodeCharClass.Value571:
                case (ushort) UnicodeCharClass.Value572:
                    return true;
                default: return false;
            }
        }
    }
    /// <summary>
    /// Holds the value tables used when the first code is 5. Its two predicates accept the
    /// consecutive ranges 33 to 41 and 42 to 54, which neither overlap nor leave a gap.
    /// </summary>
    public static class PunctuationClassifier
    {
        /// <summary>
        /// Members 1 to 3, 32, 55, 57 and 65535 are declared but not tested by either predicate
        /// below, so those values are rejected by both.
        /// </summary>
        public enum PunctuationCharClass : ushort
        {
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value32 = 32,
            Value33 = 33,
            Value34 = 34,
            Value35 = 35,
            Value36 = 36,
            Value37 = 37,
            Value38 = 38,
            Value39 = 39,
            Value40 = 40,
            Value41 = 41,
            Value42 = 42,
            Value43 = 43,
            Value44 = 44,
            Value45 = 45,
            Value46 = 46,
            Value47 = 47,
            Value48 = 48,
            Value49 = 49,
            Value50 = 50,
            Value51 = 51,
            Value52 = 52,
            Value53 = 53,
            Value54 = 54,
            Value55 = 55,
            Value57 = 57,
            Value65535 = 65535,
        }
        /// <summary>
        /// Accepts 33 through 41. For example 40 matches a case and gives true, while 42 falls to
        /// the default branch here and is accepted by IsOperator instead.
        /// </summary>
        public static bool IsPunctuation(ushort a)
        {
            switch (a)
            {
                case (ushort) PunctuationCharClass.Value33:
                case (ushort) PunctuationCharClass.Value34:
                case (ushort) PunctuationCharClass.Value35:
                case (ushort) PunctuationCharClass.Value36:
                case (ushort) PunctuationCharClass.Value37:
                case (ushort) PunctuationCharClass.Value38:
                case (ushort) PunctuationCharClass.Value39:
                case (ushort) PunctuationCharClass.Value40:
                case (ushort) PunctuationCharClass.Value41:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Accepts 42 through 54. 55 is named in the enum but has no case, so it is rejected, as
        /// are 32 and everything above 54.
        /// </summary>
        public static bool IsOperator(ushort a)
        {
            switch (a)
            {
                case (ushort) PunctuationCharClass.Value42:
                case (ushort) PunctuationCharClass.Value43:
                case (ushort) PunctuationCharClass.Value44:
                case (ushort) PunctuationCharClass.Value45:
                case (ushort) PunctuationCharClass.Value46:
                case (ushort) PunctuationCharClass.Value47:
                case (ushort) PunctuationCharClass.Value48:
                case (ushort) PunctuationCharClass.Value49:
                case (ushort) PunctuationCharClass.Value50:
                case (ushort) PunctuationCharClass.Value51:
                case (ushort) PunctuationCharClass.Value52:
                case (ushort) PunctuationCharClass.Value53:
                case (ushort) PunctuationCharClass.Value54:
                    return true;
            }

            return false;
        }
    }
}
