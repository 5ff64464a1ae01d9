/*
 * Groups Int32 session codes as constants that the compiler inlines at each use, so a change here
 * only reaches code rebuilt with it.
 */
using System;
using System.Runtime.CompilerServices;

internal class SessionCodes
{

	/// <summary>
	/// SessionCode01 holds the lowest value in this set. The numeric suffixes do not sort the
	/// values: SessionCode04 (520111113) is larger than SessionCode05 (520094727).
	/// </summary>
	public const Int32 SessionCode01 = 520093696;

	public const Int32 SessionCode02 = 520126977;

	public const Int32 SessionCode03 = 520159746;

	public const Int32 SessionCode04 = 520111113;

	public const Int32 SessionCode05 = 520094727;

	public const Int32 SessionCode06 = 520111112;

	public const Int32 SessionCode07 = 520094722;

	public const Int32 SessionCode08 = 520111356;

	public const Int32 SessionCode09 = 520144100;

	public const Int32 SessionCode10 = 520111116;

	public const Int32 SessionCode11 = 520094721;

	public const Int32 SessionCode12 = 520094726;

	public const Int32 SessionCode13 = 520111114;

	public const Int32 SessionCode14 = 520111358;

	public const Int32 SessionCode15 = 520144108;

	public const Int32 SessionCode16 = 520094723;

	public const Int32 SessionCode17 = 520111115;

	public const Int32 SessionCode18 = 520176872;

	public const Int32 SessionCode19 = 520094724;

	public const Int32 SessionCode20 = 520176864;

	public const Int32 SessionCode21 = 520094973;

	public const Int32 SessionCode22 = 520094725;

	public const Int32 SessionCode23 = 520111617;

	/// <summary>
	/// Creating an instance gives nothing beyond the static access the constants already have.
	/// </summary>
	public SessionCodes()
	{
	}
}
