/*
 * Holds one constant default capacity of 100; as a const, callers copy its value when built.
 */
using System.Runtime.CompilerServices;

internal static class LimitConstants
{
	public const int DefaultCapacity = 100;
}
