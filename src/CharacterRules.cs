/*
 * Classifies a numeric code b within one of five numbered character sets a, deciding whether it
 * may start an identifier, follow its first character, or appear anywhere in it. IsLeadingChar and
 * IsTrailingChar switch on the set id and call a nested rule class for that set. Each rule class
 * tests the code against fixed numeric bands named by its enum. IsIdentifierChar joins the two
 * results, and the other top-level helpers look only at the set id. No state is kept, so each
 * result depends only on the arguments.
 */
using UnityEngine;

internal class CharacterRules
{
	/// <summary>
	/// Set ids passed as the first argument to the classifiers. Any id not listed here reaches the
	/// default branches and classifies nothing.
	/// </summary>
	public const ushort AsciiSet = 1;

	public const ushort Latin1Set = 2;

	public const ushort PunctuationSet = 5;

	public const ushort ControlSet = 9;

	public const ushort UnicodeSet = 12;

	/// <summary>
	/// Routes code b to the leading test of set a. ControlSet has no case, so control codes never
	/// lead, and an unknown set id returns false. The UnicodeSet test fails for every code, so (12,
	/// 50) is false here even though IsTrailingChar(12, 50) is true.
	/// </summary>
	public static bool IsLeadingChar(ushort a, ushort b)
	{
		switch (a)
		{
			case AsciiSet:
				return AsciiRules.IsDigitOrLetter(b);
			case Latin1Set:
				return Latin1Rules.IsLatinLetter(b);
			case PunctuationSet:
				return PunctuationRules.IsPunctuationChar(b);
			case UnicodeSet:
				return UnicodeRules.IsNeverMatch(b);
		default:
			return false;
		}
	}

	/// <summary>
	/// Per set, the leading and trailing bands below never overlap, so at most one of the two calls
	/// can succeed. Example: (5, 45) misses the punctuation leading list 33..41 but hits the
	/// operator list 42..54, so it counts as an identifier character.
	/// </summary>
	public static bool IsIdentifierChar(ushort a, ushort b)
	{
		return IsLeadingChar(a, b) || IsTrailingChar(a, b);
	}

	/// <summary>
	/// Mirror of IsLeadingChar for positions after the first. ControlSet accepts b without
	/// inspecting it, so every (9, b) is a trailing character and therefore also an identifier
	/// character.
	/// </summary>
	public static bool IsTrailingChar(ushort a, ushort b)
	{
		switch (a)
		{
			case AsciiSet:
				return AsciiRules.IsExtendedSymbol(b);
			case Latin1Set:
				return Latin1Rules.IsLatinSymbol(b);
			case PunctuationSet:
				return PunctuationRules.IsOperatorChar(b);
			case ControlSet:
				return true;
			case UnicodeSet:
				return UnicodeRules.IsUnicodeSymbol(b);
		default:
			return false;
		}
	}

	/// <summary>
	/// True for exactly the five set constants 1, 2, 5, 9 and 12, and false for any other id.
	/// Latin1Set and PunctuationSet satisfy both helpers.
	/// </summary>
	public static bool IsSimpleChar(ushort a)
	{
		return IsBasicChar(a) || IsSpecialChar(a);
	}

	/// <summary>
	/// Accepts only the three sets whose leading test can return true: ASCII, Latin-1 and
	/// punctuation.
	/// </summary>
	public static bool IsBasicChar(ushort a)
	{
		if (a == AsciiSet || 
		    a == Latin1Set || 
		    a == PunctuationSet)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Accepts control, Unicode, Latin-1 and punctuation, so ASCII is the only defined set rejected
	/// here.
	/// </summary>
	public static bool IsSpecialChar(ushort a)
	{
		switch (a)
		{
			case ControlSet:
			case UnicodeSet:
			case Latin1Set:
			case PunctuationSet:
				return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Matches only the pair (AsciiSet, 57). Code 57 lies just above the ASCII leading band 48..56
	/// and below 61, so this pair is neither a leading nor a trailing ASCII character.
	/// </summary>
	public static bool IsAsciiNinePair(ushort a, ushort b)
	{
		if (a != AsciiSet)
		{
			return false;
		}
		return b == (ushort)AsciiRules.AsciiCode.Code57;
	}

	public static class AsciiRules
	{
		/// <summary>
		/// True only for codes 4, 5 and 8; 6 and 7, which lie between them, are rejected.
		/// </summary>
		public static bool IsControlRange(ushort a)
		{
			switch (a)
			{
				case (ushort)AsciiCode.Code4:
				case (ushort)AsciiCode.Code5:
				case (ushort)AsciiCode.Code8:
					return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Leading ASCII codes form two inclusive bands, 48..56 and 64..70. Example: 60 passes the
		/// first check, fails a &lt;= 56, and fails a &gt;= 64, so it returns false.
		/// </summary>
		public static bool IsDigitOrLetter(ushort a)
		{
			if (a < (ushort)AsciiCode.Code48)
			{
				return false;
			}
			if (a <= (ushort)AsciiCode.Code56)
			{
				return true;
			}
			return a >= (ushort)AsciiCode.Code64 && a <= (ushort)AsciiCode.Code70;
		}

		/// <summary>
		/// Accepts 61, 62 and 144..147. The outer check first clips the range to 61..147, so the
		/// last comparison only needs the lower edge. Example: 100 is inside the bounds but below
		/// 144, so it returns false.
		/// </summary>
		public static bool IsExtendedSymbol(ushort a)
		{
			if (a < (ushort)AsciiCode.Code61 || a > (ushort)AsciiCode.Code147)
			{
				return false;
			}
			if (a == (ushort)AsciiCode.Code61 || a == (ushort)AsciiCode.Code62)
			{
				return true;
			}
			return a >= (ushort)AsciiCode.Code144;
		}

		/// <summary>
		/// The rules compare raw ushort values through casts, so whether a code qualifies depends
		/// on those comparisons, not on whether it has a member here.
		/// </summary>
		public enum AsciiCode : ushort
		{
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
			/// Shares the value 166 with Code166. An enum allows this, but the two names cannot
			/// appear as separate case labels in one switch.
			/// </summary>
			Code166Second = 166,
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

	public static class Latin1Rules
	{
		/// <summary>
		/// Leading Latin-1 codes within 176..208 are 176..178, 181, 182, 184..187, 191 and
		/// 195..208. The checks run in ascending order and return on the first hit, so a code
		/// reaching the last line is either in a gap or at least 195. Example: 188 is past 187, is
		/// not 191, and is below 195, so it returns false.
		/// </summary>
		public static bool IsLatinLetter(ushort a)
		{
			if (a < (ushort)Latin1Code.Code176 || a > (ushort)Latin1Code.Code208)
			{
				return false;
			}
			if (a <= (ushort)Latin1Code.Code178)
			{
				return true;
			}
			if (a == (ushort)Latin1Code.Code181 || a == (ushort)Latin1Code.Code182)
			{
				return true;
			}
			if (a >= (ushort)Latin1Code.Code184 && a <= (ushort)Latin1Code.Code187)
			{
				return true;
			}
			if (a == (ushort)Latin1Code.Code191)
			{
				return true;
			}
			return a >= (ushort)Latin1Code.Code195;
		}

		/// <summary>
		/// Trailing Latin-1 codes within 179..194 are 179, 180, 183, 188..190 and 192..194.
		/// Together with IsLatinLetter these cover every code from 176 to 208 exactly once, so move
		/// a code in both methods at the same time. Example: 191 falls between the 188..190 band
		/// and the final &gt;= 192, so it is rejected here and accepted by IsLatinLetter.
		/// </summary>
		public static bool IsLatinSymbol(ushort a)
		{
			if (a < (ushort)Latin1Code.Code179 || a > (ushort)Latin1Code.Code194)
			{
				return false;
			}
			if (a == (ushort)Latin1Code.Code179 || 
			    a == (ushort)Latin1Code.Code180 || 
			    a == (ushort)Latin1Code.Code183)
			{
				return true;
			}
			if (a >= (ushort)Latin1Code.Code188 && a <= (ushort)Latin1Code.Code190)
			{
				return true;
			}
			return a >= (ushort)Latin1Code.Code192;
		}

		public enum Latin1Code : ushort
		{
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

	public static class UnicodeRules
	{
		/// <summary>
		/// Returns false for every input, so UnicodeSet characters can never start an identifier
		/// but can still follow via IsUnicodeSymbol.
		/// </summary>
		public static bool IsNeverMatch(ushort a)
		{
			return false;
		}

		/// <summary>
		/// A code passes if it lies in any listed inclusive band or equals any listed single value.
		/// The terms run in ascending value order and do not overlap. Example: 134 sits between the
		/// 129..133 and 135..158 bands and is rejected, and 186 and 189 fall in the gaps around
		/// 187, 188 and 190.
		/// </summary>
		public static bool IsUnicodeSymbol(ushort a)
		{
			return (a >= (ushort)UnicodeCode.Code32 && a <= (ushort)UnicodeCode.Code34)
				|| (a >= (ushort)UnicodeCode.Code48 && a <= (ushort)UnicodeCode.Code53)
				|| (a >= (ushort)UnicodeCode.Code64 && a <= (ushort)UnicodeCode.Code72)
				|| (a >= (ushort)UnicodeCode.Code96 && a <= (ushort)UnicodeCode.Code102)
				|| (a >= (ushort)UnicodeCode.Code129 && a <= (ushort)UnicodeCode.Code133)
				|| (a >= (ushort)UnicodeCode.Code135 && a <= (ushort)UnicodeCode.Code158)
				|| (a >= (ushort)UnicodeCode.Code160 && a <= (ushort)UnicodeCode.Code164)
				|| (a >= (ushort)UnicodeCode.Code176 && a <= (ushort)UnicodeCode.Code185)
				|| a == (ushort)UnicodeCode.Code187
				|| a == (ushort)UnicodeCode.Code188
				|| a == (ushort)UnicodeCode.Code190
				|| (a >= (ushort)UnicodeCode.Code192 && a <= (ushort)UnicodeCode.Code206)
				|| a == (ushort)UnicodeCode.Code226
				|| (a >= (ushort)UnicodeCode.Code229 && a <= (ushort)UnicodeCode.Code234)
				|| a == (ushort)UnicodeCode.Code240
				|| (a >= (ushort)UnicodeCode.Code242 && a <= (ushort)UnicodeCode.Code245)
				|| a == (ushort)UnicodeCode.Code256
				|| a == (ushort)UnicodeCode.Code258
				|| a == (ushort)UnicodeCode.Code260
				|| (a >= (ushort)UnicodeCode.Code262 && a <= (ushort)UnicodeCode.Code264)
				|| a == (ushort)UnicodeCode.Code323
				|| (a >= (ushort)UnicodeCode.Code336 && a <= (ushort)UnicodeCode.Code341)
				|| (a >= (ushort)UnicodeCode.Code369 && a <= (ushort)UnicodeCode.Code372)
				|| (a >= (ushort)UnicodeCode.Code385 && a <= (ushort)UnicodeCode.Code418)
				|| a == (ushort)UnicodeCode.Code420
				|| a == (ushort)UnicodeCode.Code421
				|| (a >= (ushort)UnicodeCode.Code513 && a <= (ushort)UnicodeCode.Code521)
				|| (a >= (ushort)UnicodeCode.Code538 && a <= (ushort)UnicodeCode.Code572);
		}

		/// <summary>
		/// Declaration order has no effect: Code323 is declared after Code418, but only its numeric
		/// value is used in the comparisons.
		/// </summary>
		public enum UnicodeCode : ushort
		{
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
			Reserved = 65535,
		}
	}

	public static class PunctuationRules
	{
		/// <summary>
		/// Leading punctuation codes are exactly 33..41. IsOperatorChar takes the next run, 42..54,
		/// so the two lists meet without overlap, and codes such as 55 or 57 match neither.
		/// </summary>
		public static bool IsPunctuationChar(ushort a)
		{
			switch (a)
			{
				case (ushort)PunctuationCode.Code33:
				case (ushort)PunctuationCode.Code34:
				case (ushort)PunctuationCode.Code35:
				case (ushort)PunctuationCode.Code36:
				case (ushort)PunctuationCode.Code37:
				case (ushort)PunctuationCode.Code38:
				case (ushort)PunctuationCode.Code39:
				case (ushort)PunctuationCode.Code40:
				case (ushort)PunctuationCode.Code41:
					return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Trailing punctuation codes are 42..54 inclusive, one case label each. With no range
		/// check here, adding a code means adding a label.
		/// </summary>
		public static bool IsOperatorChar(ushort a)
		{
			switch (a)
			{
				case (ushort)PunctuationCode.Code42:
				case (ushort)PunctuationCode.Code43:
				case (ushort)PunctuationCode.Code44:
				case (ushort)PunctuationCode.Code45:
				case (ushort)PunctuationCode.Code46:
				case (ushort)PunctuationCode.Code47:
				case (ushort)PunctuationCode.Code48:
				case (ushort)PunctuationCode.Code49:
				case (ushort)PunctuationCode.Code50:
				case (ushort)PunctuationCode.Code51:
				case (ushort)PunctuationCode.Code52:
				case (ushort)PunctuationCode.Code53:
				case (ushort)PunctuationCode.Code54:
					return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// The switch labels above cast these members to ushort, so every label in one switch must
		/// map to a distinct value or the switch does not compile.
		/// </summary>
		public enum PunctuationCode : ushort
		{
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
	}
}
