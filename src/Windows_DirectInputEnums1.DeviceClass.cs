using System;
using Rewired;

internal enum DeviceClass
{
	Mouse,
	Keyboard,
	HumanInputDevice
}
