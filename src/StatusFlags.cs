/*
 * Four single bits plus AppendExecute, equal to Append | Execute, 12.
 */
using System;

[Flags]
internal enum StatusFlags
{
	Read = 1,
	Write = 2,
	Append = 4,
	Execute = 8,
	AppendExecute = 4 | 8,
	Extended = 16,
	None = 0
}
