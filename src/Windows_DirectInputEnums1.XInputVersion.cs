using System;
using Rewired;

internal enum XInputVersion
{
	None,
	XINPUT_9_1_0,
	XINPUT_1_1,
	XINPUT_1_2,
	XINPUT_1_3,
	XINPUT_1_4
}
