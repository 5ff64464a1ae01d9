/// <summary>
/// Classifies a ushort code b under a ushort kind a by sending b to one of several nested lookup
/// classes, each of which tests b against fixed ranges or lists of values. IsPrimary and
/// IsSecondary choose the table from the kind: kind 1 uses HexSymbolSet, kind 2 ExtendedSet, kind 5
/// SymbolSet and kind 12 WideSet. Kind 9 counts as secondary for any b, and every other kind gives
/// false. IsPrimaryOrSecondary combines the two, while IsLowCode, IsHighCode and IsCompositeCode
/// look only at the kind. Every method is static and keeps no state, so calls need no set-up or
/// ordering.
/// </summary>
internal class CharacterClassifier {

	/// <summary>
	/// Kind values passed as the first argument of IsPrimary, IsSecondary and IsSpecialPair;
	/// IsSecondary also names kinds 3 and 4 as bare literals, and both give false.
	/// </summary>
	public const ushort KindOne = 1;
	public const ushort KindTwo = 2;
	public const ushort KindFive = 5;
	public const ushort KindNine = 9;
	public const ushort KindTwelve = 12;
	/// <summary>
	/// Tests for kind 1. IsHexLetterOrDigit and IsHexRangeSymbol never accept the same code,
	/// because the range symbols 0x3D and 0x3E fall in the gap 0x39 to 0x3F that IsHexLetterOrDigit
	/// rejects.
	/// </summary>
	public static class HexSymbolSet {
		/// <summary>
		/// Values 0 to 9 are the codes IsShortCode compares against, and the rest name values in
		/// the ranges tested below. Value166A and Value166B carry the same value 0xA6, which C#
		/// allows, so the two names compare equal.
		/// </summary>
		public enum HexDigitCode: ushort {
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
			Value48 = 0x30,
			Value49 = 0x31,
			Value50 = 0x32,
			Value51 = 0x33,
			Value52 = 0x34,
			Value53 = 0x35,
			Value54 = 0x36,
			Value55 = 0x37,
			Value56 = 0x38,
			Value57 = 0x39,
			Value58 = 0x3A,
			Value59 = 0x3B,
			Value60 = 0x3C,
			Value61 = 0x3D,
			Value62 = 0x3E,
			Value64 = 0x40,
			Value65 = 0x41,
			Value66 = 0x42,
			Value67 = 0x43,
			Value68 = 0x44,
			Value69 = 0x45,
			Value70 = 0x46,
			Value128 = 0x80,
			Value129 = 0x81,
			Value130 = 0x82,
			Value131 = 0x83,
			Value132 = 0x84,
			Value133 = 0x85,
			Value134 = 0x86,
			Value135 = 0x87,
			Value136 = 0x88,
			Value137 = 0x89,
			Value138 = 0x8A,
			Value139 = 0x8B,
			Value140 = 0x8C,
			Value141 = 0x8D,
			Value142 = 0x8E,
			Value143 = 0x8F,
			Value144 = 0x90,
			Value145 = 0x91,
			Value146 = 0x92,
			Value147 = 0x93,
			Value160 = 0xA0,
			Value161 = 0xA1,
			Value162 = 0xA2,
			Value163 = 0xA3,
			Value164 = 0xA4,
			Value166A = 0xA6,
			Value166B = 0xA6,
			Value167 = 0xA7,
			Value168 = 0xA8,
			Value176 = 0xB0,
			Value177 = 0xB1,
			Value178 = 0xB2,
			Value179 = 0xB3,
			Value180 = 0xB4,
			Value181 = 0xB5,
			Value182 = 0xB6,
			Value183 = 0xB7,
		}
		/// <summary>
		/// True only for 4, 5 and 8; every other value, including 0 and the remaining single
		/// digits, gives false.
		/// </summary>
		public static bool IsShortCode(ushort a) {
			switch (a) {
			case (ushort) HexDigitCode.Value4:
			case (ushort) HexDigitCode.Value5:
			case (ushort) HexDigitCode.Value8:
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Accepts 0x30 through 0x38 and 0x40 through 0x46. The outer test rejects anything outside
		/// 0x30 to 0x46 at once; inside that span, 0x39 to 0x3F fail both inner tests. Example:
		/// 0x3A is at least 0x30, above 0x38 and below 0x40, so it gives false, while 0x41 passes
		/// the second test and gives true.
		/// </summary>
		public static bool IsHexLetterOrDigit(ushort a) {
			if(a >= 0x30 && a <= 0x46) {
				if(a <= 0x38) {
					return true;
				}
				if(a >= 0x40) {
					if(a <= 0x46) {
						return true;
					}
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Accepts 0x3D, 0x3E and 0x90 through 0x93, and the first test rejects everything below
		/// 0x3D. Example: 0x91 is neither 0x3D nor 0x3E but lies in 0x90 to 0x93, so it gives true.
		/// </summary>
		public static bool IsHexRangeSymbol(ushort a) {
			// Codes 0x80 to 0x8F, although named in HexDigitCode, fail the checks below and return
			// false.
			if(a >= 0x3D) {
				if(a == 0x3D || a == 0x3E) {
					return true;
				}
				if(a >= 0x90) {
					if(a <= 0x93) {
						return true;
					}
				}
				return false;
			}
			return false;
		}

	}

	/// <summary>
	/// Tests for kind 2. Over 0xB0 through 0xD0 the two methods split the range with no overlap and
	/// no gap, so each code there is either an extended letter or an extended mark. Codes outside
	/// that range are neither.
	/// </summary>
	public static class ExtendedSet {
		public enum ExtendedCode : ushort {
			Value176 = 0xB0,
			Value177 = 0xB1,
			Value178 = 0xB2,
			Value179 = 0xB3,
			Value180 = 0xB4,
			Value181 = 0xB5,
			Value182 = 0xB6,
			Value183 = 0xB7,
			Value184 = 0xB8,
			Value185 = 0xB9,
			Value186 = 0xBA,
			Value187 = 0xBB,
			Value188 = 0xBC,
			Value189 = 0xBD,
			Value190 = 0xBE,
			Value191 = 0xBF,
			Value192 = 0xC0,
			Value193 = 0xC1,
			Value194 = 0xC2,
			Value195 = 0xC3,
			Value196 = 0xC4,
			Value197 = 0xC5,
			Value198 = 0xC6,
			Value199 = 0xC7,
			Value200 = 0xC8,
			Value201 = 0xC9,
			Value202 = 0xCA,
			Value203 = 0xCB,
			Value204 = 0xCC,
			Value205 = 0xCD,
			Value206 = 0xCE,
			Value207 = 0xCF,
			Value208 = 0xD0,
		}

		/// <summary>
		/// Accepts 0xB0 to 0xB2, 0xB5, 0xB6, 0xB8 to 0xBB, 0xBF and 0xC3 to 0xD0. The outer bounds
		/// test sends any code outside 0xB0 to 0xD0 straight to false.
		/// </summary>
		public static bool IsExtendedLetter(ushort a) {
			if(a >= 0xB0 && a <= 0xD0) {
				if(a >= 0xB0 && a <= 0xB2) {
					return true;
				}
				if(a == 0xB5 || a == 0xB6) {
					return true;
				}
				if(a >= 0xB8 && a <= 0xBB) {
					return true;
				}
				if(a == 0xBF) {
					return true;
				}
				if(a >= 0xC3 && a <= 0xD0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Accepts 0xB3, 0xB4, 0xB7, 0xBC to 0xBE and 0xC0 to 0xC2, which are exactly the codes in
		/// 0xB0 to 0xD0 that IsExtendedLetter rejects. A code above 0xC2, such as 0xC3, is a letter
		/// and never a mark.
		/// </summary>
		public static bool IsExtendedMark(ushort a) {
			if(a >= 0xB3 && a <= 0xC2) {
				if(a >= 0xB3 && a <= 0xB4) {
					return true;
				}
				if(a >= 0xB7 && a <= 0xB7) {
					return true;
				}
				if(a >= 0xBC && a <= 0xBE) {
					return true;
				}
				if(a >= 0xC0 && a <= 0xC2) {
					return true;
				}
			}
			return false;
		}

	}

	/// <summary>
	/// Together the two tests accept 1, 2, 5, 9 and 12, which is every Kind constant. Kinds 2 and 5
	/// satisfy both tests, and the short-circuit calls IsHighCode only when IsLowCode is false.
	/// </summary>
	public static bool IsCompositeCode(ushort a) {
		return IsLowCode(a) || IsHighCode(a);
	}

	public static bool IsLowCode(ushort a) {
		// Returns true for exactly KindOne, KindTwo and KindFive.
		if(a != KindOne && a != KindTwo && a != KindFive) {
			return false;
		}
		return true;
	}

	public static bool IsHighCode(ushort a) {
		// KindTwo and KindFive are accepted here as well as by IsLowCode, so those two kinds count
		// as both low and high.
		if(a != KindNine && a != KindTwelve && a != KindTwo && a != KindFive) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Any kind not listed here, including KindNine, 3 and 4, returns false without looking at b.
	/// KindTwelve always gives false because MatchesNothing rejects every code, so kind 12 codes
	/// can qualify only as secondary.
	/// </summary>
	public static bool IsPrimary(ushort a, ushort b) {
		switch(a) {
		case KindOne:
			return HexSymbolSet.IsHexLetterOrDigit(b);
		case KindTwo:
			return ExtendedSet.IsExtendedLetter(b);
		case KindFive:
			return SymbolSet.IsPunctuation(b);
		case KindTwelve:
			return WideSet.MatchesNothing(b);
		default:
			return false;
		}
	}

	/// <summary>
	/// Example: kind 1 with code 0x3D fails IsPrimary, since IsHexLetterOrDigit rejects 0x3D. It
	/// then passes IsSecondary through IsHexRangeSymbol, so the result is true. For kind 9 the
	/// result is true for any b.
	/// </summary>
	public static bool IsPrimaryOrSecondary(ushort a, ushort b) {
		return IsPrimary(a, b) || IsSecondary(a, b);
	}

	/// <summary>
	/// Each listed kind uses the table that complements the one IsPrimary uses for that kind.
	/// KindNine returns true for every b without checking it, and kinds 3 and 4 return false just
	/// as the default case does.
	/// </summary>
	public static bool IsSecondary(ushort a, ushort b) {
		switch(a) {
		case KindOne:
			return HexSymbolSet.IsHexRangeSymbol(b);
		case KindTwo:
			return ExtendedSet.IsExtendedMark(b);
		case KindFive:
			return SymbolSet.IsOperator(b);
		case KindNine:
			return true;
		case 3:
			return false;
		case 4:
			return false;
		case KindTwelve:
			return WideSet.IsWideCharacter(b);
		default:
			return false;
		}
	}

	public static bool IsSpecialPair(ushort a, ushort b) {
		// True only for kind 1 with code 0x39, and false for every other kind. Both
		// IsHexLetterOrDigit and IsHexRangeSymbol reject 0x39, so this pair lies outside both kind
		// 1 tests.
		if (a == (ushort)KindOne) {
			return b == (ushort)HexSymbolSet.HexDigitCode.Value57;
		}
		return false;
	}
	/// <summary>
	/// Tests for kind 12, used only by IsSecondary, since the IsPrimary branch goes through
	/// MatchesNothing.
	/// </summary>
	public static class WideSet {
		/// <summary>
		/// The order of members has no effect on their values; Value323 is listed after Value418
		/// but still equals 0x143, which IsWideCharacter accepts.
		/// </summary>
		public enum WideCode : ushort {
			Value1 = 0x1,
			Value2 = 0x2,
			Value3 = 3,
			Value32 = 32, // = 0x20,
			Value33 = 33, // = 0x21,
			Value34 = 34, // = 0x22,
			Value48 = 0x30,
			Value49 = 0x31,
			Value50 = 0x32,
			Value51 = 0x33,
			Value52 = 0x34,
			Value53 = 0x35,
			Value54 = 0x36,
			Value64 = 64, // = 0x40,
			Value65 = 65, // = 0x41,
			Value66 = 66, // = 0x42,
			Value67 = 67, // = 0x43,
			Value68 = 68, // = 0x44,
			Value69 = 69, // = 0x45,
			Value70 = 70, // = 0x46,
			Value71 = 71, // = 0x47,
			Value72 = 72, // = 0x48,
			Value96 = 96, // = 0x60,
			Value97 = 97, // = 0x61,
			Value98 = 98, // = 0x62,
			Value99 = 99, // = 0x63,
			Value100 = 100, // = 0x64,
			Value101 = 101, // = 0x65,
			Value102 = 102, // = 0x66,
			Value128 = 128, // = 0x80,
			Value129 = 129, // = 0x81,
			Value130 = 130, // = 0x82,
			Value131 = 131, // = 0x83,
			Value132 = 132, // = 0x84,
			Value133 = 133, // = 0x85,
			Value134 = 134, // = 0x86,
			Value135 = 135, // = 0x87,
			Value136 = 136, // = 0x88,
			Value137 = 137, // = 0x89,
			Value138 = 138, // = 0x8A,
			Value139 = 139, // = 0x8B,
			Value140 = 140, // = 0x8C,
			Value141 = 141, // = 0x8D,
			Value142 = 142, // = 0x8E,
			Value143 = 143, // = 0x8F,
			Value144 = 144, // = 0x90,
			Value145 = 145, // = 0x91,
			Value146 = 146, // = 0x92,
			Value147 = 147, // = 0x93,
			Value148 = 148, // = 0x94,
			Value149 = 149, // = 0x95,
			Value150 = 150, // = 0x96,
			Value151 = 151, // = 0x97,
			Value152 = 152, // = 0x98,
			Value153 = 153, // = 0x99,
			Value154 = 154, // = 0x9A,
			Value155 = 155, // = 0x9B,
			Value156 = 156, // = 0x9C,
			Value157 = 157, // = 0x9D,
			Value158 = 158, // = 0x9E,
			Value160 = 0xa0,
			Value161 = 0xa1,
			Value162 = 0xa2,
			Value163 = 0xa3,
			Value164 = 0xa4,
			Value176 = 0xb0,
			Value177 = 0xb1,
			Value178 = 0xb2,
			Value179 = 0xb3,
			Value180 = 0xb4,
			Value181 = 0xb5,
			Value182 = 0xb6,
			Value183 = 0xb7,
			Value184 = 0xb8,
			Value185 = 0xb9,
			Value186 = 0xba,
			Value187 = 0xbb,
			Value188 = 0xbc,
			Value189 = 0xbd,
			Value190 = 0xbe,
			Value191 = 0xbf,
			Value192 = 0xc0,
			Value193 = 0xc1,
			Value194 = 0xc2,
			Value195 = 0xc3,
			Value196 = 0xc4,
			Value197 = 0xc5,
			Value198 = 0xc6,
			Value199 = 0xc7,
			Value200 = 0xc8,
			Value201 = 0xc9,
			Value202 = 0xca,
			Value203 = 0xcb,
			Value204 = 0xcc,
			Value205 = 0xcd,
			Value206 = 0xce,
			Value224 = 0xe0,
			Value225 = 0xe1,
			Value226 = 0xe2,
			Value227 = 0xe3,
			Value228 = 0xe4,
			Value229 = 0xe5,
			Value230 = 0xe6,
			Value231 = 0xe7,
			Value232 = 0xe8,
			Value233 = 0xe9,
			Value234 = 0xea,
			Value240 = 0xf0,
			Value241 = 0xf1,
			Value242 = 0xf2,
			Value243 = 0xf3,
			Value244 = 0xf4,
			Value245 = 0xf5,
			Value256 = 0x100,
			Value257 = 0x101,
			Value258 = 0x102,
			Value259 = 0x103,
			Value260 = 0x104,
			Value261 = 0x105,
			Value262 = 0x106,
			Value263 = 0x107,
			Value264 = 0x108,
			Value336 = 0x150,
			Value337 = 0x151,
			Value338 = 0x152,
			Value339 = 0x153,
			Value340 = 0x154,
			Value341 = 0x155,
			Value352 = 0x160,
			Value353 = 0x161,
			Value354 = 0x162,
			Value355 = 0x163,
			Value356 = 0x164,
			Value357 = 0x165,
			Value358 = 0x166,
			Value359 = 0x167,
			Value360 = 0x168,
			Value361 = 0x169,
			Value362 = 0x16a,
			Value368 = 0x170,
			Value369 = 0x171,
			Value370 = 0x172,
			Value371 = 0x173,
			Value372 = 0x174,
			Value384 = 0x180,
			Value385 = 0x181,
			Value386 = 0x182,
			Value387 = 0x183,
			Value388 = 0x184,
			Value389 = 0x185,
			Value390 = 0x186,
			Value391 = 0x187,
			Value392 = 0x188,
			Value393 = 0x189,
			Value394 = 0x18a,
			Value395 = 0x18b,
			Value396 = 0x18c,
			Value397 = 0x18d,
			Value398 = 0x18e,
			Value399 = 0x18f,
			Value400 = 0x190,
			Value401 = 0x191,
			Value402 = 0x192,
			Value403 = 0x193,
			Value404 = 0x194,
			Value405 = 0x195,
			Value406 = 0x196,
			Value407 = 0x197,
			Value408 = 0x198,
			Value409 = 0x199,
			Value410 = 0x19a,
			Value411 = 0x19b,
			Value412 = 0x19c,
			Value413 = 0x19d,
			Value414 = 0x19e,
			Value415 = 0x19f,
			Value416 = 0x1a0,
			Value417 = 0x1a1,
			Value418 = 0x1a2,
			Value323 = 0x143,
			Value420 = 0x1a4,
			Value421 = 0x1a5,
			Value512 = 0x200,
			Value513 = 0x201,
			Value514 = 0x202,
			Value515 = 0x203,
			Value516 = 0x204,
			Value517 = 0x205,
			Value518 = 0x206,
			Value519 = 0x207,
			Value520 = 0x208,
			Value521 = 0x209,
			Value538 = 0x21a,
			Value539 = 0x21b,
			Value540 = 0x21c,
			Value541 = 0x21d,
			Value542 = 0x21e,
			Value543 = 0x21f,
			Value544 = 0x220,
			Value545 = 0x221,
			Value546 = 0x222,
			Value547 = 0x223,
			Value548 = 0x224,
			Value549 = 0x225,
			Value550 = 0x226,
			Value551 = 0x227,
			Value552 = 0x228,
			Value553 = 0x229,
			Value554 = 0x22a,
			Value555 = 0x22b,
			Value556 = 0x22c,
			Value557 = 0x22d,
			Value558 = 0x22e,
			Value559 = 0x22f,
			Value560 = 0x230,
			Value561 = 0x231,
			Value562 = 0x232,
			Value563 = 0x233,
			Value564 = 0x234,
			Value565 = 0x235,
			Value566 = 0x236,
			Value567 = 0x237,
			Value568 = 0x238,
			Value569 = 0x239,
			Value570 = 0x23a,
			Value571 = 0x23b,
			Value572 = 0x23c,
			Value65535 = 0xFFFF,
		}

		/// <summary>
		/// Returns false for every input, which is why IsPrimary never accepts a code for
		/// KindTwelve.
		/// </summary>
		public static bool MatchesNothing(ushort a) {
			return false;
		}

		/// <summary>
		/// A code is wide when it equals one of the listed case values. Every accepted value is a
		/// WideCode member, but not every member is accepted. For example, 0x1 to 0x3, 0x36, 0x80,
		/// 0x86, 0xBA, 0xBD, 0xBF, 0x160 to 0x16A, 0x200 and 0xFFFF all return false. Adding or
		/// removing a case changes what IsSecondary and IsPrimaryOrSecondary report for kind 12.
		/// </summary>
		public static bool IsWideCharacter(ushort a) {
			switch(a) {
			case 0x20:
			case 0x21:
			case 0x22:
			case 0x30:
			case 0x31:
			case 0x32:
			case 0x33:
			case 0x34:
			case 0x35:
			case 0x40:
			case 0x41:
			case 0x42:
			case 0x43:
			case 0x44:
			case 0x45:
			case 0x46:
			case 0x47:
			case 0x48:
			case 0x60:
			case 0x61:
			case 0x62:
			case 0x63:
			case 0x64:
			case 0x65:
			case 0x66:
			case 0x81:
			case 0x82:
			case 0x83:
			case 0x84:
			case 0x85:
			case 0x87:
			case 0x88:
			case 0x89:
			case 0x8A:
			case 0x8B:
			case 0x8C:
			case 0x8D:
			case 0x8E:
			case 0x8F:
			case 0x90:
			case 0x91:
			case 0x92:
			case 0x93:
			case 0x94:
			case 0x95:
			case 0x96:
			case 0x97:
			case 0x98:
			case 0x99:
			case 0x9A:
			case 0x9B:
			case 0x9C:
			case 0x9D:
			case 0x9E:
			case 0xa0:
			case 0xa1:
			case 0xa2:
			case 0xa3:
			case 0xa4:
			case 0xb0:
			case 0xb1:
			case 0xb2:
			case 0xb3:
			case 0xb4:
			case 0xb5:
			case 0xb6:
			case 0xb7:
			case 0xb8:
			case 0xb9:
			case 0xbb:
			case 0xbc:
			case 0xbe:
			case 0xc0:
			case 0xc1:
			case 0xc2:
			case 0xc3:
			case 0xc4:
			case 0xc5:
			case 0xc6:
			case 0xc7:
			case 0xc8:
			case 0xc9:
			case 0xca:
			case 0xcb:
			case 0xcc:
			case 0xcd:
			case 0xce:
			case 0xe2:
			case 0xe5:
			case 0xe6:
			case 0xe7:
			case 0xe8:
			case 0xe9:
			case 0xea:
			case 0xf0:
			case 0xf2:
			case 0xf3:
			case 0xf4:
			case 0xf5:
			case 0x100:
			case 0x102:
			case 0x104:
			case 0x106:
			case 0x107:
			case 0x108:
			case 0x143:
			case 0x150:
			case 0x151:
			case 0x152:
			case 0x153:
			case 0x154:
			case 0x155:
			case 0x171:
			case 0x172:
			case 0x173:
			case 0x174:
			case 0x181:
			case 0x182:
			case 0x183:
			case 0x184:
			case 0x185:
			case 0x186:
			case 0x187:
			case 0x188:
			case 0x189:
			case 0x18a:
			case 0x18b:
			case 0x18c:
			case 0x18d:
			case 0x18e:
			case 0x18f:
			case 0x190:
			case 0x191:
			case 0x192:
			case 0x193:
			case 0x194:
			case 0x195:
			case 0x196:
			case 0x197:
			case 0x198:
			case 0x199:
			case 0x19a:
			case 0x19b:
			case 0x19c:
			case 0x19d:
			case 0x19e:
			case 0x19f:
			case 0x1a0:
			case 0x1a1:
			case 0x1a2:
			case 0x1a4:
			case 0x1a5:
			case 0x201:
			case 0x202:
			case 0x203:
			case 0x204:
			case 0x205:
			case 0x206:
			case 0x207:
			case 0x208:
			case 0x209:
			case 0x21a:
			case 0x21b:
			case 0x21c:
			case 0x21d:
			case 0x21e:
			case 0x21f:
			case 0x220:
			case 0x221:
			case 0x222:
			case 0x223:
			case 0x224:
			case 0x225:
			case 0x226:
			case 0x227:
			case 0x228:
			case 0x229:
			case 0x22a:
			case 0x22b:
			case 0x22c:
			case 0x22d:
			case 0x22e:
			case 0x22f:
			case 0x230:
			case 0x231:
			case 0x232:
			case 0x233:
			case 0x234:
			case 0x235:
			case 0x236:
			case 0x237:
			case 0x238:
			case 0x239:
			case 0x23a:
			case 0x23b:
			case 0x23c:
				return true;
			default:
				return false;
			}
		}
	}

	/// <summary>
	/// Tests for kind 5. Punctuation and operator codes form two adjacent runs that do not overlap,
	/// 0x21 to 0x29 and 0x2A to 0x36, so together they cover 0x21 through 0x36 and nothing outside
	/// it.
	/// </summary>
	public static class SymbolSet {
		/// <summary>
		/// Value1 to Value3 and Value65535 are not tested by either method below.
		/// </summary>
		public enum SymbolCode : ushort {
			Value1 = 1,
			Value2 = 2,
			Value3 = 3,
			Value32 = 32, // = 0x20,
			Value33 = 33, // = 0x21,
			Value34 = 34, // = 0x22,
			Value35 = 35, // = 0x23,
			Value36 = 36, // = 0x24,
			Value37 = 37, // = 0x25,
			Value38 = 38, // = 0x26,
			Value39 = 39, // = 0x27,
			Value40 = 40, // = 0x28,
			Value41 = 41, // = 0x29,
			Value42 = 42, // = 0x2A,
			Value43 = 43, // = 0x2b,
			Value44 = 44, // = 0x2c,
			Value45 = 45, // = 0x2d,
			Value46 = 46, // = 0x2e,
			Value47 = 47, // = 0x2f,
			Value48 = 48, // = 0x30,
			Value49 = 49, // = 0x31,
			Value50 = 50, // = 0x32,
			Value51 = 51, // = 0x33,
			Value52 = 52, // = 0x34,
			Value53 = 53, // = 0x35,
			Value54 = 54, // = 0x36,
			Value55 = 55, // = 0x37,
			Value57 = 57, // = 0x39,
			Value65535 = 65535, // = 0xFFFF,
		}

		/// <summary>
		/// Accepts 0x21 through 0x29; 0x20 (Value32) and anything above 0x29 give false.
		/// </summary>
		public static bool IsPunctuation(ushort a) {
			switch(a) {
			case (ushort)SymbolCode.Value33:
			case (ushort)SymbolCode.Value34:
			case (ushort)SymbolCode.Value35:
			case (ushort)SymbolCode.Value36:
			case (ushort)SymbolCode.Value37:
			case (ushort)SymbolCode.Value38:
			case (ushort)SymbolCode.Value39:
			case (ushort)SymbolCode.Value40:
			case (ushort)SymbolCode.Value41:
				return true;
			}
			return false;
		}

		/// <summary>
		/// Accepts 0x2A through 0x36. Value55 (0x37), Value57 and Value65535 are named in
		/// SymbolCode but return false here.
		/// </summary>
		public static bool IsOperator(ushort a) {
			switch(a) {
			case (ushort)SymbolCode.Value42:
			case (ushort)SymbolCode.Value43:
			case (ushort)SymbolCode.Value44:
			case (ushort)SymbolCode.Value45:
			case (ushort)SymbolCode.Value46:
			case (ushort)SymbolCode.Value47:
			case (ushort)SymbolCode.Value48:
			case (ushort)SymbolCode.Value49:
			case (ushort)SymbolCode.Value50:
			case (ushort)SymbolCode.Value51:
			case (ushort)SymbolCode.Value52:
			case (ushort)SymbolCode.Value53:
			case (ushort)SymbolCode.Value54:
				return true;
			}
			return false;
		}

	}

}
