/*
 * Four modes numbered 0 to 3 implicitly; Off is the default zero value.
 */
using System;

internal enum ScanMode
{
	Off,
	Single,
	Repeated,
	Continuous
}
