/*
 * Gives names to the numbers the rest of the program uses: signed and unsigned constants,
 * single-bit and combined bit masks, power-of-two sizes, and a set of writable static fields. The
 * const members are fixed at compile time. InvalidHandle, the StateValue fields and the
 * StateUnsigned fields are ordinary static fields that the static constructor fills in. Many
 * members share a value under different names, and each stays an independent member. Because of
 * that, a change to one never carries over to the others, and the value actually assigned is what
 * callers get.
 */
using System;

/// <summary>
/// Every member is either const or static, so code reaches everything through the class name. Being
/// internal, the class is reachable only from its own assembly.
/// </summary>
internal class ProtocolConstants
{
    /// <summary>
    /// 255 is 0xFF, the largest value a byte can hold.
    /// </summary>
    public const int MaxByteValue = 255;

    public const int ModeEight = 8;

    public const int ModeSeven = 7;

    public const int ZeroCode = 0;

    /// <summary>
    /// Equal to int.MinValue. As a bit pattern only bit 31, the sign bit, is set (0x80000000).
    /// SignBitValue below holds the same number.
    /// </summary>
    public const int MinIntValue = -2147483648;

    /// <summary>
    /// Each BitFlagN from here to BitFlag16 has exactly one bit set and equals 1 &lt;&lt; N. For
    /// example, BitFlag30 is 1 &lt;&lt; 30 = 1073741824 and BitFlag16 is 1 &lt;&lt; 16 = 65536.
    /// </summary>
    public const int BitFlag30 = 1073741824;

    public const int BitFlag29 = 536870912;

    public const int BitFlag28 = 268435456;

    public const int BitFlag27 = 134217728;

    public const int BitFlag26 = 67108864;

    public const int BitFlag25 = 33554432;

    public const int BitFlag24 = 16777216;

    /// <summary>
    /// 12582912 is 0xC00000, the sum BitFlag23 + BitFlag22 (8388608 + 4194304). It does not contain
    /// BitFlag24, whatever its name says, so testing a value against it checks bits 23 and 22.
    /// </summary>
    public const int BitFlags23And24 = 12582912;

    public const int BitFlag23 = 8388608;

    public const int BitFlag22 = 4194304;

    public const int BitFlag21 = 2097152;

    public const int BitFlag20 = 1048576;

    public const int BitFlag19 = 524288;

    public const int BitFlag18 = 262144;

    public const int BitFlag17 = 131072;

    public const int BitFlag16 = 65536;

    /// <summary>
    /// Same values as BitFlag17 and BitFlag16, but declared as separate constants, so editing one
    /// pair leaves the other unchanged.
    /// </summary>
    public const int AltBitFlag17 = 131072;

    public const int AltBitFlag16 = 65536;

    /// <summary>
    /// OR-ing 0 into a mask leaves it unchanged, and AND-ing any value with it gives 0.
    /// </summary>
    public const int NoFlags = 0;

    /// <summary>
    /// AltBitFlag29 equals BitFlag29 and AltBitFlag18 equals BitFlag18.
    /// </summary>
    public const int AltBitFlag29 = 536870912;

    public const int AltBitFlag18 = 262144;

    /// <summary>
    /// 13565952 is 0xCF0000. That is BitFlag23 | BitFlag22 | BitFlag19 | BitFlag18 | BitFlag17 |
    /// BitFlag16, or 12582912 + 983040, where 983040 covers bits 16 to 19.
    /// </summary>
    public const int CombinedMask13565952 = 13565952;

    /// <summary>
    /// Negative because bit 31 is set. Read as unsigned it is 0x80880000: the sign bit plus
    /// BitFlag23 plus BitFlag19, so 2147483648 + 8388608 + 524288 = 2156396544, which wraps to
    /// -2138570752 as an int.
    /// </summary>
    public const int NegativeCombinedMask = -2138570752;

    /// <summary>
    /// Same value as BitFlag30, 1 &lt;&lt; 30.
    /// </summary>
    public const int AltBitFlag30Copy = 1073741824;

    /// <summary>
    /// Bit 0 alone.
    /// </summary>
    public const int FlagOne = 1;

    /// <summary>
    /// Four through OneKiB are the powers of two from 1 &lt;&lt; 2 up to 1 &lt;&lt; 10, each named
    /// for its value.
    /// </summary>
    public const int Four = 4;

    public const int Eight = 8;

    public const int Sixteen = 16;

    public const int ThirtyTwo = 32;

    public const int SixtyFour = 64;

    public const int OneTwentyEight = 128;

    public const int TwoFiftySix = 256;

    public const int FiveTwelve = 512;

    public const int OneKiB = 1024;

    /// <summary>
    /// 1 &lt;&lt; 12. The static constructor copies it into StateValue4Mask.
    /// </summary>
    public const int FourKiB = 4096;

    /// <summary>
    /// ZeroOffset, ZeroPadding and ZeroReserved all hold 0 as separate constants.
    /// </summary>
    public const int ZeroOffset = 0;

    /// <summary>
    /// 1 &lt;&lt; 13. The static constructor copies it into StateValue8Flag.
    /// </summary>
    public const int EightKiB = 8192;

    public const int ZeroPadding = 0;

    public const int SixteenKiB = 16384;

    public const int ZeroReserved = 0;

    /// <summary>
    /// Holds 65536, which is 64 × 1024 (1 &lt;&lt; 16), the same value as BitFlag16 and
    /// AltBitFlag16.
    /// </summary>
    public const int SixtyFiveKiB = 65536;

    /// <summary>
    /// 131072 is 128 × 1024 and 262144 below is 256 × 1024. They match BitFlag17 and BitFlag18.
    /// </summary>
    public const int OneTwentyEightKiB = 131072;

    public const int TwoFiftySixKiB = 262144;

    /// <summary>
    /// 768 is 0x300, that is 512 + 256, so bits 9 and 8 are set.
    /// </summary>
    public const int MaskSevenSixtyEight = 768;

    /// <summary>
    /// 392 is 0x188, that is 256 + 128 + 8, so bits 8, 7 and 3 are set.
    /// </summary>
    public const int MaskThreeNinetyTwo = 392;

    /// <summary>
    /// Holds 524288, which is 512 × 1024 (1 &lt;&lt; 19), the same value as BitFlag19.
    /// </summary>
    public const int FiveHundredTwentyKiB = 524288;

    /// <summary>
    /// OneMiB is 1 &lt;&lt; 20 and FourMiB is 1 &lt;&lt; 22, equal to BitFlag20 and BitFlag22.
    /// </summary>
    public const int OneMiB = 1048576;

    public const int FourMiB = 4194304;

    /// <summary>
    /// 134217728 is 1 &lt;&lt; 27, that is 128 × 1048576, the same value as BitFlag27.
    /// </summary>
    public const int OneHundredThirtyFourMiB = 134217728;

    public const int SingleUnit = 1;

    /// <summary>
    /// The static constructor uses Eighteen for StateValue18 and SeventyFour for StateValue9.
    /// </summary>
    public const int Eighteen = 18;

    public const int SeventyFour = 74;

    /// <summary>
    /// Same value as OneKiB, 1 &lt;&lt; 10.
    /// </summary>
    public const int OneThousandTwentyFour = 1024;

    /// <summary>
    /// Same value as MinIntValue, with only bit 31 set.
    /// </summary>
    public const int SignBitValue = -2147483648;

    /// <summary>
    /// The uint constants start here. Comparing or combining a uint with an int operand makes C#
    /// widen both to long, so mixing these with the int constants above gives a long result unless
    /// a cast is used.
    /// </summary>
    public const uint UnsignedOne = 1u;

    public const uint UnsignedTwo = 2u;

    public const uint UnsignedThree = 3u;

    public const uint UnsignedFour = 4u;

    public const uint UnsignedFive = 5u;

    public const uint UnsignedSix = 6u;

    public const uint UnsignedTen = 10u;

    public const uint UnsignedEleven = 11u;

    public const uint UnsignedTwelve = 12u;

    public const uint UnsignedThirteen = 13u;

    public const uint UnsignedFourteen = 14u;

    public const uint UnsignedFifteen = 15u;

    public const uint UnsignedSixteen = 16u;

    public const uint UnsignedSeventeen = 17u;

    public const uint UnsignedEighteen = 18u;

    public const uint UnsignedNineteen = 19u;

    public const uint UnsignedTwenty = 20u;

    public const uint UnsignedTwentyOne = 21u;

    public const uint UnsignedTwentyTwo = 22u;

    public const uint UnsignedTwentyThree = 23u;

    public const uint UnsignedTwentyFour = 24u;

    public const uint UnsignedTwentyFive = 25u;

    public const uint UnsignedTwentySix = 26u;

    public const uint UnsignedTwentySeven = 27u;

    public const uint UnsignedTwentyEight = 28u;

    public const uint UnsignedTwentyNine = 29u;

    public const uint UnsignedThirty = 30u;

    public const uint UnsignedThirtyOne = 31u;

    public const uint UnsignedThirtyTwo = 32u;

    public const uint UnsignedThirtyThree = 33u;

    public const uint UnsignedThirtyFour = 34u;

    public const uint UnsignedThirtyFive = 35u;

    public const uint UnsignedThirtySix = 36u;

    public const uint UnsignedThirtySeven = 37u;

    public const uint UnsignedThirtyEight = 38u;

    public const uint UnsignedFortyOne = 41u;

    public const uint UnsignedFortyTwo = 42u;

    public const uint UnsignedFortyThree = 43u;

    public const uint UnsignedFortyFour = 44u;

    public const uint UnsignedFortyFive = 45u;

    public const uint UnsignedFortySix = 46u;

    public const uint UnsignedFortySeven = 47u;

    public const uint UnsignedFortyEight = 48u;

    public const uint UnsignedFortyNine = 49u;

    public const uint UnsignedSixtySix = 66u;

    public const uint UnsignedSixtySeven = 67u;

    public const uint UnsignedSixtyEight = 68u;

    public const uint UnsignedSixtyNine = 69u;

    public const uint UnsignedSeventy = 70u;

    public const uint UnsignedSeventyOne = 71u;

    public const uint UnsignedSeventyTwo = 72u;

    public const uint UnsignedSeventyThree = 73u;

    public const uint UnsignedSeventyFour = 74u;

    public const uint UnsignedSeventyFive = 75u;

    public const uint UnsignedSeventySix = 76u;

    public const uint UnsignedSeventySeven = 77u;

    public const uint UnsignedSeventyEight = 78u;

    public const uint UnsignedSeventyNine = 79u;

    public const uint UnsignedEighty = 80u;

    public const uint UnsignedEightyOne = 81u;

    public const uint UnsignedEightyTwo = 82u;

    public const uint UnsignedEightyThree = 83u;

    public const uint UnsignedEightyFour = 84u;

    public const uint UnsignedEightyFive = 85u;

    public const uint UnsignedEightySix = 86u;

    public const uint UnsignedEightySeven = 87u;

    public const uint UnsignedEightyEight = 88u;

    public const uint UnsignedEightyNine = 89u;

    public const uint UnsignedNinety = 90u;

    public const uint UnsignedNinetyOne = 91u;

    public const uint UnsignedNinetyTwo = 92u;

    public const uint UnsignedNinetyThree = 93u;

    public const uint UnsignedNinetyFour = 94u;

    /// <summary>
    /// UnsignedNinetySeven and UnsignedNinetySevenAlt both hold 97.
    /// </summary>
    public const uint UnsignedNinetySeven = 97u;

    public const uint UnsignedNinetySevenAlt = 97u;

    /// <summary>
    /// The series starts again at 50 after 97, so declaration order does not follow numeric order.
    /// </summary>
    public const uint UnsignedFifty = 50u;

    public const uint UnsignedFiftyOne = 51u;

    public const uint UnsignedFiftyTwo = 52u;

    public const uint UnsignedFiftyThree = 53u;

    public const uint UnsignedFiftyFour = 54u;

    public const uint UnsignedFiftyFive = 55u;

    public const uint UnsignedFiftySix = 56u;

    public const uint UnsignedFiftySeven = 57u;

    public const uint UnsignedFiftyEight = 58u;

    public const uint UnsignedFiftyNine = 59u;

    public const uint UnsignedSixty = 60u;

    public const uint UnsignedSixtyOne = 61u;

    public const uint UnsignedSixtyTwo = 62u;

    public const uint UnsignedSixtyThree = 63u;

    public const uint UnsignedSixtyFour = 64u;

    public const uint UnsignedSixtyFive = 65u;

    public const uint UnsignedNinetyFive = 95u;

    public const uint UnsignedNinetySix = 96u;

    public const uint UnsignedNinetyEight = 98u;

    public const uint UnsignedNinetyNine = 99u;

    public const uint UnsignedOneHundred = 100u;

    public const uint UnsignedOneHundredOne = 101u;

    public const uint UnsignedOneHundredTwo = 102u;

    public const uint UnsignedOneHundredThree = 103u;

    public const uint UnsignedOneHundredFour = 104u;

    public const uint UnsignedOneHundredFive = 105u;

    public const uint UnsignedOneHundredSix = 106u;

    public const uint UnsignedOneHundredSeven = 107u;

    public const uint UnsignedOneHundredEight = 108u;

    public const uint UnsignedOneHundredNine = 109u;

    public const uint UnsignedOneHundredTen = 110u;

    public const uint UnsignedOneHundredEleven = 111u;

    public const uint UnsignedOneHundredTwelve = 112u;

    public const uint UnsignedOneHundredThirteen = 113u;

    public const uint UnsignedOneHundredFourteen = 114u;

    public const uint UnsignedOneHundredFifteen = 115u;

    public const uint UnsignedOneHundredSixteen = 116u;

    public const uint UnsignedOneHundredSeventeen = 117u;

    public const uint UnsignedOneHundredEighteen = 118u;

    public const uint UnsignedOneHundredNineteen = 119u;

    public const uint UnsignedOneHundredTwenty = 120u;

    public const uint UnsignedOneHundredTwentyOne = 121u;

    public const uint UnsignedOneHundredTwentyTwo = 122u;

    public const uint UnsignedOneHundredTwentyThree = 123u;

    public const uint UnsignedOneHundredTwentyFour = 124u;

    public const uint UnsignedOneHundredTwentyFive = 125u;

    public const uint UnsignedOneHundredTwentySix = 126u;

    public const uint UnsignedOneHundredTwentySeven = 127u;

    public const uint UnsignedOneHundredTwentyEight = 128u;

    public const uint UnsignedOneHundredTwentyNine = 129u;

    public const uint UnsignedOneHundredThirty = 130u;

    public const uint UnsignedOneHundredThirtyOne = 131u;

    public const uint UnsignedOneHundredThirtyTwo = 132u;

    public const uint UnsignedOneHundredThirtyThree = 133u;

    public const uint UnsignedOneHundredThirtyFour = 134u;

    public const uint UnsignedOneHundredThirtyFive = 135u;

    public const uint UnsignedOneHundredThirtySix = 136u;

    public const uint UnsignedOneHundredThirtySeven = 137u;

    public const uint UnsignedOneHundredThirtyEight = 138u;

    public const uint UnsignedOneHundredThirtyNine = 139u;

    public const uint UnsignedOneHundredForty = 140u;

    public const uint UnsignedOneHundredFortyOne = 141u;

    public const uint UnsignedOneHundredFortyTwo = 142u;

    public const uint UnsignedOneHundredFortyThree = 143u;

    public const uint UnsignedOneHundredFortyFour = 144u;

    public const uint UnsignedOneHundredFortyFive = 145u;

    /// <summary>
    /// 4096 as a uint, the same number as FourKiB. Each UnsignedFourKiBPlusN that follows equals
    /// 4096 + N, for example PlusEleven = 4096 + 11 = 4107.
    /// </summary>
    public const uint UnsignedFourKiBBase = 4096u;

    public const uint UnsignedFourKiBPlusOne = 4097u;

    public const uint UnsignedFourKiBPlusTwo = 4098u;

    public const uint UnsignedFourKiBPlusThree = 4099u;

    public const uint UnsignedFourKiBPlusFour = 4100u;

    public const uint UnsignedFourKiBPlusFive = 4101u;

    public const uint UnsignedFourKiBPlusSix = 4102u;

    public const uint UnsignedFourKiBPlusSeven = 4103u;

    public const uint UnsignedFourKiBPlusEight = 4104u;

    public const uint UnsignedFourKiBPlusNine = 4105u;

    public const uint UnsignedFourKiBPlusTen = 4106u;

    public const uint UnsignedFourKiBPlusEleven = 4107u;

    /// <summary>
    /// Same values as UnsignedFourKiBPlusTen (4106) and UnsignedFourKiBPlusEleven (4107).
    /// </summary>
    public const uint UnsignedFourKiBPlusTenAlt = 4106u;

    public const uint UnsignedFourKiBPlusElevenAlt = 4107u;

    public const uint UnsignedFourKiBPlusTwelve = 4108u;

    public const uint UnsignedFourKiBPlusThirteen = 4109u;

    public const uint UnsignedFourKiBPlusFourteen = 4110u;

    public const uint UnsignedFourKiBPlusFifteen = 4111u;

    /// <summary>
    /// 4096 + 18 = 4114. The PlusN pattern continues with the same rule after this point.
    /// </summary>
    public const uint UnsignedFourKiBPlusEighteen = 4114u;

    public const uint UnsignedFourKiBPlusNineteen = 4115u;

    public const uint UnsignedFourKiBPlusTwenty = 4116u;

    public const uint UnsignedFourKiBPlusTwentyOne = 4117u;

    public const uint UnsignedFourKiBPlusTwentyTwo = 4118u;

    public const uint UnsignedFourKiBPlusTwentyThree = 4119u;

    public const uint UnsignedFourKiBPlusTwentyFour = 4120u;

    public const uint UnsignedFourKiBPlusTwentyFive = 4121u;

    public const uint UnsignedFourKiBPlusTwentySix = 4122u;

    public const uint UnsignedFourKiBPlusTwentySeven = 4123u;

    public const uint UnsignedFourKiBPlusTwentyEight = 4124u;

    public const uint UnsignedFourKiBPlusTwentyNine = 4125u;

    public const uint UnsignedFourKiBPlusThirty = 4126u;

    public const uint UnsignedFourKiBPlusThirtyOne = 4127u;

    public const uint UnsignedFourKiBPlusThirtyTwo = 4128u;

    public const uint UnsignedFourKiBPlusThirtyThree = 4129u;

    public const uint UnsignedFourKiBPlusThirtyFour = 4130u;

    public const uint UnsignedFourKiBPlusThirtyFive = 4131u;

    public const uint UnsignedFourKiBPlusThirtySix = 4132u;

    public const uint UnsignedFourKiBPlusThirtySeven = 4133u;

    public const uint UnsignedFourKiBPlusThirtyEight = 4134u;

    public const uint UnsignedFourKiBPlusThirtyNine = 4135u;

    /// <summary>
    /// 4096 + 58 = 4158.
    /// </summary>
    public const uint UnsignedFourKiBPlusFiftyEight = 4158u;

    public const uint UnsignedFourKiBPlusFiftyNine = 4159u;

    public const uint UnsignedFourKiBPlusSixty = 4160u;

    public const uint UnsignedFourKiBPlusSixtyOne = 4161u;

    public const uint UnsignedFourKiBPlusSixtyTwo = 4162u;

    public const uint UnsignedFourKiBPlusSixtyThree = 4163u;

    /// <summary>
    /// 4096 + 68 = 4168.
    /// </summary>
    public const uint UnsignedFourKiBPlusSixtyEight = 4168u;

    public const uint UnsignedFourKiBPlusSixtyNine = 4169u;

    public const uint UnsignedFourKiBPlusSeventy = 4170u;

    public const uint UnsignedFourKiBPlusSeventyOne = 4171u;

    /// <summary>
    /// 8192 as a uint, the same number as EightKiB. Each UnsignedEightKiBPlusN equals 8192 + N, for
    /// example PlusTwentyThree = 8192 + 23 = 8215.
    /// </summary>
    public const uint UnsignedEightKiBBase = 8192u;

    public const uint UnsignedEightKiBPlusOne = 8193u;

    public const uint UnsignedEightKiBPlusTwo = 8194u;

    public const uint UnsignedEightKiBPlusThree = 8195u;

    public const uint UnsignedEightKiBPlusFour = 8196u;

    public const uint UnsignedEightKiBPlusFive = 8197u;

    public const uint UnsignedEightKiBPlusSix = 8198u;

    public const uint UnsignedEightKiBPlusSeven = 8199u;

    public const uint UnsignedEightKiBPlusEight = 8200u;

    public const uint UnsignedEightKiBPlusNine = 8201u;

    public const uint UnsignedEightKiBPlusTen = 8202u;

    public const uint UnsignedEightKiBPlusEleven = 8203u;

    public const uint UnsignedEightKiBPlusTwelve = 8204u;

    public const uint UnsignedEightKiBPlusThirteen = 8205u;

    public const uint UnsignedEightKiBPlusFourteen = 8206u;

    public const uint UnsignedEightKiBPlusFifteen = 8207u;

    public const uint UnsignedEightKiBPlusSixteen = 8208u;

    public const uint UnsignedEightKiBPlusSeventeen = 8209u;

    public const uint UnsignedEightKiBPlusEighteen = 8210u;

    public const uint UnsignedEightKiBPlusNineteen = 8211u;

    public const uint UnsignedEightKiBPlusTwenty = 8212u;

    public const uint UnsignedEightKiBPlusTwentyOne = 8213u;

    public const uint UnsignedEightKiBPlusTwentyTwo = 8214u;

    public const uint UnsignedEightKiBPlusTwentyThree = 8215u;

    /// <summary>
    /// Declared int, while the constants around it are uint.
    /// </summary>
    public const int Value231 = 231;

    public const uint Value995 = 995u;

    public const uint Value996 = 996u;

    public const uint Value997 = 997u;

    public const uint Value234 = 234u;

    /// <summary>
    /// ZeroUnsigned, UnsignedSixAlt and UnsignedEightAlt hold 0, 6 and 8, values that other
    /// unsigned members also carry.
    /// </summary>
    public const uint ZeroUnsigned = 0u;

    public const uint UnsignedSixAlt = 6u;

    public const uint UnsignedEightAlt = 8u;

    public const uint Value1784 = 1784u;

    public const uint Value1816 = 1816u;

    public const uint Value122 = 122u;

    public const uint Value38 = 38u;

    /// <summary>
    /// These int constants are separate from LimitValues.Zero and LimitValues.Two, even though the
    /// values match.
    /// </summary>
    public const int ZeroSigned = 0;

    public const int Two = 2;

    public const int ZeroSignedAlt = 0;

    public const int One = 1;

    /// <summary>
    /// 536870919 is 0x20000007, that is BitFlag29 + 7, so bit 29 and the three low bits are set.
    /// </summary>
    public const uint MaskBase536870919 = 536870919u;

    /// <summary>
    /// 536870923 is 0x2000000B, that is BitFlag29 + 11, so bit 29 and bits 3, 1 and 0 are set.
    /// </summary>
    public const uint MaskBase536870923 = 536870923u;

    /// <summary>
    /// 536870917 is 0x20000005, that is BitFlag29 + 5, so bit 29 and bits 2 and 0 are set.
    /// </summary>
    public const uint MaskBase536870917 = 536870917u;

    /// <summary>
    /// Signed negative constants. As ints they can be added to an int without any widening.
    /// </summary>
    public const int NegativeTwenty = -20;

    public const int NegativeSix = -6;

    public const int NegativeEight = -8;

    public const int NegativeTwelve = -12;

    public const int NegativeSixteen = -16;

    public const int NegativeTwentyOne = -21;

    public const int NegativeFour = -4;

    /// <summary>
    /// UnsignedZeroAlt through UnsignedThirtyTwoAlt repeat the values 0, 1, 2, 4, 8 and 32 under
    /// separate names.
    /// </summary>
    public const uint UnsignedZeroAlt = 0u;

    public const uint UnsignedOneAlt = 1u;

    public const uint UnsignedTwoAlt = 2u;

    public const uint UnsignedFourAlt = 4u;

    public const uint UnsignedOneAltTwo = 1u;

    public const uint UnsignedEightAltTwo = 8u;

    public const uint UnsignedTwoAltTwo = 2u;

    public const uint UnsignedOneAltThree = 1u;

    public const uint UnsignedZeroAltTwo = 0u;

    public const uint UnsignedEightAltThree = 8u;

    public const uint UnsignedThirtyTwoAlt = 32u;

    /// <summary>
    /// A writable static field, not const or readonly. The static constructor gives it an IntPtr of
    /// -3, and any later assignment anywhere in the assembly changes it for every reader.
    /// </summary>
    public static IntPtr InvalidHandle;

    /// <summary>
    /// The StateValue fields are writable statics. The static constructor sets each one before code
    /// first reads any of them, and afterwards any code in the assembly can overwrite them.
    /// </summary>
    public static int StateValue56;

    public static int StateValue67;

    public static int StateValue80;

    public static int StateValue43;

    public static int StateValue8195;

    public static int StateValue13;

    public static int StateValue36;

    public static int StateValue68;

    public static int StateValue45;

    public static int StateValue83;

    public static int StateValue8;

    public static int StateValue8Alt;

    public static int StateValue21;

    public static int StateValue10;

    public static int StateValue11;

    public static int StateValue38;

    public static int StateValue61;

    public static int StateValue59;

    public static int StateValue71;

    public static int StateValue54;

    public static int StateValue28;

    public static int StateValue57;

    public static int StateValue47;

    public static int StateValue34;

    public static int StateValue92;

    public static int StateValue30;

    public static int StateValue8Copy;

    public static int StateValue49;

    public static int StateValue52;

    public static int StateValue78;

    public static int StateValue14;

    public static int StateValue37;

    public static int StateValue69;

    public static int StateValue46;

    public static int StateValue84;

    public static int StateValue33;

    public static int StateValue17;

    public static int StateValue12;

    public static int StateValue39;

    public static int StateValue18;

    public static int StateValue62;

    public static int StateValue60;

    public static int StateValue15;

    public static int StateValue72;

    public static int StateValue55;

    public static int StateValue29;

    public static int StateValue58;

    public static int StateValue48;

    public static int StateValue35;

    public static int StateValue31;

    public static int StateValue33Alt;

    public static int StateValue51;

    public static int StateValue50;

    public static int StateValue53;

    public static int StateValue79;

    public static int StateValue20;

    public static int StateValue42;

    public static int StateValue22;

    public static int StateValue94;

    public static int StateValue82;

    public static int StateValue95;

    public static int StateValue87;

    public static int StateValue40;

    public static int StateValue9;

    public static int StateValue19;

    public static int StateValue91;

    public static int StateValue75;

    public static int StateValue63;

    public static int StateValue41;

    public static int StateValue8193;

    public static int StateValue4Mask;

    public static int StateValue81;

    public static int StateValue44;

    public static int StateValue89;

    public static int StateValue70;

    public static int StateValue8Flag;

    public static int StateValue73;

    public static int StateValue88;

    public static int StateValue23;

    public static int StateValue8196;

    public static int StateValue86;

    public static int StateValue76;

    public static int StateValue77;

    /// <summary>
    /// Unsigned state fields, set to 2, 0, 1 and 3 by the static constructor.
    /// </summary>
    public static uint StateUnsignedTwo;

    public static uint StateUnsignedZero;

    public static uint StateUnsignedOne;

    public static uint StateUnsignedThree;

    /// <summary>
    /// Runs once, before the first access to a static field of the class. Reading only const
    /// members does not trigger it, because the compiler inlines const values where they are used.
    /// </summary>
    static ProtocolConstants()
    {
        // Builds the handle from the signed value -3, so it matches the pointer-sized integer -3
        // on both 32-bit and 64-bit processes.
        InvalidHandle = new IntPtr(-3);

        StateValue56 = 56;
        StateValue67 = 67;
        StateValue80 = 80;
        StateValue43 = 43;
        // 8195 is 8192 + 3, the same number as UnsignedEightKiBPlusThree, but stored as an int.
        StateValue8195 = 8195;
        StateValue13 = 13;
        StateValue36 = 36;
        StateValue68 = 68;
        StateValue45 = 45;
        StateValue83 = 83;
        // StateValue8 starts at 32, taken from ThirtyTwo, and StateValue8Alt starts at 16, taken
        // from Sixteen.
        StateValue8 = ThirtyTwo;
        StateValue8Alt = Sixteen;
        StateValue21 = 21;
        StateValue10 = 10;
        StateValue11 = 11;
        StateValue38 = 38;
        StateValue61 = 61;
        StateValue59 = 59;
        StateValue71 = 71;
        StateValue54 = 54;
        StateValue28 = 28;
        StateValue57 = 57;
        StateValue47 = 47;
        StateValue34 = 34;
        StateValue92 = 92;
        StateValue30 = 30;
        // Also starts at 32. It is still a separate field from StateValue8, so writing one does
        // not change the other.
        StateValue8Copy = ThirtyTwo;
        StateValue49 = 49;
        StateValue52 = 52;
        StateValue78 = 78;
        StateValue14 = 14;
        StateValue37 = 37;
        StateValue69 = 69;
        StateValue46 = 46;
        StateValue84 = 84;
        // Starts at 33, the same start value as StateValue33Alt further down.
        StateValue33 = 33;
        StateValue17 = 17;
        StateValue12 = 12;
        StateValue39 = 39;
        // Takes 18 from the Eighteen constant.
        StateValue18 = Eighteen;
        StateValue62 = 62;
        StateValue60 = 60;
        StateValue15 = 15;
        StateValue72 = 72;
        StateValue55 = 55;
        StateValue29 = 29;
        StateValue58 = 58;
        StateValue48 = 48;
        StateValue35 = 35;
        StateValue31 = 31;
        // Starts at 33 like StateValue33, but as an independent field.
        StateValue33Alt = 33;
        StateValue51 = 51;
        StateValue50 = 50;
        StateValue53 = 53;
        StateValue79 = 79;
        StateValue20 = 20;
        StateValue42 = 42;
        StateValue22 = 22;
        StateValue94 = 94;
        StateValue82 = 82;
        StateValue95 = 95;
        StateValue87 = 87;
        StateValue40 = 40;
        // Starts at 74, taken from SeventyFour.
        StateValue9 = SeventyFour;
        StateValue19 = 19;
        StateValue91 = 91;
        StateValue75 = 75;
        StateValue63 = 63;
        StateValue41 = 41;
        // 8193 is 8192 + 1.
        StateValue8193 = 8193;
        // Starts at 4096 from FourKiB, that is 1 << 12.
        StateValue4Mask = FourKiB;
        StateValue81 = 81;
        StateValue44 = 44;
        StateValue89 = 89;
        StateValue70 = 70;
        // Starts at 8192 from EightKiB, that is 1 << 13.
        StateValue8Flag = EightKiB;
        StateValue73 = 73;
        StateValue88 = 88;
        StateValue23 = 23;
        // 8196 is 8192 + 4.
        StateValue8196 = 8196;
        StateValue86 = 86;
        StateValue76 = 76;

        StateValue77 = 77;
        // The four unsigned state fields get their start values last, after all the signed ones.
        StateUnsignedTwo = 2u;
        StateUnsignedZero = 0u;
        StateUnsignedOne = 1u;
        StateUnsignedThree = 3u;
    }

    /// <summary>
    /// A nested static class that cannot be instantiated. Its constants are reached as
    /// ProtocolConstants.LimitValues.Two and so on, and they are separate from the outer class's
    /// Two and ZeroSigned.
    /// </summary>
    public static class LimitValues
    {
        public const int Two = 2;

        public const int Zero = 0;

        public const int Eleven = 11;

        public const int Value721342 = 721342;
    }
}
