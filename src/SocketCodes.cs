/*
 * Supplies Int32 socket codes as compile-time constants, so code elsewhere in the assembly can use
 * them directly as case labels in a switch.
 */
using System;
using System.Runtime.CompilerServices;

internal class SocketCodes
{

	/// <summary>
	/// Suffix order differs from value order, so lookups must go by name. SocketCode11 (168281324)
	/// is the largest value here, while SocketCode12 (168281312) is smaller.
	/// </summary>
	public const Int32 SocketCode01 = 167772160;

	public const Int32 SocketCode02 = 167903745;

	public const Int32 SocketCode03 = 167821827;

	public const Int32 SocketCode04 = 167838210;

	public const Int32 SocketCode05 = 167920868;

	public const Int32 SocketCode06 = 167789577;

	public const Int32 SocketCode07 = 167773186;

	public const Int32 SocketCode08 = 167773437;

	public const Int32 SocketCode09 = 167789578;

	public const Int32 SocketCode10 = 167855328;

	public const Int32 SocketCode11 = 168281324;

	public const Int32 SocketCode12 = 168281312;

	public const Int32 SocketCode13 = 167789575;

	public const Int32 SocketCode14 = 167789820;

	public const Int32 SocketCode15 = 168281316;

	public const Int32 SocketCode16 = 167773185;

	public const Int32 SocketCode17 = 167773189;

	public const Int32 SocketCode18 = 167855336;

	public const Int32 SocketCode19 = 167773188;

	public const Int32 SocketCode20 = 167920876;

	public const Int32 SocketCode21 = 167789574;

	public const Int32 SocketCode22 = 167773187;

	public const Int32 SocketCode23 = 167789576;

	public const Int32 SocketCode24 = 167789822;

	public const Int32 SocketCode25 = 168281320;

	public const Int32 SocketCode26 = 167790081;

	/// <summary>
	/// The constructor does nothing, and no instance is needed to read any constant.
	/// </summary>
	public SocketCodes()
	{
	}
}
