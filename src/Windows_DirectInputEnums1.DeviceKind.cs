using System;
using Rewired;

internal enum DeviceKind
{
	[CustomObfuscation(rename = false)]
	Joystick,
	[CustomObfuscation(rename = false)]
	Gamepad
}
