/*
 * Holds a fixed set of 32-bit integer codes as compile-time constants for use inside this
 * assembly. No member keeps or computes state, so callers just compare against these values or
 * pass them by name. Because they are const, each value is copied into the calling code at build
 * time, so changing one here only takes effect in code rebuilt with it.
 */
using System;
using System.Runtime.CompilerServices;

internal class FileCodes
{

	/// <summary>
	/// The suffixes 01 to 31 follow declaration order, not the numeric order of the values, so code
	/// must refer to each constant by name and never by its position. For example, FileCode02
	/// (117588485) is larger than FileCode04 (117473793).
	/// </summary>
	public const Int32 FileCode01 = 117440512;

	public const Int32 FileCode02 = 117588485;

	public const Int32 FileCode03 = 117670403;

	public const Int32 FileCode04 = 117473793;

	public const Int32 FileCode05 = 117555716;

	public const Int32 FileCode06 = 117506562;

	public const Int32 FileCode07 = 117687528;

	public const Int32 FileCode08 = 117457928;

	public const Int32 FileCode09 = 117441537;

	public const Int32 FileCode10 = 117490924;

	public const Int32 FileCode11 = 117458174;

	public const Int32 FileCode12 = 117949672;

	public const Int32 FileCode13 = 117949668;

	public const Int32 FileCode14 = 117441789;

	public const Int32 FileCode15 = 117589228;

	public const Int32 FileCode16 = 117458172;

	public const Int32 FileCode17 = 117457927;

	public const Int32 FileCode18 = 117949676;

	public const Int32 FileCode19 = 117523688;

	public const Int32 FileCode20 = 117589220;

	public const Int32 FileCode21 = 117490916;

	public const Int32 FileCode22 = 117687520;

	public const Int32 FileCode23 = 117457925;

	public const Int32 FileCode24 = 117949664;

	public const Int32 FileCode25 = 117441538;

	public const Int32 FileCode26 = 117457924;

	public const Int32 FileCode27 = 117523680;

	public const Int32 FileCode28 = 117457929;

	public const Int32 FileCode29 = 117457926;

	public const Int32 FileCode30 = 117441539;

	public const Int32 FileCode31 = 117458433;

	/// <summary>
	/// The empty public constructor lets the class be instantiated, but an instance adds nothing
	/// because every constant is reached through the type name.
	/// </summary>
	public FileCodes()
	{
	}
}
