/*
 * Defines Int32 packet codes as constants for comparisons elsewhere in the assembly, and the class
 * carries no state.
 */
using System;
using System.Runtime.CompilerServices;

internal class PacketCodes
{

	public const Int32 PacketCode01 = 201326592;

	public const Int32 PacketCode02 = 201359873;

	public const Int32 PacketCode03 = 201392642;

	public const Int32 PacketCode04 = 201344006;

	public const Int32 PacketCode05 = 201377004;

	public const Int32 PacketCode06 = 201344008;

	public const Int32 PacketCode07 = 201344254;

	public const Int32 PacketCode08 = 201376996;

	public const Int32 PacketCode09 = 201344252;

	public const Int32 PacketCode10 = 201327617;

	public const Int32 PacketCode11 = 201327620;

	public const Int32 PacketCode12 = 201409768;

	public const Int32 PacketCode13 = 201327619;

	public const Int32 PacketCode14 = 201409760;

	public const Int32 PacketCode15 = 201327869;

	public const Int32 PacketCode16 = 201344007;

	/// <summary>
	/// Unlike its neighbours, this constant is internal. Inside an internal class, both modifiers
	/// limit its use to the same assembly.
	/// </summary>
	internal const Int32 PacketCode17 = 201327618;

	public const Int32 PacketCode18 = 201327621;

	/// <summary>
	/// The constructor is empty, and the constants are read through the type name.
	/// </summary>
	public PacketCodes()
	{
	}
}
