/*
 * Holds twelve fixed Guid interface identifiers whose first group counts up from 13541C20 to
 * 13541C2B, with every other group identical.
 */
using System;

internal sealed class InterfaceIdRegistry
{
	/// <summary>
	/// Guid cannot be const, so these are static readonly and are parsed once at type
	/// initialization; a malformed string here would throw on first use of the class.
	/// </summary>
	public static readonly Guid InterfaceId01 = new Guid("13541C20-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId02 = new Guid("13541C21-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId03 = new Guid("13541C22-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId04 = new Guid("13541C23-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId05 = new Guid("13541C24-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId06 = new Guid("13541C25-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId07 = new Guid("13541C26-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId08 = new Guid("13541C27-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId09 = new Guid("13541C28-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId10 = new Guid("13541C29-8E33-11d0-9AD0-00A0C9A06E35");
	/// <summary>
	/// From here the first group uses hex digits: InterfaceId11 is 13541C20 plus 10, which is
	/// 13541C2A.
	/// </summary>
	public static readonly Guid InterfaceId11 = new Guid("13541C2A-8E33-11d0-9AD0-00A0C9A06E35");
	public static readonly Guid InterfaceId12 = new Guid("13541C2B-8E33-11d0-9AD0-00A0C9A06E35");
}
