using System;
using System.Runtime.InteropServices;


internal static class Limits {
	/// <summary>
	/// Upper bound on item count; values above 100 are outside the limit.
	/// </summary>
	public const int MaxItems = 100;
}
