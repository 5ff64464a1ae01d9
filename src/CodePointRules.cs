/// <summary>
/// Classifies a pair of 16-bit values, a page and a code within that page, as axis, button or hat
/// input, and reports which pages are handled at all. IsAxisUsage and IsButtonUsage switch on the
/// page and pass the code to one of four nested range classes, each testing it against hard-coded
/// numeric ranges. Page 9 accepts every code as a button, and any page without a case yields false.
/// Every member is static and keeps no state, so calls need no order and share nothing. The nested
/// enums give names to each group's numbers, but the range methods take raw ushort values and never
/// read those enums.
/// </summary>
internal class CodePointRules
{
    /// <summary>
    /// Only these five page values are recognized; every switch and page test below compares
    /// against these constants rather than against literals.
    /// </summary>
    public const ushort GenericDesktopPage = 1;

    public const ushort SimulationPage = 2;

    public const ushort GamePage = 5;

    public const ushort ButtonPage = 9;

    public const ushort ConsumerPage = 12;

    /// <summary>
    /// Class 9 has no case here, so it is never primary. Class 12 is always false because
    /// GroupThreeRanges.IsAxis always returns false.
    /// </summary>
    public static bool IsAxisUsage(ushort usagePage, ushort usage)
    {
        // Pages map to groups out of numeric order: 1 goes to GroupOne, 2 to GroupTwo, 5 to
        // GroupFour and 12 to GroupThree. Any other page value yields false.
        switch (usagePage)
        {
            case GenericDesktopPage:
                return CodePointRules.GroupOneRanges.IsAxis(usage);
            case SimulationPage:
                return CodePointRules.GroupTwoRanges.IsAxis(usage);
            case GamePage:
                return CodePointRules.GroupFourRanges.IsAxis(usage);
            case ConsumerPage:
                return CodePointRules.GroupThreeRanges.IsAxis(usage);
            default:
                return false;
        }
    }

    public static bool IsAxisOrButtonUsage(ushort usagePage, ushort usage)
    {
        // The axis test runs first and || short-circuits, so the button test runs only when the
        // axis test fails; both are pure, so swapping them changes cost, not results. For page 2
        // this returns true for every code from 176 to 208 and false outside that span, because
        // the two GroupTwo tests divide that range between them.
        return CodePointRules.IsAxisUsage(usagePage, usage) || CodePointRules.IsButtonUsage(usagePage, usage);
    }

    public static bool IsButtonUsage(ushort usagePage, ushort usage)
    {
        // Unlike IsAxisUsage, page 9 has a case here and returns true without looking at the code,
        // so both (9, 0) and (9, 65535) count as buttons.
        switch (usagePage)
        {
            case GenericDesktopPage:
                return CodePointRules.GroupOneRanges.IsButton(usage);
            case SimulationPage:
                return CodePointRules.GroupTwoRanges.IsButton(usage);
            case GamePage:
                return CodePointRules.GroupFourRanges.IsButton(usage);
            case ButtonPage:
                return true;
            case ConsumerPage:
                return CodePointRules.GroupThreeRanges.IsButton(usage);
            default:
                return false;
        }
    }

    public static bool IsSupportedPage(ushort usagePage)
    {
        // True for exactly pages 1, 2, 5, 9 and 12. Page 1 qualifies only through IsAxisPage, and
        // pages 9 and 12 only through IsButtonPage.
        return CodePointRules.IsAxisPage(usagePage) || CodePointRules.IsButtonPage(usagePage);
    }

    public static bool IsAxisPage(ushort usagePage)
    {
        // Page 12 is absent even though IsAxisUsage has a case for it, which agrees with that case
        // always returning false.
        return usagePage == GenericDesktopPage || usagePage == SimulationPage || usagePage == GamePage;
    }

    /// <summary>
    /// Classes 2 and 5 also appear in IsAxisPage, so the two sets overlap.
    /// </summary>
    public static bool IsButtonPage(ushort usagePage)
    {
        return usagePage == ButtonPage || usagePage == ConsumerPage || usagePage == SimulationPage || usagePage == GamePage;
    }

    /// <summary>
    /// Only the pair (class 1, code 57) matches. Code 57 passes neither IsAxis nor
    /// IsButton for class 1.
    /// </summary>
    public static bool IsHatUsage(ushort usagePage, ushort usage)
    {
        return usagePage == GenericDesktopPage && usage == HidUsages.HatSwitch;
    }

    public static class GroupOneRanges
    {
        /// <summary>
        /// Returns true only for 4, 5 and 8. This test is separate from the axis and button tests,
        /// which never call it.
        /// </summary>
        public static bool IsJoystickUsage(ushort code)
        {
            switch (code)
            {
                case 4:
                case 5:
                case 8:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsAxis(ushort code)
        {
            bool result;
            // The outer check rejects anything outside 48–70 at once. Inside that span the codes
            // 57–63 are excluded, so 50 and 66 pass while 57 and 60 fail. Because 61 and 62 fall
            // in that hole, group one's axis and button sets never overlap.
            if (code >= 48 && code <= 70)
            {
                result = (code <= 56 || (code >= 64 && code <= 70));
            }
            else
            {
                result = false;
            }
            return result;
        }

        public static bool IsButton(ushort code)
        {
            bool result;
            // The outer 61–147 bound only narrows the search; inside it, just 61, 62 and 144–147
            // succeed. So 100 passes the bound but still returns false.
            if (code >= 61 && code <= 147)
            {
                result = (code == 61 || code == 62 || (code >= 144 && code <= 147));
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Each member's value equals the number in its name. Code166 and Code166Second share 166,
        /// which C# allows, so converting 166 to a name may give either one; Code167 continues from
        /// that shared value and is 167.
        /// </summary>
        public enum GroupOneCode : ushort
        {
            Code0,
            Code1,
            Code2,
            Code3,
            Code4,
            Code5,
            Code6,
            Code7,
            Code8,
            Code9,
            Code48 = 48,
            Code49,
            Code50,
            Code51,
            Code52,
            Code53,
            Code54,
            Code55,
            Code56,
            Code57,
            Code58,
            Code59,
            Code60,
            Code61,
            Code62,
            Code64 = 64,
            Code65,
            Code66,
            Code67,
            Code68,
            Code69,
            Code70,
            Code128 = 128,
            Code129,
            Code130,
            Code131,
            Code132,
            Code133,
            Code134,
            Code135,
            Code136,
            Code137,
            Code138,
            Code139,
            Code140,
            Code141,
            Code142,
            Code143,
            Code144,
            Code145,
            Code146,
            Code147 = 147,
            Code160 = 160,
            Code161,
            Code162,
            Code163,
            Code164,
            Code166 = 166,
            Code166Second = 166,
            Code167,
            Code168 = 168,
            Code176 = 176,
            Code177,
            Code178,
            Code179,
            Code180,
            Code181,
            Code182,
            Code183
        }
    }

    public static class GroupTwoRanges
    {
        public static bool IsAxis(ushort code)
        {
            // This guard comes first because the later code >= 195 test has no upper bound of its
            // own. It relies on this check to stop at 208; without it, 209 and above would count
            // as axes.
            if (code < 176 || code > 208)
            {
                return false;
            }
            // For 200, the guard passes, the code misses 176–178, 181, 182 and 191, and it then
            // matches code >= 195, so it is an axis. A code of 188 fails every test here and is
            // left for IsButton to accept.
            if (code <= 178 || code == 181 || code == 182 || code == 191)
            {
                return true;
            }
            return (code >= 184 && code <= 187) || code >= 195;
        }

        public static bool IsButton(ushort code)
        {
            // This holds the complement of IsAxis within 176–208: 179, 180, 183, 188–190
            // and 192–194.
            return code == 179 || code == 180 || code == 183 || (code >= 188 && code <= 190) || (code >= 192 && code <= 194);
        }

        /// <summary>
        /// Members run without gaps from 176 to 208, the same span that IsAxis guards. The explicit
        /// Code192 = 192 restates the value it would receive anyway.
        /// </summary>
        public enum GroupTwoCode : ushort
        {
            Code176 = 176,
            Code177,
            Code178,
            Code179,
            Code180,
            Code181,
            Code182,
            Code183,
            Code184,
            Code185,
            Code186,
            Code187,
            Code188,
            Code189,
            Code190,
            Code191,
            Code192 = 192,
            Code193,
            Code194,
            Code195,
            Code196,
            Code197,
            Code198,
            Code199,
            Code200,
            Code201,
            Code202,
            Code203,
            Code204,
            Code205,
            Code206,
            Code207,
            Code208
        }
    }

    public static class GroupThreeRanges
    {
        /// <summary>
        /// This group never has primary codes, so every supported code for it comes from
        /// IsButton.
        /// </summary>
        public static bool IsAxis(ushort code)
        {
            return false;
        }

        public static bool IsButton(ushort code)
        {
            // Codes are split into three tiers by size, and each tier is tested only against its
            // own list: up to 245, then 246–323, then above 323. For example, 240 matches code ==
            // 240 in the first tier, 250 reaches the second tier and matches nothing, and 400
            // reaches the last tier and matches 385–418.
            if (code <= 245)
            {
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
                    || (code >= 242 && code <= 245);
            }
            // This tier is reached only for 246–323. Nothing below 256 is listed in it, so 246–255
            // always return false.
            if (code <= 323)
            {
                return code == 256
                    || code == 258
                    || code == 260
                    || (code >= 262 && code <= 264)
                    || code == 323;
            }
            // This tier is reached only above 323. The highest accepted code is 572, so every
            // larger value, such as the enum's 65535, returns false.
            return (code >= 336 && code <= 341)
                || (code >= 369 && code <= 372)
                || (code >= 385 && code <= 418)
                || code == 420
                || code == 421
                || (code >= 513 && code <= 521)
                || (code >= 538 && code <= 572);
        }

        /// <summary>
        /// Some listed codes are rejected by IsButton. For example, 1, 54, 128, 224, 257,
        /// 352 and 512 all return false.
        /// </summary>
        public enum GroupThreeCode : ushort
        {
            Code1 = 1,
            Code2,
            Code3,
            Code32 = 32,
            Code33,
            Code34,
            Code48 = 48,
            Code49,
            Code50,
            Code51,
            Code52,
            Code53,
            Code54,
            Code64 = 64,
            Code65,
            Code66,
            Code67,
            Code68,
            Code69,
            Code70,
            Code71,
            Code72,
            Code96 = 96,
            Code97,
            Code98,
            Code99,
            Code100,
            Code101,
            Code102,
            Code128 = 128,
            Code129,
            Code130,
            Code131,
            Code132,
            Code133,
            Code134,
            Code135,
            Code136,
            Code137,
            Code138,
            Code139,
            Code140,
            Code141,
            Code142,
            Code143,
            Code144,
            Code145,
            Code146,
            Code147,
            Code148,
            Code149,
            Code150,
            Code151,
            Code152,
            Code153,
            Code154,
            Code155,
            Code156,
            Code157,
            Code158,
            Code160 = 160,
            Code161,
            Code162,
            Code163,
            Code164,
            Code176 = 176,
            Code177,
            Code178,
            Code179,
            Code180,
            Code181,
            Code182,
            Code183,
            Code184,
            Code185,
            Code186,
            Code187,
            Code188,
            Code189,
            Code190,
            Code191,
            Code192,
            Code193,
            Code194,
            Code195,
            Code196,
            Code197,
            Code198,
            Code199,
            Code200,
            Code201,
            Code202,
            Code203,
            Code204,
            Code205,
            Code206,
            Code224 = 224,
            Code225,
            Code226,
            Code227,
            Code228,
            Code229,
            Code230,
            Code231,
            Code232,
            Code233,
            Code234,
            Code240 = 240,
            Code241,
            Code242,
            Code243,
            Code244,
            Code245,
            Code256 = 256,
            Code257,
            Code258,
            Code259,
            Code260,
            Code261,
            Code262,
            Code263,
            Code264,
            Code336 = 336,
            Code337,
            Code338,
            Code339,
            Code340,
            Code341,
            Code352 = 352,
            Code353,
            Code354,
            Code355,
            Code356,
            Code357,
            Code358,
            Code359,
            Code360,
            Code361,
            Code362,
            Code368 = 368,
            Code369,
            Code370,
            Code371,
            Code372,
            Code384 = 384,
            Code385,
            Code386,
            Code387,
            Code388,
            Code389,
            Code390,
            Code391,
            Code392,
            Code393,
            Code394,
            Code395,
            Code396,
            Code397,
            Code398,
            Code399,
            Code400,
            Code401,
            Code402,
            Code403,
            Code404,
            Code405,
            Code406,
            Code407,
            Code408,
            Code409,
            Code410,
            Code411,
            Code412,
            Code413,
            Code414,
            Code415,
            Code416,
            Code417,
            Code418,
            /// <summary>
            /// Code323 is listed after Code418 but carries an explicit value, and Code420 restates
            /// its own value. Without "= 420", Code420 would follow Code323 and become 324,
            /// shifting Code421 as well.
            /// </summary>
            Code323 = 323,
            Code420 = 420,
            Code421,
            Code512 = 512,
            Code513,
            Code514,
            Code515,
            Code516,
            Code517,
            Code518,
            Code519,
            Code520,
            Code521,
            Code538 = 538,
            Code539,
            Code540,
            Code541,
            Code542,
            Code543,
            Code544,
            Code545,
            Code546,
            Code547,
            Code548,
            Code549,
            Code550,
            Code551,
            Code552,
            Code553,
            Code554,
            Code555,
            Code556,
            Code557,
            Code558,
            Code559,
            Code560,
            Code561,
            Code562,
            Code563,
            Code564,
            Code565,
            Code566,
            Code567,
            Code568,
            Code569,
            Code570,
            Code571,
            Code572,
            Code65535 = 65535
        }
    }

    public static class GroupFourRanges
    {
        public static bool IsAxis(ushort code)
        {
            // The axis range 33–41 and the button range 42–54 are adjacent and disjoint. The enum
            // values 1–3, 32, 55, 57 and 65535 match neither range.
            return code >= 33 && code <= 41;
        }

        public static bool IsButton(ushort code)
        {
            return code >= 42 && code <= 54;
        }

        /// <summary>
        /// Code42 = 42 and Code54 = 54 restate the values they would receive anyway. Only the
        /// members from 33 to 54 are accepted by IsAxis or IsButton.
        /// </summary>
        public enum GroupFourCode : ushort
        {
            Code1 = 1,
            Code2,
            Code3,
            Code32 = 32,
            Code33,
            Code34,
            Code35,
            Code36,
            Code37,
            Code38,
            Code39,
            Code40,
            Code41,
            Code42 = 42,
            Code43,
            Code44,
            Code45,
            Code46,
            Code47,
            Code48,
            Code49,
            Code50,
            Code51,
            Code52,
            Code53,
            Code54 = 54,
            Code55 = 55,
            Code57 = 57,
            Code65535 = 65535
        }
    }
}
