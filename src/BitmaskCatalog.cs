/*
 * Holds a flat catalogue of named integer values and performs no computation of its own. The int
 * constants are mostly single-bit masks with a few multi-bit combinations, and the uint constants
 * are runs of small codes plus blocks starting at 4096 and 8192. Because const members are
 * compiled into each caller, changing one means rebuilding every assembly that uses it. The
 * non-const static fields near the end are read at run time, are shared process-wide, and can be
 * reassigned by any code, since every member is public.
 */
using System;

/// <summary>
/// No member checks or combines any other member, so what a value means depends entirely on the
/// code that reads it.
/// </summary>
class BitmaskCatalog {

    /// <summary>
    /// A nested static class holding four int constants apart from the main list; callers write
    /// BitmaskCatalog.LimitValues.Name, and as consts these are inlined at each use site.
    /// </summary>
    public static class LimitValues {
        public const int LimitValue01 = 2;
        public const int LimitValue02 = 0;
        public const int LimitValue03 = 11;
        public const int LimitValue04 = 721342;
    }
    /* Fields */
    public const int IntConstant001 = 255;
    /// <summary>
    /// Together with 255 above (0xFF, the low eight bits set), this 8 and the 7 that follows are
    /// small plain values, not high bits; 7 is 0b111, so for example 13 &amp; 7 gives 5.
    /// </summary>
    public const int IntConstant002 = 8;
    public const int IntConstant003 = 7;
    /// <summary>
    /// Zero, so ANDing a value with it always yields 0 and ORing it in changes nothing.
    /// </summary>
    public const int IntConstant004 = 0;
    /// <summary>
    /// int.MinValue, which as a two's complement int has only bit 31 set; constants 005 to 021 step
    /// down one bit at a time from bit 31 to bit 16, except 013, which combines two bits.
    /// </summary>
    public const int IntConstant005 = -2147483648;
    public const int IntConstant006 = 1073741824;
    public const int IntConstant007 = 536870912;
    public const int IntConstant008 = 268435456;
    public const int IntConstant009 = 134217728;
    public const int IntConstant010 = 67108864;
    public const int IntConstant011 = 33554432;
    public const int IntConstant012 = 16777216;
    /// <summary>
    /// Not a single bit: 12582912 is 8388608 + 4194304, bits 23 and 22, the next two constants. So
    /// (v &amp; IntConstant013) == IntConstant013 requires both bits to be set, while a nonzero
    /// result requires only one.
    /// </summary>
    public const int IntConstant013 = 12582912;
    public const int IntConstant014 = 8388608;
    public const int IntConstant015 = 4194304;
    public const int IntConstant016 = 2097152;
    public const int IntConstant017 = 1048576;
    public const int IntConstant018 = 524288;
    public const int IntConstant019 = 262144;
    public const int IntConstant020 = 131072;
    public const int IntConstant021 = 65536;
    /// <summary>
    /// Equal to IntConstant020 (131072, bit 17), just as the next line equals IntConstant021
    /// (65536, bit 16). Because the values match, a switch over an int cannot use both names as
    /// separate case labels, and any value matching one also matches the other.
    /// </summary>
    public const int IntConstant022 = 131072;
    public const int IntConstant023 = 65536;
    /// <summary>
    /// Zero, like IntConstant004; 025 and 026 below reuse bit 29 and bit 18 from the run above.
    /// </summary>
    public const int IntConstant024 = 0;
    public const int IntConstant025 = 536870912;
    public const int IntConstant026 = 262144;
    /// <summary>
    /// 13565952 is 0xCF0000: bits 16 to 19 plus 22 and 23 (65536 + 131072 + 262144 + 524288 +
    /// 4194304 + 8388608), with bits 20 and 21 clear. So v &amp; IntConstant027 keeps only those
    /// six bits of the third byte.
    /// </summary>
    public const int IntConstant027 = 13565952;
    /// <summary>
    /// -2138570752 is int.MinValue + 8912896, that is bit 31 plus 8388608 (bit 23) plus 524288 (bit
    /// 19). It is negative only because bit 31 is set, so tests on it belong with &amp; and
    /// equality, not with &lt; or &gt;.
    /// </summary>
    public const int IntConstant028 = -2138570752;
    public const int IntConstant029 = 1073741824;
    /// <summary>
    /// Constants 030 to 048 are single bits again but ascend from bit 0; bits 1, 11 and 15 (2, 2048
    /// and 32768) do not appear, and zeros sit at 041, 043 and 045.
    /// </summary>
    public const int IntConstant030 = 1;
    public const int IntConstant031 = 4;
    public const int IntConstant032 = 8;
    public const int IntConstant033 = 16;
    public const int IntConstant034 = 32;
    public const int IntConstant035 = 64;
    public const int IntConstant036 = 128;
    public const int IntConstant037 = 256;
    public const int IntConstant038 = 512;
    public const int IntConstant039 = 1024;
    public const int IntConstant040 = 4096;
    /// <summary>
    /// A zero entry: OR-ing it with other flags leaves them unchanged, and (v &amp; IntConstant041)
    /// != 0 is never true.
    /// </summary>
    public const int IntConstant041 = 0;
    public const int IntConstant042 = 8192;
    public const int IntConstant043 = 0;
    public const int IntConstant044 = 16384;
    public const int IntConstant045 = 0;
    public const int IntConstant046 = 65536;
    public const int IntConstant047 = 131072;
    public const int IntConstant048 = 262144;
    /// <summary>
    /// 768 is 512 + 256, bits 9 and 8, the values of IntConstant038 and IntConstant037.
    /// </summary>
    public const int IntConstant049 = 768;
    /// <summary>
    /// 392 is 256 + 128 + 8, bits 8, 7 and 3; for v = 393 (392 | 1), v &amp; 392 still equals 392,
    /// so a full-match test passes even with the extra bit.
    /// </summary>
    public const int IntConstant050 = 392;
    /// <summary>
    /// Constants 051 to 054 resume single bits at 19, 20, 22 and 27.
    /// </summary>
    public const int IntConstant051 = 524288;
    public const int IntConstant052 = 1048576;
    public const int IntConstant053 = 4194304;
    public const int IntConstant054 = 134217728;
    /// <summary>
    /// Constants 055 to 058 are plain small values, and 059 repeats int.MinValue exactly as
    /// IntConstant005 does, so both names denote bit 31.
    /// </summary>
    public const int IntConstant055 = 1;
    public const int IntConstant056 = 18;
    public const int IntConstant057 = 74;
    public const int IntConstant058 = 1024;
    public const int IntConstant059 = -2147483648;
    /// <summary>
    /// The uint run goes 1 to 6, jumps to 10, then climbs by one with gaps; a caller looping over a
    /// numeric range cannot assume every integer in it has a name here.
    /// </summary>
    public const uint UintConstant001 = 1u;
    public const uint UintConstant002 = 2u;
    public const uint UintConstant003 = 3u;
    public const uint UintConstant004 = 4u;
    public const uint UintConstant005 = 5u;
    public const uint UintConstant006 = 6u;
    public const uint UintConstant007 = 10u;
    public const uint UintConstant008 = 11u;
    public const uint UintConstant009 = 12u;
    public const uint UintConstant010 = 13u;
    public const uint UintConstant011 = 14u;
    public const uint UintConstant012 = 15u;
    public const uint UintConstant013 = 16u;
    public const uint UintConstant014 = 17u;
    public const uint UintConstant015 = 18u;
    public const uint UintConstant016 = 19u;
    public const uint UintConstant017 = 20u;
    public const uint UintConstant018 = 21u;
    public const uint UintConstant019 = 22u;
    public const uint UintConstant020 = 23u;
    public const uint UintConstant021 = 24u;
    public const uint UintConstant022 = 25u;
    public const uint UintConstant023 = 26u;
    public const uint UintConstant024 = 27u;
    public const uint UintConstant025 = 28u;
    public const uint UintConstant026 = 29u;
    public const uint UintConstant027 = 30u;
    public const uint UintConstant028 = 31u;
    public const uint UintConstant029 = 32u;
    public const uint UintConstant030 = 33u;
    public const uint UintConstant031 = 34u;
    public const uint UintConstant032 = 35u;
    public const uint UintConstant033 = 36u;
    public const uint UintConstant034 = 37u;
    public const uint UintConstant035 = 38u;
    /// <summary>
    /// Skips 39 and 40 after 38; the run continues from 41 to 49 and then jumps to 66.
    /// </summary>
    public const uint UintConstant036 = 41u;
    public const uint UintConstant037 = 42u;
    public const uint UintConstant038 = 43u;
    public const uint UintConstant039 = 44u;
    public const uint UintConstant040 = 45u;
    public const uint UintConstant041 = 46u;
    public const uint UintConstant042 = 47u;
    public const uint UintConstant043 = 48u;
    public const uint UintConstant044 = 49u;
    public const uint UintConstant045 = 66u;
    public const uint UintConstant046 = 67u;
    public const uint UintConstant047 = 68u;
    public const uint UintConstant048 = 69u;
    public const uint UintConstant049 = 70u;
    public const uint UintConstant050 = 71u;
    public const uint UintConstant051 = 72u;
    public const uint UintConstant052 = 73u;
    public const uint UintConstant053 = 74u;
    public const uint UintConstant054 = 75u;
    public const uint UintConstant055 = 76u;
    public const uint UintConstant056 = 77u;
    public const uint UintConstant057 = 78u;
    public const uint UintConstant058 = 79u;
    public const uint UintConstant059 = 80u;
    public const uint UintConstant060 = 81u;
    public const uint UintConstant061 = 82u;
    public const uint UintConstant062 = 83u;
    public const uint UintConstant063 = 84u;
    public const uint UintConstant064 = 85u;
    public const uint UintConstant065 = 86u;
    public const uint UintConstant066 = 87u;
    public const uint UintConstant067 = 88u;
    public const uint UintConstant068 = 89u;
    public const uint UintConstant069 = 90u;
    public const uint UintConstant070 = 91u;
    public const uint UintConstant071 = 92u;
    public const uint UintConstant072 = 93u;
    public const uint UintConstant073 = 94u;
    /// <summary>
    /// This constant and the next are both 97, and 50 to 65 follow them, so declaration order is
    /// not numeric order in this stretch.
    /// </summary>
    public const uint UintConstant074 = 97u;
    public const uint UintConstant075 = 97u;
    public const uint UintConstant076 = 50u;
    public const uint UintConstant077 = 51u;
    public const uint UintConstant078 = 52u;
    public const uint UintConstant079 = 53u;
    public const uint UintConstant080 = 54u;
    public const uint UintConstant081 = 55u;
    public const uint UintConstant082 = 56u;
    public const uint UintConstant083 = 57u;
    public const uint UintConstant084 = 58u;
    public const uint UintConstant085 = 59u;
    public const uint UintConstant086 = 60u;
    public const uint UintConstant087 = 61u;
    public const uint UintConstant088 = 62u;
    public const uint UintConstant089 = 63u;
    public const uint UintConstant090 = 64u;
    public const uint UintConstant091 = 65u;
    /// <summary>
    /// 95 and 96 fill the slot between 94 and 97 above, and 98 to 145 then run with no gap.
    /// </summary>
    public const uint UintConstant092 = 95u;
    public const uint UintConstant093 = 96u;
    public const uint UintConstant094 = 98u;
    public const uint UintConstant095 = 99u;
    public const uint UintConstant096 = 100u;
    public const uint UintConstant097 = 101u;
    public const uint UintConstant098 = 102u;
    public const uint UintConstant099 = 103u;
    public const uint UintConstant100 = 104u;
    public const uint UintConstant101 = 105u;
    public const uint UintConstant102 = 106u;
    public const uint UintConstant103 = 107u;
    public const uint UintConstant104 = 108u;
    public const uint UintConstant105 = 109u;
    public const uint UintConstant106 = 110u;
    public const uint UintConstant107 = 111u;
    public const uint UintConstant108 = 112u;
    public const uint UintConstant109 = 113u;
    public const uint UintConstant110 = 114u;
    public const uint UintConstant111 = 115u;
    public const uint UintConstant112 = 116u;
    public const uint UintConstant113 = 117u;
    public const uint UintConstant114 = 118u;
    public const uint UintConstant115 = 119u;
    public const uint UintConstant116 = 120u;
    public const uint UintConstant117 = 121u;
    public const uint UintConstant118 = 122u;
    public const uint UintConstant119 = 123u;
    public const uint UintConstant120 = 124u;
    public const uint UintConstant121 = 125u;
    public const uint UintConstant122 = 126u;
    public const uint UintConstant123 = 127u;
    public const uint UintConstant124 = 128u;
    public const uint UintConstant125 = 129u;
    public const uint UintConstant126 = 130u;
    public const uint UintConstant127 = 131u;
    public const uint UintConstant128 = 132u;
    public const uint UintConstant129 = 133u;
    public const uint UintConstant130 = 134u;
    public const uint UintConstant131 = 135u;
    public const uint UintConstant132 = 136u;
    public const uint UintConstant133 = 137u;
    public const uint UintConstant134 = 138u;
    public const uint UintConstant135 = 139u;
    public const uint UintConstant136 = 140u;
    public const uint UintConstant137 = 141u;
    public const uint UintConstant138 = 142u;
    public const uint UintConstant139 = 143u;
    public const uint UintConstant140 = 144u;
    public const uint UintConstant141 = 145u;
    /// <summary>
    /// A second block begins at 4096 (bit 12). Every value from here to 4171 is 4096 plus a small
    /// offset, so value - 4096 recovers the offset; for example, 4107 - 4096 = 11.
    /// </summary>
    public const uint UintConstant142 = 4096u;
    public const uint UintConstant143 = 4097u;
    public const uint UintConstant144 = 4098u;
    public const uint UintConstant145 = 4099u;
    public const uint UintConstant146 = 4100u;
    public const uint UintConstant147 = 4101u;
    public const uint UintConstant148 = 4102u;
    public const uint UintConstant149 = 4103u;
    public const uint UintConstant150 = 4104u;
    public const uint UintConstant151 = 4105u;
    public const uint UintConstant152 = 4106u;
    public const uint UintConstant153 = 4107u;
    /// <summary>
    /// 4106 and 4107 appear again after the same values on the two lines above, so UintConstant154
    /// equals 152 and 155 equals 153; the run then resumes at 4108.
    /// </summary>
    public const uint UintConstant154 = 4106u;
    public const uint UintConstant155 = 4107u;
    public const uint UintConstant156 = 4108u;
    public const uint UintConstant157 = 4109u;
    public const uint UintConstant158 = 4110u;
    public const uint UintConstant159 = 4111u;
    /// <summary>
    /// 4112 and 4113 have no name; the run jumps from 4111 to 4114.
    /// </summary>
    public const uint UintConstant160 = 4114u;
    public const uint UintConstant161 = 4115u;
    public const uint UintConstant162 = 4116u;
    public const uint UintConstant163 = 4117u;
    public const uint UintConstant164 = 4118u;
    public const uint UintConstant165 = 4119u;
    public const uint UintConstant166 = 4120u;
    public const uint UintConstant167 = 4121u;
    public const uint UintConstant168 = 4122u;
    public const uint UintConstant169 = 4123u;
    public const uint UintConstant170 = 4124u;
    public const uint UintConstant171 = 4125u;
    public const uint UintConstant172 = 4126u;
    public const uint UintConstant173 = 4127u;
    public const uint UintConstant174 = 4128u;
    public const uint UintConstant175 = 4129u;
    public const uint UintConstant176 = 4130u;
    public const uint UintConstant177 = 4131u;
    public const uint UintConstant178 = 4132u;
    public const uint UintConstant179 = 4133u;
    public const uint UintConstant180 = 4134u;
    public const uint UintConstant181 = 4135u;
    /// <summary>
    /// Jumps from 4135 to 4158, covers 4158 to 4163, then after another gap covers 4168 to 4171.
    /// </summary>
    public const uint UintConstant182 = 4158u;
    public const uint UintConstant183 = 4159u;
    public const uint UintConstant184 = 4160u;
    public const uint UintConstant185 = 4161u;
    public const uint UintConstant186 = 4162u;
    public const uint UintConstant187 = 4163u;
    public const uint UintConstant188 = 4168u;
    public const uint UintConstant189 = 4169u;
    public const uint UintConstant190 = 4170u;
    public const uint UintConstant191 = 4171u;
    /// <summary>
    /// A third block at 8192 (bit 13) runs from 8192 to 8215 with no gaps or repeats, so value -
    /// 8192 spans 0 to 23.
    /// </summary>
    public const uint UintConstant192 = 8192u;
    public const uint UintConstant193 = 8193u;
    public const uint UintConstant194 = 8194u;
    public const uint UintConstant195 = 8195u;
    public const uint UintConstant196 = 8196u;
    public const uint UintConstant197 = 8197u;
    public const uint UintConstant198 = 8198u;
    public const uint UintConstant199 = 8199u;
    public const uint UintConstant200 = 8200u;
    public const uint UintConstant201 = 8201u;
    public const uint UintConstant202 = 8202u;
    public const uint UintConstant203 = 8203u;
    public const uint UintConstant204 = 8204u;
    public const uint UintConstant205 = 8205u;
    public const uint UintConstant206 = 8206u;
    public const uint UintConstant207 = 8207u;
    public const uint UintConstant208 = 8208u;
    public const uint UintConstant209 = 8209u;
    public const uint UintConstant210 = 8210u;
    public const uint UintConstant211 = 8211u;
    public const uint UintConstant212 = 8212u;
    public const uint UintConstant213 = 8213u;
    public const uint UintConstant214 = 8214u;
    public const uint UintConstant215 = 8215u;
    /// <summary>
    /// An int declared among the uint constants; in C#, int combined with uint in arithmetic
    /// promotes both to long, so casts are needed where a uint result is expected.
    /// </summary>
    public const int IntConstant060 = 231;
    public const uint UintConstant216 = 995u;
    public const uint UintConstant217 = 996u;
    public const uint UintConstant218 = 997u;
    public const uint UintConstant219 = 234u;
    public const uint UintConstant220 = 0u;
    public const uint UintConstant221 = 6u;
    public const uint UintConstant222 = 8u;
    public const uint UintConstant223 = 1784u;
    public const uint UintConstant224 = 1816u;
    public const uint UintConstant225 = 122u;
    public const uint UintConstant226 = 38u;
    public const int IntConstant061 = 0;
    public const int IntConstant062 = 2;
    public const int IntConstant063 = 0;
    public const int IntConstant064 = 1;
    /// <summary>
    /// 536870919 is 536870912 (bit 29, the same as IntConstant007) plus 7, and the next two are bit
    /// 29 plus 11 and plus 5. So v &amp; 536870912 is nonzero for all three, and v &amp; 0xFF gives
    /// back 7, 11 or 5.
    /// </summary>
    public const uint UintConstant227 = 536870919u;
    public const uint UintConstant228 = 536870923u;
    public const uint UintConstant229 = 536870917u;
    /// <summary>
    /// Negative ints; assigning them to a uint needs an explicit cast, which in an unchecked
    /// context wraps, so (uint)-4 becomes 4294967292.
    /// </summary>
    public const int IntConstant065 = -20;
    public const int IntConstant066 = -6;
    public const int IntConstant067 = -8;
    public const int IntConstant068 = -12;
    public const int IntConstant069 = -16;
    public const int IntConstant070 = -21;
    public const int IntConstant071 = -4;
    /// <summary>
    /// Small values with repeats: 0 at 230 and 238, 1 at 231, 234 and 237, 2 at 232 and 236, and 8
    /// at 235 and 239. Code comparing a value against these cannot tell which of the equal names
    /// was meant.
    /// </summary>
    public const uint UintConstant230 = 0u;
    public const uint UintConstant231 = 1u;
    public const uint UintConstant232 = 2u;
    public const uint UintConstant233 = 4u;
    public const uint UintConstant234 = 1u;
    public const uint UintConstant235 = 8u;
    public const uint UintConstant236 = 2u;
    public const uint UintConstant237 = 1u;
    public const uint UintConstant238 = 0u;
    public const uint UintConstant239 = 8u;
    public const uint UintConstant240 = 32u;
    /// <summary>
    /// From here on the fields are not const: they get values when the type initializer runs, can
    /// be reassigned at run time, and every reader in the process sees the current value. nint is
    /// pointer-sized, 32 or 64 bits, and -3 fits either width.
    /// </summary>
    public static nint StateNativeInt = (nint)(-3);
    public static int StateInt001 = 56;
    public static int StateInt002 = 67;
    public static int StateInt003 = 80;
    public static int StateInt004 = 43;
    /// <summary>
    /// 8195 equals UintConstant195, and StateInt070 (8193) and StateInt080 (8196) likewise match
    /// values in the 8192 block, though these fields are int and those constants are uint.
    /// </summary>
    public static int StateInt005 = 8195;
    public static int StateInt006 = 13;
    public static int StateInt007 = 36;
    public static int StateInt008 = 68;
    public static int StateInt009 = 45;
    public static int StateInt010 = 83;
    /// <summary>
    /// Seeded from IntConstant034 (32); the const is fixed at compile time, so later writes to this
    /// field never affect IntConstant034 or any other field seeded from it.
    /// </summary>
    public static int StateInt011 = IntConstant034;
    public static int StateInt012 = IntConstant033;
    public static int StateInt013 = 21;
    public static int StateInt014 = 10;
    public static int StateInt015 = 11;
    public static int StateInt016 = 38;
    public static int StateInt017 = 61;
    public static int StateInt018 = 59;
    public static int StateInt019 = 71;
    public static int StateInt020 = 54;
    public static int StateInt021 = 28;
    public static int StateInt022 = 57;
    public static int StateInt023 = 47;
    public static int StateInt024 = 34;
    public static int StateInt025 = 92;
    public static int StateInt026 = 30;
    public static int StateInt027 = IntConstant034;
    public static int StateInt028 = 49;
    public static int StateInt029 = 52;
    public static int StateInt030 = 78;
    public static int StateInt031 = 14;
    public static int StateInt032 = 37;
    public static int StateInt033 = 69;
    public static int StateInt034 = 46;
    public static int StateInt035 = 84;
    public static int StateInt036 = 33;
    public static int StateInt037 = 17;
    public static int StateInt038 = 12;
    public static int StateInt039 = 39;
    /// <summary>
    /// Copies IntConstant056 (18). The other fields seeded from constants are StateInt011 and
    /// StateInt027 (32), StateInt012 (16), StateInt064 (74), StateInt071 (4096) and StateInt076
    /// (8192).
    /// </summary>
    public static int StateInt040 = IntConstant056;
    public static int StateInt041 = 62;
    public static int StateInt042 = 60;
    public static int StateInt043 = 15;
    public static int StateInt044 = 72;
    public static int StateInt045 = 55;
    public static int StateInt046 = 29;
    public static int StateInt047 = 58;
    public static int StateInt048 = 48;
    public static int StateInt049 = 35;
    public static int StateInt050 = 31;
    /// <summary>
    /// Starts at 33, like StateInt036, just as StateInt011 and StateInt027 both start at 32; these
    /// are still separate storage, so writing one leaves the other as it was.
    /// </summary>
    public static int StateInt051 = 33;
    public static int StateInt052 = 51;
    public static int StateInt053 = 50;
    public static int StateInt054 = 53;
    public static int StateInt055 = 79;
    public static int StateInt056 = 20;
    public static int StateInt057 = 42;
    public static int StateInt058 = 22;
    public static int StateInt059 = 94;
    public static int StateInt060 = 82;
    public static int StateInt061 = 95;
    public static int StateInt062 = 87;
    public static int StateInt063 = 40;
    public static int StateInt064 = IntConstant057;
    public static int StateInt065 = 19;
    public static int StateInt066 = 91;
    public static int StateInt067 = 75;
    public static int StateInt068 = 63;
    public static int StateInt069 = 41;
    public static int StateInt070 = 8193;
    public static int StateInt071 = IntConstant040;
    public static int StateInt072 = 81;
    public static int StateInt073 = 44;
    public static int StateInt074 = 89;
    public static int StateInt075 = 70;
    public static int StateInt076 = IntConstant042;
    public static int StateInt077 = 73;
    public static int StateInt078 = 88;
    public static int StateInt079 = 23;
    public static int StateInt080 = 8196;
    public static int StateInt081 = 86;
    public static int StateInt082 = 76;
    public static int StateInt083 = 77;
    /// <summary>
    /// The four uint fields start at 2, 0, 1 and 3, holding each of 0 to 3 once at start-up;
    /// nothing in this class keeps that true after any of them is written.
    /// </summary>
    public static uint StateUint001 = 2u;
    public static uint StateUint002 = 0u;
    public static uint StateUint003 = 1u;
    /// <summary>
    /// The empty static constructor after this field makes the runtime run all these initializers
    /// just before the first access to a non-const static member, or before the first instance is
    /// created, rather than at an earlier point the runtime might choose.
    /// </summary>
    public static uint StateUint004 = 3u;
    /* Constructors */
    static BitmaskCatalog() {}
}
