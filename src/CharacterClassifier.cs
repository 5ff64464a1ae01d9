/// <summary>
/// Answers whether a 16-bit code belongs to a numbered group, with each group split into a primary
/// and a secondary test that read fixed ranges of code values. MatchesPrimary and MatchesSecondary
/// pick the test for a group code with a switch, and MatchesAny accepts a code if either test does.
/// The nested static classes hold those range tests, next to enums that list named code values.
/// IsInPrimaryGroup, IsInSecondaryGroup and IsInAnyGroup look only at the group code. Nothing keeps
/// state, so the methods can be called in any order.
/// </summary>
internal class CharacterClassifier {
    /// <summary>
    /// These constants hold the same values as the case labels in the switches below, but the
    /// switches use the literal numbers. Changing a constant alone does not change how any code is
    /// matched.
    /// </summary>
    public const ushort ClassOneCode = 1;
    public const ushort ClassTwoCode = 2;
    public const ushort ClassFiveCode = 5;
    public const ushort ClassNineCode = 9;
    public const ushort ClassTwelveCode = 12;
    /// <summary>
    /// Picks the primary test for the group. Any group code not listed, including 9, returns false.
    /// </summary>
    public static bool MatchesPrimary(ushort groupCode, ushort code) {
        switch (groupCode) {
        case 1:
            return CharacterClassifier.DigitAndLetterClass.IsDigitOrUpperRange(code);
        case 2:
            return CharacterClassifier.ExtendedLetterClass.IsLetterRangeA(code);
        case 5:
            return CharacterClassifier.SymbolRangeClass.IsBracketSymbol(code);
        // For group 12 the primary test returns false for every code, so only MatchesSecondary can
        // accept a group 12 code.
        case 12:
            return CharacterClassifier.PunctuationClass.IsNeverPunctuation(code);
        default:
            return false;
        }
    }

    /// <summary>
    /// Short-circuits, so the secondary test runs only when the primary one fails. For group 5,
    /// code 40 passes the primary test (33–41) and code 50 passes the secondary test (42–54), so
    /// group 5 accepts every code from 33 to 54.
    /// </summary>
    public static bool MatchesAny(ushort groupCode, ushort code) {
        return MatchesPrimary(groupCode, code) || MatchesSecondary(groupCode, code);
    }

    /// <summary>
    /// Picks the secondary test for the group. In group 1 the secondary values (61, 62, 144–147)
    /// share no value with the primary ones (48–56, 64–70).
    /// </summary>
    public static bool MatchesSecondary(ushort groupCode, ushort code) {
        switch (groupCode) {
        case 1:
            return CharacterClassifier.DigitAndLetterClass.IsExtendedLetterRange(code);
        case 2:
            return CharacterClassifier.ExtendedLetterClass.IsLetterRangeB(code);
        case 5:
            return CharacterClassifier.SymbolRangeClass.IsOperatorSymbol(code);
        // Group 9 accepts every code here without a range test. MatchesAny(9, x) is therefore true
        // for every x, even though MatchesPrimary(9, x) is false.
        case 9:
            return true;
        case 12:
            return CharacterClassifier.PunctuationClass.IsPunctuationMatch(code);
        default:
            return false;
        }
    }

    /// <summary>
    /// Looks only at the group code, never at a character code. It is true for 1, 2, 5, 9 and 12
    /// and false for everything else.
    /// </summary>
    public static bool IsInAnyGroup(ushort groupCode) {
        return IsInPrimaryGroup(groupCode) || IsInSecondaryGroup(groupCode);
    }

    /// <summary>
    /// This set (1, 2, 5) is tested separately from the switch in MatchesPrimary. A group code can
    /// therefore have a case in that switch without being in this set.
    /// </summary>
    public static bool IsInPrimaryGroup(ushort groupCode) {
        return groupCode == 1 || groupCode == 2 || groupCode == 5;
    }

    /// <summary>
    /// Returns true for 2, 5, 9 and 12, but not for 1, whether or not MatchesSecondary has a case
    /// for that group.
    /// </summary>
    public static bool IsInSecondaryGroup(ushort groupCode) {
        return groupCode == 2 || groupCode == 5 || groupCode == 9 || groupCode == 12;
    }

    /// <summary>
    /// True only for the single pair of group 1 with code 57. Code 57 falls outside both group 1
    /// ranges (48–56 in the primary test, 61–62 and 144–147 in the secondary), so MatchesAny(1, 57)
    /// is false while this method returns true.
    /// </summary>
    public static bool IsSpecialPair(ushort groupCode, ushort code) {
        if (groupCode != 1) {
            return false;
        }
        return code == 57;
    }

    /// <summary>
    /// Range tests for group 1, plus the named values of its enum. The tests compare raw numbers
    /// and do not consult the enum.
    /// </summary>
    public static class DigitAndLetterClass {
        /// <summary>
        /// Members mark individual named values only. Some, such as 128–143 or 160–168, appear in
        /// no range test, so being a member does not mean a code matches.
        /// </summary>
        public enum DigitAndLetterCode : ushort {
            Code0 = 0,
            Code1 = 1,
            Code2 = 2,
            Reserved = 3,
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
            /// <summary>
            /// Has the same value as Code166, so the two names compare equal, and converting 166
            /// back to a name may give either one.
            /// </summary>
            Code166Duplicate = 166,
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

        /// <summary>
        /// True only for 4, 5 and 8, all of which are enum members. Group matching never calls this
        /// method.
        /// </summary>
        public static bool IsSparseMember(ushort code) {
            return code == 4 || code == 5 || code == 8;
        }
        /// <summary>
        /// Both bounds are inclusive. 48 and 56 pass, 57 fails, and 63 fails because it sits
        /// between the two ranges.
        /// </summary>
        public static bool IsDigitOrUpperRange(ushort code) {
            return (code >= 48 && code <= 56)
                || (code >= 64 && code <= 70);
        }
        /// <summary>
        /// Checks two single values and one inclusive range. For example, 61 passes, 63 fails and
        /// 147 passes.
        /// </summary>
        public static bool IsExtendedLetterRange(ushort code) {
            return code == 61
                || code == 62
                || (code >= 144 && code <= 147);
        }
    }

    /// <summary>
    /// The two tests here split 176–208 between them with no overlap and no gap. MatchesAny(2, x)
    /// is therefore true for exactly 176–208, and only one of the two tests holds for any code in
    /// that range.
    /// </summary>
    public static class ExtendedLetterClass {
        public enum ExtendedLetterCode : ushort {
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

        /// <summary>
        /// For example, 181 passes here, while 183 fails here and passes IsLetterRangeB. Adding a
        /// value to one list without removing it from the other would make the two tests overlap.
        /// </summary>
        public static bool IsLetterRangeA(ushort code) {
            return (code >= 176 && code <= 178)
                || code == 181
                || code == 182
                || (code >= 184 && code <= 187)
                || code == 191
                || (code >= 195 && code <= 208);
        }
        /// <summary>
        /// This list covers the values missing from IsLetterRangeA within 176–208: 179, 180, 183,
        /// 188–190 and 192–194.
        /// </summary>
        public static bool IsLetterRangeB(ushort code) {
            return code == 179
                || code == 180
                || code == 183
                || (code >= 188 && code <= 190)
                || (code >= 192 && code <= 194);
        }
    }

    /// <summary>
    /// Holds the secondary test for group 12 and a primary test that never matches.
    /// </summary>
    public static class PunctuationClass {
        /// <summary>
        /// The members are not kept in numeric order; 323 sits between 418 and 420. Enum values do
        /// not depend on the order they are declared in. Several members, such as 1–3, 128 and 134,
        /// are rejected by IsPunctuationMatch.
        /// </summary>
        public enum PunctuationCode : ushort {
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
            /// <summary>
            /// 65535 is the largest value a ushort can hold.
            /// </summary>
            Reserved = 65535,
        }

        /// <summary>
        /// Returns false for every input and ignores the code. This is why MatchesPrimary(12, x) is
        /// always false.
        /// </summary>
        public static bool IsNeverPunctuation(ushort code) {
            return false;
        }
        /// <summary>
        /// All bounds are inclusive, and the checks are OR-ed, so the first true one ends the test.
        /// Worked values: 128 fails because the range begins at 129, 134 fails because it sits
        /// between 129–133 and 135–158, 187 passes as a single value, 189 fails, and 572 passes as
        /// the last bound.
        /// </summary>
        public static bool IsPunctuationMatch(ushort code) {
            return (code >= 32 && code <= 34)
                || (code >= 48 && code <= 53)
                || (code >= 64 && code <= 72)
                || (code >= 96 && code <= 102)
                || (code >= 129 && code <= 133)
                || (code >= 135 && code <= 158)
                || (code >= 160 && code <= 164)
                || (code >= 176 && code <= 185)
                || code == 187
                || code == 188
                || code == 190
                || (code >= 192 && code <= 206)
                || code == 226
                || (code >= 229 && code <= 234)
                || code == 240
                || (code >= 242 && code <= 245)
                || code == 256
                || code == 258
                || code == 260
                || (code >= 262 && code <= 264)
                || code == 323
                || (code >= 336 && code <= 341)
                || (code >= 369 && code <= 372)
                || (code >= 385 && code <= 418)
                || code == 420
                || code == 421
                || (code >= 513 && code <= 521)
                || (code >= 538 && code <= 572);
        }
    }

    /// <summary>
    /// Tests for group 5. The primary and secondary ranges meet at 41/42, so together they cover
    /// 33–54 with no overlap.
    /// </summary>
    public static class SymbolRangeClass {
        /// <summary>
        /// Several members, such as 1–3, 32, 55 and 57, fall outside both range tests. Only the
        /// numbers in the methods below decide a match.
        /// </summary>
        public enum SymbolRangeCode : ushort {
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
            Reserved = 65535,
        }

        /// <summary>
        /// Matches exactly 33 to 41 through the fall-through case labels. 32 and 42 fail.
        /// </summary>
        public static bool IsBracketSymbol(ushort code) {
            switch (code) {
            case 33:
            case 34:
            case 35:
            case 36:
            case 37:
            case 38:
            case 39:
            case 40:
            case 41:
                return true;
            default:
                return false;
            }
        }
        /// <summary>
        /// Inclusive range 42–54. For example, 54 passes, and 55 fails even though it is an enum
        /// member.
        /// </summary>
        public static bool IsOperatorSymbol(ushort code) {
            return code >= 42 && code <= 54;
        }
    }
}
