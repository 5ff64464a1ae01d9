/*
 * Holds a flat table of named integer values for the rest of the assembly: int bit masks, uint
 * codes, a few small negative numbers and a block of static int fields that can be reassigned.
 * Nothing here computes anything. The only links between entries are values built from others,
 * such as StateSlot11 taking Flag034, and composite masks that equal ORs of single bits. The const
 * members are folded into each use site at compile time, while the static fields are read at run
 * time, so the two kinds behave differently when a value changes.
 */
using System;

/// <summary>
/// The class itself is never instantiated by anything shown, and every member is static or const.
/// Because it is internal, every user of these values sits in this assembly and is rebuilt with it,
/// so const edits take effect on the next build.
/// </summary>
internal class FlagConstants
{
	/// <summary>
	/// Small named limits grouped apart from the flags. Like the outer consts, they are
	/// compile-time values with no runtime storage.
	/// </summary>
	public static class LimitConstants
	{
		public const int Limit01 = 2;

		public const int Limit02 = 0;

		public const int Limit03 = 11;

		public const int Limit04 = 721342;
	}

	/// <summary>
	/// 255 is 0xFF, the eight low bits all set, so masking with it keeps one byte. The 8 and 7 that
	/// follow sit next to it as plain numbers.
	/// </summary>
	public const int Flag001 = 255;

	public const int Flag002 = 8;

	public const int Flag003 = 7;

	public const int Flag004 = 0;

	/// <summary>
	/// Declaring the sign bit as an int const gives int.MinValue. A test such as (x &amp; Flag005)
	/// != 0 works, but comparing the masked result with &gt; 0 does not, because the result is
	/// negative.
	/// </summary>
	public const int Flag005 = -2147483648;

	/// <summary>
	/// From here to Flag021 the values run down through single bits 2^30 to 2^16, with one
	/// composite (Flag013) placed among them.
	/// </summary>
	public const int Flag006 = 1073741824;

	public const int Flag007 = 536870912;

	public const int Flag008 = 268435456;

	public const int Flag009 = 134217728;

	public const int Flag010 = 67108864;

	public const int Flag011 = 33554432;

	public const int Flag012 = 16777216;

	/// <summary>
	/// Not a single bit: 12582912 = 8388608 + 4194304, so this equals Flag014 | Flag015, and a test
	/// must use (x &amp; Flag013) == Flag013 to require both bits.
	/// </summary>
	public const int Flag013 = 12582912;

	public const int Flag014 = 8388608;

	public const int Flag015 = 4194304;

	public const int Flag016 = 2097152;

	public const int Flag017 = 1048576;

	public const int Flag018 = 524288;

	public const int Flag019 = 262144;

	public const int Flag020 = 131072;

	public const int Flag021 = 65536;

	/// <summary>
	/// These repeat the values of Flag020 and Flag021. Using both of an equal pair as case labels
	/// in one switch does not compile (duplicate case label).
	/// </summary>
	public const int Flag022 = 131072;

	public const int Flag023 = 65536;

	public const int Flag024 = 0;

	public const int Flag025 = 536870912;

	public const int Flag026 = 262144;

	/// <summary>
	/// Composite: 13565952 = 12582912 + 524288 + 262144 + 131072 + 65536, which is Flag013 |
	/// Flag018 | Flag019 | Flag020 | Flag021.
	/// </summary>
	public const int Flag027 = 13565952;

	/// <summary>
	/// As an unsigned pattern this is 2147483648 + 8388608 + 524288, the same bits as Flag005 |
	/// Flag014 | Flag018. It is negative only because the sign bit is set.
	/// </summary>
	public const int Flag028 = -2138570752;

	public const int Flag029 = 1073741824;

	/// <summary>
	/// An ascending run of single bits (1, 4, 8 … 1024, 4096) that skips 2 and 2048. Further single
	/// bits continue with Flag042 and onward.
	/// </summary>
	public const int Flag030 = 1;

	public const int Flag031 = 4;

	public const int Flag032 = 8;

	public const int Flag033 = 16;

	public const int Flag034 = 32;

	public const int Flag035 = 64;

	public const int Flag036 = 128;

	public const int Flag037 = 256;

	public const int Flag038 = 512;

	public const int Flag039 = 1024;

	public const int Flag040 = 4096;

	/// <summary>
	/// A zero value adds nothing when ORed in, and (x &amp; Flag041) != 0 can never be true. The
	/// same holds for Flag043 and Flag045, so these can only be checked with ==.
	/// </summary>
	public const int Flag041 = 0;

	public const int Flag042 = 8192;

	public const int Flag043 = 0;

	public const int Flag044 = 16384;

	public const int Flag045 = 0;

	public const int Flag046 = 65536;

	public const int Flag047 = 131072;

	public const int Flag048 = 262144;

	/// <summary>
	/// 768 = 512 + 256, the same bits as Flag038 | Flag037.
	/// </summary>
	public const int Flag049 = 768;

	/// <summary>
	/// 392 = 256 + 128 + 8, the same bits as Flag037 | Flag036 | Flag032.
	/// </summary>
	public const int Flag050 = 392;

	public const int Flag051 = 524288;

	public const int Flag052 = 1048576;

	public const int Flag053 = 4194304;

	public const int Flag054 = 134217728;

	public const int Flag055 = 1;

	/// <summary>
	/// 18 = 16 + 2 and, below, 74 = 64 + 8 + 2. Both are multi-bit values, and StateSlot40 and
	/// StateSlot64 copy them.
	/// </summary>
	public const int Flag056 = 18;

	public const int Flag057 = 74;

	public const int Flag058 = 1024;

	/// <summary>
	/// Another int.MinValue, so it carries the same bit as Flag005.
	/// </summary>
	public const int Flag059 = -2147483648;

	/// <summary>
	/// The uint codes are distinct numbers rather than bits. Compare them with ==, since ORing two
	/// of them mixes their bits, for example 1 | 2 gives 3, which is Code003.
	/// </summary>
	public const uint Code001 = 1u;

	public const uint Code002 = 2u;

	public const uint Code003 = 3u;

	public const uint Code004 = 4u;

	public const uint Code005 = 5u;

	public const uint Code006 = 6u;

	public const uint Code007 = 10u;

	public const uint Code008 = 11u;

	public const uint Code009 = 12u;

	public const uint Code010 = 13u;

	public const uint Code011 = 14u;

	public const uint Code012 = 15u;

	public const uint Code013 = 16u;

	public const uint Code014 = 17u;

	public const uint Code015 = 18u;

	public const uint Code016 = 19u;

	public const uint Code017 = 20u;

	public const uint Code018 = 21u;

	public const uint Code019 = 22u;

	public const uint Code020 = 23u;

	public const uint Code021 = 24u;

	public const uint Code022 = 25u;

	public const uint Code023 = 26u;

	public const uint Code024 = 27u;

	public const uint Code025 = 28u;

	public const uint Code026 = 29u;

	public const uint Code027 = 30u;

	public const uint Code028 = 31u;

	public const uint Code029 = 32u;

	public const uint Code030 = 33u;

	public const uint Code031 = 34u;

	public const uint Code032 = 35u;

	public const uint Code033 = 36u;

	public const uint Code034 = 37u;

	public const uint Code035 = 38u;

	/// <summary>
	/// The sequence skips 39 and 40 here. Later runs also have gaps, so the values cannot be
	/// produced by adding an offset to a Code number.
	/// </summary>
	public const uint Code036 = 41u;

	public const uint Code037 = 42u;

	public const uint Code038 = 43u;

	public const uint Code039 = 44u;

	public const uint Code040 = 45u;

	public const uint Code041 = 46u;

	public const uint Code042 = 47u;

	public const uint Code043 = 48u;

	public const uint Code044 = 49u;

	public const uint Code045 = 66u;

	public const uint Code046 = 67u;

	public const uint Code047 = 68u;

	public const uint Code048 = 69u;

	public const uint Code049 = 70u;

	public const uint Code050 = 71u;

	public const uint Code051 = 72u;

	public const uint Code052 = 73u;

	public const uint Code053 = 74u;

	public const uint Code054 = 75u;

	public const uint Code055 = 76u;

	public const uint Code056 = 77u;

	public const uint Code057 = 78u;

	public const uint Code058 = 79u;

	public const uint Code059 = 80u;

	public const uint Code060 = 81u;

	public const uint Code061 = 82u;

	public const uint Code062 = 83u;

	public const uint Code063 = 84u;

	public const uint Code064 = 85u;

	public const uint Code065 = 86u;

	public const uint Code066 = 87u;

	public const uint Code067 = 88u;

	public const uint Code068 = 89u;

	public const uint Code069 = 90u;

	public const uint Code070 = 91u;

	public const uint Code071 = 92u;

	public const uint Code072 = 93u;

	public const uint Code073 = 94u;

	/// <summary>
	/// Code074 and Code075 are both 97 and cannot be told apart at run time.
	/// </summary>
	public const uint Code074 = 97u;

	public const uint Code075 = 97u;

	/// <summary>
	/// This block restarts at 50 and fills 50–65, which the earlier Code run left open. The
	/// numbering of the names does not follow value order.
	/// </summary>
	public const uint Code076 = 50u;

	public const uint Code077 = 51u;

	public const uint Code078 = 52u;

	public const uint Code079 = 53u;

	public const uint Code080 = 54u;

	public const uint Code081 = 55u;

	public const uint Code082 = 56u;

	public const uint Code083 = 57u;

	public const uint Code084 = 58u;

	public const uint Code085 = 59u;

	public const uint Code086 = 60u;

	public const uint Code087 = 61u;

	public const uint Code088 = 62u;

	public const uint Code089 = 63u;

	public const uint Code090 = 64u;

	public const uint Code091 = 65u;

	public const uint Code092 = 95u;

	public const uint Code093 = 96u;

	public const uint Code094 = 98u;

	public const uint Code095 = 99u;

	public const uint Code096 = 100u;

	public const uint Code097 = 101u;

	public const uint Code098 = 102u;

	public const uint Code099 = 103u;

	public const uint Code100 = 104u;

	public const uint Code101 = 105u;

	public const uint Code102 = 106u;

	public const uint Code103 = 107u;

	public const uint Code104 = 108u;

	public const uint Code105 = 109u;

	public const uint Code106 = 110u;

	public const uint Code107 = 111u;

	public const uint Code108 = 112u;

	public const uint Code109 = 113u;

	public const uint Code110 = 114u;

	public const uint Code111 = 115u;

	public const uint Code112 = 116u;

	public const uint Code113 = 117u;

	public const uint Code114 = 118u;

	public const uint Code115 = 119u;

	public const uint Code116 = 120u;

	public const uint Code117 = 121u;

	public const uint Code118 = 122u;

	public const uint Code119 = 123u;

	public const uint Code120 = 124u;

	public const uint Code121 = 125u;

	public const uint Code122 = 126u;

	public const uint Code123 = 127u;

	public const uint Code124 = 128u;

	public const uint Code125 = 129u;

	public const uint Code126 = 130u;

	public const uint Code127 = 131u;

	public const uint Code128 = 132u;

	public const uint Code129 = 133u;

	public const uint Code130 = 134u;

	public const uint Code131 = 135u;

	public const uint Code132 = 136u;

	public const uint Code133 = 137u;

	public const uint Code134 = 138u;

	public const uint Code135 = 139u;

	public const uint Code136 = 140u;

	public const uint Code137 = 141u;

	public const uint Code138 = 142u;

	public const uint Code139 = 143u;

	public const uint Code140 = 144u;

	public const uint Code141 = 145u;

	/// <summary>
	/// The 4096 block (0x1000 upward) has gaps after 4111, 4135 and 4163. Code154 and Code155
	/// repeat the values of Code152 and Code153.
	/// </summary>
	public const uint Code142 = 4096u;

	public const uint Code143 = 4097u;

	public const uint Code144 = 4098u;

	public const uint Code145 = 4099u;

	public const uint Code146 = 4100u;

	public const uint Code147 = 4101u;

	public const uint Code148 = 4102u;

	public const uint Code149 = 4103u;

	public const uint Code150 = 4104u;

	public const uint Code151 = 4105u;

	public const uint Code152 = 4106u;

	public const uint Code153 = 4107u;

	public const uint Code154 = 4106u;

	public const uint Code155 = 4107u;

	public const uint Code156 = 4108u;

	public const uint Code157 = 4109u;

	public const uint Code158 = 4110u;

	public const uint Code159 = 4111u;

	public const uint Code160 = 4114u;

	public const uint Code161 = 4115u;

	public const uint Code162 = 4116u;

	public const uint Code163 = 4117u;

	public const uint Code164 = 4118u;

	public const uint Code165 = 4119u;

	public const uint Code166 = 4120u;

	public const uint Code167 = 4121u;

	public const uint Code168 = 4122u;

	public const uint Code169 = 4123u;

	public const uint Code170 = 4124u;

	public const uint Code171 = 4125u;

	public const uint Code172 = 4126u;

	public const uint Code173 = 4127u;

	public const uint Code174 = 4128u;

	public const uint Code175 = 4129u;

	public const uint Code176 = 4130u;

	public const uint Code177 = 4131u;

	public const uint Code178 = 4132u;

	public const uint Code179 = 4133u;

	public const uint Code180 = 4134u;

	public const uint Code181 = 4135u;

	public const uint Code182 = 4158u;

	public const uint Code183 = 4159u;

	public const uint Code184 = 4160u;

	public const uint Code185 = 4161u;

	public const uint Code186 = 4162u;

	public const uint Code187 = 4163u;

	public const uint Code188 = 4168u;

	public const uint Code189 = 4169u;

	public const uint Code190 = 4170u;

	public const uint Code191 = 4171u;

	/// <summary>
	/// A dense run from 8192 to 8215 (0x2000 upward). StateSlot05, StateSlot70 and StateSlot80 hold
	/// 8195, 8193 and 8196, which equal Code195, Code193 and Code196.
	/// </summary>
	public const uint Code192 = 8192u;

	public const uint Code193 = 8193u;

	public const uint Code194 = 8194u;

	public const uint Code195 = 8195u;

	public const uint Code196 = 8196u;

	public const uint Code197 = 8197u;

	public const uint Code198 = 8198u;

	public const uint Code199 = 8199u;

	public const uint Code200 = 8200u;

	public const uint Code201 = 8201u;

	public const uint Code202 = 8202u;

	public const uint Code203 = 8203u;

	public const uint Code204 = 8204u;

	public const uint Code205 = 8205u;

	public const uint Code206 = 8206u;

	public const uint Code207 = 8207u;

	public const uint Code208 = 8208u;

	public const uint Code209 = 8209u;

	public const uint Code210 = 8210u;

	public const uint Code211 = 8211u;

	public const uint Code212 = 8212u;

	public const uint Code213 = 8213u;

	public const uint Code214 = 8214u;

	public const uint Code215 = 8215u;

	/// <summary>
	/// An int placed among the uint codes. Comparing it with a uint promotes both operands to long,
	/// so the values still compare numerically.
	/// </summary>
	public const int Flag060 = 231;

	public const uint Code216 = 995u;

	public const uint Code217 = 996u;

	public const uint Code218 = 997u;

	public const uint Code219 = 234u;

	public const uint Code220 = 0u;

	public const uint Code221 = 6u;

	public const uint Code222 = 8u;

	public const uint Code223 = 1784u;

	public const uint Code224 = 1816u;

	public const uint Code225 = 122u;

	public const uint Code226 = 38u;

	public const int Flag061 = 0;

	public const int Flag062 = 2;

	public const int Flag063 = 0;

	public const int Flag064 = 1;

	/// <summary>
	/// 536870919 = 536870912 + 7, that is, Flag007's bit with 7 in the low bits. The next two are
	/// the same high bit plus 11 and plus 5.
	/// </summary>
	public const uint Code227 = 536870919u;

	public const uint Code228 = 536870923u;

	public const uint Code229 = 536870917u;

	/// <summary>
	/// Small negative ints. As two's-complement patterns they have almost every bit set, so they
	/// are not usable as bit masks.
	/// </summary>
	public const int Flag065 = -20;

	public const int Flag066 = -6;

	public const int Flag067 = -8;

	public const int Flag068 = -12;

	public const int Flag069 = -16;

	public const int Flag070 = -21;

	public const int Flag071 = -4;

	/// <summary>
	/// Small uints with repeated values, for example Code231, Code234 and Code237 are all 1, and
	/// Code235 and Code239 are both 8.
	/// </summary>
	public const uint Code230 = 0u;

	public const uint Code231 = 1u;

	public const uint Code232 = 2u;

	public const uint Code233 = 4u;

	public const uint Code234 = 1u;

	public const uint Code235 = 8u;

	public const uint Code236 = 2u;

	public const uint Code237 = 1u;

	public const uint Code238 = 0u;

	public const uint Code239 = 8u;

	public const uint Code240 = 32u;

	/// <summary>
	/// An IntPtr cannot be a C# const, so this is a static field. It holds -3 at native pointer
	/// width, and IntPtr == compares it by value.
	/// </summary>
	public static IntPtr ScratchNativeInt = new IntPtr(-3);

	/// <summary>
	/// Unlike the consts above, these static fields are neither const nor readonly. Any code in the
	/// assembly can assign them, and readers see the current value rather than the initializer.
	/// </summary>
	public static int StateSlot01 = 56;

	public static int StateSlot02 = 67;

	public static int StateSlot03 = 80;

	public static int StateSlot04 = 43;

	public static int StateSlot05 = 8195;

	public static int StateSlot06 = 13;

	public static int StateSlot07 = 36;

	public static int StateSlot08 = 68;

	public static int StateSlot09 = 45;

	public static int StateSlot10 = 83;

	/// <summary>
	/// Takes the value of the const Flag034 (32) when the type initializes. StateSlot27 gets the
	/// same 32, so the two fields start out equal.
	/// </summary>
	public static int StateSlot11 = Flag034;

	public static int StateSlot12 = Flag033;

	public static int StateSlot13 = 21;

	public static int StateSlot14 = 10;

	public static int StateSlot15 = 11;

	public static int StateSlot16 = 38;

	public static int StateSlot17 = 61;

	public static int StateSlot18 = 59;

	public static int StateSlot19 = 71;

	public static int StateSlot20 = 54;

	public static int StateSlot21 = 28;

	public static int StateSlot22 = 57;

	public static int StateSlot23 = 47;

	public static int StateSlot24 = 34;

	public static int StateSlot25 = 92;

	public static int StateSlot26 = 30;

	public static int StateSlot27 = Flag034;

	public static int StateSlot28 = 49;

	public static int StateSlot29 = 52;

	public static int StateSlot30 = 78;

	public static int StateSlot31 = 14;

	public static int StateSlot32 = 37;

	public static int StateSlot33 = 69;

	public static int StateSlot34 = 46;

	public static int StateSlot35 = 84;

	public static int StateSlot36 = 33;

	public static int StateSlot37 = 17;

	public static int StateSlot38 = 12;

	public static int StateSlot39 = 39;

	public static int StateSlot40 = Flag056;

	public static int StateSlot41 = 62;

	public static int StateSlot42 = 60;

	public static int StateSlot43 = 15;

	public static int StateSlot44 = 72;

	public static int StateSlot45 = 55;

	public static int StateSlot46 = 29;

	public static int StateSlot47 = 58;

	public static int StateSlot48 = 48;

	public static int StateSlot49 = 35;

	public static int StateSlot50 = 31;

	/// <summary>
	/// Starts at 33, the same as StateSlot36. Equal starting values stay equal only until one of
	/// them is assigned.
	/// </summary>
	public static int StateSlot51 = 33;

	public static int StateSlot52 = 51;

	public static int StateSlot53 = 50;

	public static int StateSlot54 = 53;

	public static int StateSlot55 = 79;

	public static int StateSlot56 = 20;

	public static int StateSlot57 = 42;

	public static int StateSlot58 = 22;

	public static int StateSlot59 = 94;

	public static int StateSlot60 = 82;

	public static int StateSlot61 = 95;

	public static int StateSlot62 = 87;

	public static int StateSlot63 = 40;

	public static int StateSlot64 = Flag057;

	public static int StateSlot65 = 19;

	public static int StateSlot66 = 91;

	public static int StateSlot67 = 75;

	public static int StateSlot68 = 63;

	public static int StateSlot69 = 41;

	public static int StateSlot70 = 8193;

	public static int StateSlot71 = Flag040;

	public static int StateSlot72 = 81;

	public static int StateSlot73 = 44;

	public static int StateSlot74 = 89;

	public static int StateSlot75 = 70;

	public static int StateSlot76 = Flag042;

	public static int StateSlot77 = 73;

	public static int StateSlot78 = 88;

	/// <summary>
	/// An ordinary mutable static int like its neighbors, starting at 23.
	/// </summary>
	public static int SwapButton = 23;

	public static int StateSlot80 = 8196;

	public static int StateSlot81 = 86;

	public static int StateSlot82 = 76;

	public static int StateSlot83 = 77;

	/// <summary>
	/// The remaining uint fields are also assignable statics rather than consts, starting at 2, 0,
	/// 1 and 3.
	/// </summary>
	public static uint MapVkToChar = 2u;

	public static uint ScratchUInt02 = 0u;

	public static uint ScratchUInt03 = 1u;

	public static uint ScratchUInt04 = 3u;
}
