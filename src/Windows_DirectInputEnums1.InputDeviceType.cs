using System;
using Rewired;


/// <summary>
/// The order differs from DeviceClass (Keyboard is 0 here, Mouse is 0 there), so a direct cast
/// between the two swaps them.
/// </summary>
internal enum InputDeviceType
{
	Keyboard,
	Mouse,
	Joystick
}
